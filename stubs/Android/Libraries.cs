// Stand-ins for the device libraries the app calls: the Agora video SDK (DT.Xamarin.Agora),
// Xamarin.Essentials (battery, connectivity, preferences), the signature pad
// (Xamarin.Controls.SignaturePadView) and App Center. No video flows: the engine keeps its state,
// reports to its handler and prints one line a call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.Graphics;
using Android.Views;
using SkiaSharp;

namespace DT.Xamarin.Agora
{
    public abstract class IRtcEngineEventHandler : Java.Lang.Object
    {
        public virtual void OnJoinChannelSuccess(string p0, int p1, int p2) { }
        public virtual void OnFirstRemoteVideoDecoded(int p0, int p1, int p2, int p3) { }
        public virtual void OnUserJoined(int p0, int p1) { }
        public virtual void OnUserOffline(int p0, int p1) { }
        public virtual void OnUserMuteVideo(int p0, bool p1) { }
        public virtual void OnFirstLocalVideoFrame(int p0, int p1, int p2) { }
        public virtual void OnLastmileQuality(int p0) { }
    }

    public class VideoCanvas : Java.Lang.Object
    {
        /// <summary>
        /// The view, render mode and uid are dropped here, so unlike Agora nothing is bound to a
        /// view for rendering.
        /// </summary>
        public VideoCanvas(View view, int renderMode, int uid) { }
    }

    public class VideoEncoderConfiguration : Java.Lang.Object
    {
        public enum FRAME_RATE { FrameRateFps30 = 30 }
        public enum ORIENTATION_MODE { OrientationModeFixedLandscape = 1 }
        public class VideoDimensions : Java.Lang.Object
        {
            public VideoDimensions(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }
        internal readonly VideoDimensions Dimensions;
        public VideoEncoderConfiguration(VideoDimensions dimensions, FRAME_RATE frameRate, int bitrate, ORIENTATION_MODE orientationMode) { Dimensions = dimensions; }
    }

    public class RtcEngine : Java.Lang.Object
    {
        internal static readonly List<RtcEngine> Engines = new List<RtcEngine>();
        static readonly Random uids = new Random();
        readonly IRtcEngineEventHandler handler;
        bool lastmile, backCamera, torch;
        RtcEngine(IRtcEngineEventHandler handler) { this.handler = handler; }

        static void Say(string what) => Device.Print("agora: " + what);

        public static RtcEngine Create(Context context, string appId, IRtcEngineEventHandler handler)
        {
            var engine = new RtcEngine(handler);
            lock (Engines) Engines.Add(engine);
            return engine;
        }

        /// <summary>Reports the device's last-mile quality to every engine that runs the test, off the UI thread.</summary>
        internal static void ReportLastmile()
        {
            lock (Engines) foreach (var e in Engines.Where(e => e.lastmile)) Task.Run(() => e.handler.OnLastmileQuality(Device.Quality));
        }

        public static Android.Widget.SurfaceView CreateRendererView(Context context) => new Android.Widget.SurfaceView();

        public int EnableLastmileTest() { lastmile = true; Task.Run(() => handler.OnLastmileQuality(Device.Quality)); return 0; }
        /// <summary>
        /// Returns 0, Agora's success code, without doing anything; the other calls here that
        /// return 0 directly behave the same way.
        /// </summary>
        public int EnableWebSdkInteroperability(bool enabled) => 0;
        public int SetCameraAutoFocusFaceModeEnabled(bool enabled) => 0;
        public int SetVideoEncoderConfiguration(VideoEncoderConfiguration config) { Say($"video {config.Dimensions.Width}x{config.Dimensions.Height}"); return 0; }
        public int EnableVideo() => 0;
        public int SetupLocalVideo(VideoCanvas canvas) => 0;
        public int StartPreview() { Say("preview started"); return 0; }
        public int StopPreview() { Say("preview stopped"); return 0; }
        public int SetEncryptionMode(string mode) { Say("encryption " + mode); return 0; }
        /// <summary>
        /// The secret is discarded, unlike Agora, which keeps it for encrypting the channel.
        /// </summary>
        public int SetEncryptionSecret(string secret) => 0;

        /// <summary>
        /// Always succeeds here: token and optionalInfo are ignored, a uid of 0 is replaced by a
        /// random one from 1 upward, and OnJoinChannelSuccess reports an elapsed time of 0.
        /// </summary>
        public int JoinChannel(string token, string channelName, string optionalInfo, int uid)
        {
            var assigned = uid != 0 ? uid : uids.Next(1, int.MaxValue);
            Say($"joined channel {channelName} as {assigned}");
            Task.Run(() => handler.OnJoinChannelSuccess(channelName, assigned, 0));
            return 0;
        }

        public int LeaveChannel() { Say("left channel"); return 0; }
        public void Dispose() { lock (Engines) Engines.Remove(this); Say("engine destroyed"); }
        public int MuteLocalVideoStream(bool muted) { Say("local video muted " + muted); return 0; }
        public int MuteLocalAudioStream(bool muted) { Say("local audio muted " + muted); return 0; }
        public int SwitchCamera() { backCamera = !backCamera; torch = false; Say("camera " + (backCamera ? "back" : "front")); return 0; }
        /// <summary>The camera starts at the front, which has no torch.</summary>
        public bool IsCameraTorchSupported => backCamera;
        /// <summary>
        /// Fixed at true here, whichever camera is in use.
        /// </summary>
        public bool IsCameraAutoFocusFaceModeSupported => true;
        public int SetCameraTorchOn(bool on) { torch = on; Say("torch " + (on ? "on" : "off")); return 0; }
        public int SetCameraFocusPositionInPreview(float x, float y) { Say($"focus {x},{y}"); return 0; }
        public int StartAudioMixing(string filePath, bool loopback, bool replace, int cycle) { Say("playing " + filePath); return 0; }
    }
}

namespace DT.Xamarin.Agora.Video { internal class Unused { } }

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }

    public static class Battery
    {
        public static double ChargeLevel => Device.Battery;
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) { NetworkAccess = access; }
        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => Device.Network;
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        internal static void Changed(NetworkAccess access)
        {
            var handlers = ConnectivityChanged;
            if (handlers != null) Task.Run(() => handlers(null, new ConnectivityChangedEventArgs(access)));
        }
        /// <summary>The app is gone when the device is reset: its handlers go too.</summary>
        public static void Clear() => ConnectivityChanged = null;
    }

    /// <summary>Preferences kept in a file under the device's storage, so they outlive a start.</summary>
    public static class Preferences
    {
        static readonly object gate = new object();
        static string FilePath => Path.Combine(Device.Dir($"data/data/{Device.Package}/shared_prefs"), "preferences.txt");

        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('\t', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]))
            : new Dictionary<string, string>();

        public static string Get(string key, string defaultValue)
        {
            lock (gate) return Load().TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (gate)
            {
                var all = Load();
                // A null value is stored as an empty string, so a later Get returns "" rather than
                // its default; Xamarin.Essentials removes the key when the value is null.
                all[key] = value ?? "";
                File.WriteAllLines(FilePath, all.Select(p => p.Key + "\t" + Uri.EscapeDataString(p.Value)));
            }
        }

        public static long Get(string key, long defaultValue) => long.TryParse(Get(key, null), out var v) ? v : defaultValue;
        public static void Set(string key, long value) => Set(key, value.ToString());
        public static DateTime Get(string key, DateTime defaultValue) => long.TryParse(Get(key, null), out var v) ? DateTime.FromBinary(v) : defaultValue;
        public static void Set(string key, DateTime value) => Set(key, value.ToBinary().ToString());
    }
}

namespace Xamarin.Controls
{
    /// <summary>A view that keeps the strokes drawn on it; GetImage renders them.</summary>
    public class SignaturePadView : Android.Widget.RelativeLayout
    {
        readonly List<List<SKPoint>> strokes = new List<List<SKPoint>>();
        public Color StrokeColor { get; set; }
        public string SignaturePromptText { get; set; }
        public string CaptionText { get; set; }
        public Color CaptionTextColor { get; set; }
        public float CaptionTextSize { get; set; }
        public string ClearLabelText { get; set; }
        public float ClearLabelTextSize { get; set; }
        public override string State => $" strokes={strokes.Count}";

        /// <summary>A stroke the device draws through these points.</summary>
        public void AddStroke(IEnumerable<(float X, float Y)> points) => strokes.Add(points.Select(p => new SKPoint(p.X, p.Y)).ToList());

        /// <summary>
        /// shouldCrop and keepAspectRatio are ignored and the image is always cropped to the
        /// strokes with a 5-pixel margin: points from (10,20) to (110,70) give bounds
        /// (5,15)-(115,75), a 110x60 image. The stroke width is fixed at 3.
        /// </summary>
        public Bitmap GetImage(Color strokeColor, Color fillColor, bool shouldCrop, bool keepAspectRatio)
        {
            var points = strokes.SelectMany(s => s).DefaultIfEmpty().ToList();
            var bounds = new SKRect(points.Min(p => p.X) - 5, points.Min(p => p.Y) - 5, points.Max(p => p.X) + 5, points.Max(p => p.Y) + 5);
            var image = new SKBitmap((int)bounds.Width, (int)bounds.Height);
            using var canvas = new SKCanvas(image);
            canvas.Clear(fillColor.Sk);
            canvas.Translate(-bounds.Left, -bounds.Top);
            using var paint = new SKPaint { Color = strokeColor.Sk, StrokeWidth = 3, IsStroke = true, IsAntialias = true };
            foreach (var stroke in strokes) canvas.DrawPoints(SKPointMode.Polygon, stroke.ToArray(), paint);
            return new Bitmap(image);
        }
    }
}

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// The app secret is ignored and no service starts; only the services' names are printed.
        /// </summary>
        public static void Start(string appSecret, params Type[] services) =>
            Device.Print("appcenter: started " + string.Join(", ", services.Select(s => s.Name)));
    }
}
namespace Microsoft.AppCenter.Analytics { public class Analytics { } }
namespace Microsoft.AppCenter.Crashes { public class Crashes { } }
