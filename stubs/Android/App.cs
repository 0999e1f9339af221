// Stand-in for Android's application framework (Android.App, Android.Content, Android.Content.PM,
// Android.OS, Android.Net, Android.Database): contexts and activities driven by the device stand-in,
// intents and broadcasts, toasts and dialogs, the download manager and the package manager.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Media.Projection;
using Android.OS;
using Android.Views;

namespace Java.Lang { public class Object { } }
namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute { public ExportAttribute(string name) { Name = name; } public string Name { get; } }
}
namespace Android.Runtime { internal class Unused { } }
namespace Java.Security { internal class Unused { } }
namespace Java.Security.Cert { internal class Unused { } }
namespace Javax.Net.Ssl { internal class Unused { } }

namespace Android.OS
{
    public class Bundle { }
    public enum BuildVersionCodes { N = 24 }
    public static class Build
    {
        public static class VERSION { public static BuildVersionCodes SdkInt => (BuildVersionCodes)Device.Sdk; }
        /// <summary>
        /// A fixed value, like Model below, unlike Android, where Build.BRAND and Build.MODEL
        /// report the device's own brand and model.
        /// </summary>
        public static string Brand => "StandIn";
        public static string Model => "Device";
    }
    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.Dir("storage/emulated/0"));
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Device.Dir("storage/emulated/0/" + type));
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string s) { text = s; }
        public static Uri Parse(string s) => new Uri(s);
        public static Uri FromFile(Java.IO.File f) => new Uri("file://" + f.AbsolutePath);
        Match M => Regex.Match(text, "^(?:([a-zA-Z][\\w+.-]*):)?(?://([^/]*))?(.*)$");
        public string Scheme => M.Groups[1].Success ? M.Groups[1].Value : null;
        public string Host => M.Groups[2].Success ? M.Groups[2].Value : null;
        public string Path => M.Groups[3].Value == "" ? null : M.Groups[3].Value;
        public override string ToString() => text;
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        int GetColumnIndex(string column);
        int GetColumnIndexOrThrow(string column);
        int GetInt(int index);
        string GetString(int index);
        void Close();
    }
}

namespace Android.Content.Res { public class Configuration { } }

namespace Android.Content
{
    [Flags] public enum ActivityFlags { NewTask = 0x10000000, ClearTop = 0x4000000, GrantReadUriPermission = 1 }

    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string MediaProjectionService = "media_projection";
        public string PackageName => Device.Package;
        public PackageManager PackageManager { get; } = new PackageManager();
        public Context BaseContext => this;
        public Java.IO.File FilesDir => new Java.IO.File(Device.Dir($"data/data/{PackageName}/files"));
        public Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Device.Dir($"storage/emulated/0/Android/data/{PackageName}/files/{type}"));
        /// <summary>
        /// Only the location and media projection services exist in this stub, and any other name
        /// gives null, where Android returns the matching system service.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) =>
            name == LocationService ? new LocationManager() : name == MediaProjectionService ? new MediaProjectionManager() : null;
        internal readonly int Generation = Device.Generation;
        internal bool Dead => this is Android.App.Activity && Generation != Device.Generation;
        public void StartActivity(Intent intent) { if (!Dead) Device.Post(() => Device.Launch(intent)); }
        public void SendBroadcast(Intent intent) => Device.Broadcast(intent);
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Device.Receivers) Device.Receivers.Add((receiver, filter));
            return null;
        }
        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Device.Receivers) Device.Receivers.RemoveAll(r => r.Receiver == receiver);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();
        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }
        public Type Component { get; }
        public string Action { get; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v : null;
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public void AddAction(string action) => Actions.Add(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
    [Flags] public enum PackageInfoFlags { Signatures = 64 }
    public enum ScreenOrientation { Landscape = 0, Portrait = 1 }
    [Flags] public enum ConfigChanges { KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }

    public class Signature : Java.Lang.Object
    {
        readonly byte[] bytes;
        public Signature(byte[] bytes) { this.bytes = bytes; }
        public string ToCharsString() => Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
        public IList<Signature> Signatures;
    }

    /// <summary>
    /// GetPackageInfo ignores the package name it is given and always describes this app, where
    /// Android throws NameNotFoundException for a package that is not installed.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The installed app: the manifest, and the signature blocks of data/app/&lt;package&gt;/base.apk.</summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => new PackageInfo
        {
            PackageName = Device.Package,
            VersionName = Device.VersionName,
            Signatures = flags.HasFlag(PackageInfoFlags.Signatures) ? SignaturesOf(Path.Combine(Device.Root, "data/app", Device.Package, "base.apk")) : null,
        };

        /// <summary>An archive's package name from `aapt dump badging`; null when it is no package.</summary>
        public PackageInfo GetPackageArchiveInfo(string archivePath, PackageInfoFlags flags)
        {
            var aapt = Process.Start(new ProcessStartInfo("aapt", new[] { "dump", "badging", archivePath }) { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = aapt.StandardOutput.ReadToEnd();
            aapt.WaitForExit();
            var m = Regex.Match(output, "package: name='([^']*)'(?:.*versionName='([^']*)')?");
            if (!m.Success) return null;
            return new PackageInfo
            {
                PackageName = m.Groups[1].Value,
                VersionName = m.Groups[2].Value,
                Signatures = flags.HasFlag(PackageInfoFlags.Signatures) ? SignaturesOf(archivePath) : null,
            };
        }

        /// <summary>
        /// Each signature is the raw bytes of a META-INF block file, whereas Android's Signature
        /// holds the signing certificate's encoding, so ToCharsString gives a different hex string
        /// than on a device.
        /// </summary>
        static IList<Signature> SignaturesOf(string apk)
        {
            if (!File.Exists(apk)) return null;
            using var zip = ZipFile.OpenRead(apk);
            return zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^META-INF/[^/]+\.(RSA|DSA|EC)$", RegexOptions.IgnoreCase))
                .Select(e => { using var s = e.Open(); var ms = new MemoryStream(); s.CopyTo(ms); return new Signature(ms.ToArray()); })
                .ToList();
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        View content;
        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new IWindowManager();
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public FragmentManager FragmentManager => new FragmentManager(this);
        /// <summary>The view tree SetContentView made (the device reads it).</summary>
        public View ContentView => content;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        public virtual void OnBackPressed() => Finish();
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual bool OnTouchEvent(MotionEvent e) => false;
        internal void PerformCreate() => OnCreate(null);
        internal void PerformResume() => OnResume();
        internal void PerformStop() => OnStop();
        internal void PerformDestroy() => OnDestroy();

        public void Finish() => Device.Post(() => Device.Finish(this));
        public bool RequestWindowFeature(WindowFeatures feature) => true;
        public void SetContentView(int layoutResId) => content = LayoutInflater.Inflate(layoutResId, null);
        public T FindViewById<T>(int id) where T : View => content?.FindViewById<T>(id);
        public View FindViewById(int id) => content?.FindViewById(id);
        public Drawable GetDrawable(int id) => new Drawable(Device.ResourceName(id));

        public void RunOnUiThread(Action action)
        {
            // Drops the work once the activity belongs to a process a reset has ended, while
            // Android's runOnUiThread runs the action whatever the activity's state.
            if (Dead) return;
            if (Device.OnUiThread) action(); else Device.Post(action);
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Dialog : Java.Lang.Object
    {
        internal Activity Owner;
        internal string Title, Message;
        internal View View;
        internal readonly List<(string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new List<(string, EventHandler<DialogClickEventArgs>)>();
        public void Show() => Device.Send(() => { Owner = Device.Top; Device.Dialogs.Add(this); Device.Print("dialog: " + Title); });
        public void Dismiss() => Device.Send(() => Device.Dialogs.Remove(this));
        public void SetCanceledOnTouchOutside(bool cancel) { }
    }

    public class DialogClickEventArgs : EventArgs { }

    public class AlertDialog : Dialog
    {
        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons.Add((text, handler)); return this; }
            /// <summary>
            /// Negative buttons join the same list as positive ones, so their role is lost, unlike
            /// Android, which keeps each kind of button apart.
            /// </summary>
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons.Add((text, handler)); return this; }
            /// <summary>
            /// Returns the same dialog on every call, where Android's create builds a new one each
            /// time.
            /// </summary>
            public AlertDialog Create() => dialog;
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly Activity Activity;
        internal FragmentManager(Activity activity) { Activity = activity; }
    }

    public class DialogFragment : Java.Lang.Object
    {
        public Activity Activity { get; private set; }
        public bool ShowsDialog { get; set; } = true;
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        /// <summary>
        /// Null by default, so Show fails for a fragment that does not override it, unlike Android,
        /// whose default builds a plain Dialog.
        /// </summary>
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => null;
        /// <summary>
        /// Runs the callbacks at once and ignores the tag and ShowsDialog, while Android shows the
        /// fragment through a transaction committed later.
        /// </summary>
        public void Show(FragmentManager manager, string tag)
        {
            Activity = manager.Activity;
            OnCreate(null);
            var dialog = OnCreateDialog(null);
            // As Android does: a view from OnCreateView becomes the dialog's content.
            if (OnCreateView(Activity.LayoutInflater, null, null) is { } view) dialog.View = view;
            dialog.Show();
        }
    }

    public enum DownloadVisibility { VisibleNotifyCompleted = 1 }
    public enum DownloadStatus { Successful = 8, Failed = 16 }

    /// <summary>Downloads the request's URL for real into its destination and broadcasts DOWNLOAD_COMPLETE.</summary>
    public class DownloadManager : Java.Lang.Object
    {
        public const string ColumnStatus = "status";
        public const string ColumnBytesDownloadedSoFar = "bytes_so_far";
        public const string ColumnTotalSizeBytes = "total_size";
        public const string ColumnLocalUri = "local_uri";
        static long lastId;
        static readonly ConcurrentDictionary<long, Download> downloads = new ConcurrentDictionary<long, Download>();

        class Download { public int Status = 1; public long SoFar; public long Total = -1; public string Path; }

        public static DownloadManager FromContext(Context context) => new DownloadManager();

        public long Enqueue(Request request)
        {
            var id = System.Threading.Interlocked.Increment(ref lastId);
            var d = downloads[id] = new Download { Path = request.Destination };
            Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient();
                    using var response = await http.GetAsync(request.Uri.ToString(), HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    d.Total = response.Content.Headers.ContentLength ?? -1;
                    d.Status = 2;
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(d.Path));
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = File.Create(d.Path))
                    {
                        var buffer = new byte[8192];
                        int n;
                        while ((n = await source.ReadAsync(buffer)) > 0) { await target.WriteAsync(buffer.AsMemory(0, n)); d.SoFar += n; }
                    }
                    d.Status = 8;
                }
                catch (Exception ex) { d.Status = 16; Device.Print("download failed: " + ex.Message); }
                Device.Print($"download: {request.Uri} -> {d.Path} status {d.Status}");
                // The id is sent as a string extra because this Intent holds strings only, while
                // Android sends it as a long extra.
                Device.Broadcast(new Intent("android.intent.action.DOWNLOAD_COMPLETE").PutExtra("extra_download_id", id.ToString()));
            });
            return id;
        }

        public ICursor InvokeQuery(Query query)
        {
            var rows = query.Ids.Where(downloads.ContainsKey).Select(id => downloads[id])
                .Select(d => new object[] { d.Status, d.SoFar, d.Total, d.Status == 8 ? "file://" + d.Path : null });
            return new Cursor(new[] { ColumnStatus, ColumnBytesDownloadedSoFar, ColumnTotalSizeBytes, ColumnLocalUri }, rows.ToList());
        }

        class Cursor : ICursor
        {
            readonly string[] columns; readonly List<object[]> rows; int position = -1;
            public Cursor(string[] columns, List<object[]> rows) { this.columns = columns; this.rows = rows; }
            public bool MoveToFirst() { position = 0; return rows.Count > 0; }
            public int GetColumnIndex(string column) => Array.IndexOf(columns, column);
            public int GetColumnIndexOrThrow(string column) => GetColumnIndex(column) is var i && i >= 0 ? i : throw new ArgumentException(column);
            public int GetInt(int index) => Convert.ToInt32(rows[position][index]);
            public string GetString(int index) => rows[position][index]?.ToString();
            public void Close() { }
        }

        public class Request : Java.Lang.Object
        {
            internal Android.Net.Uri Uri; internal string Destination;
            public Request(Android.Net.Uri uri) { Uri = uri; }
            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
            {
                Destination = System.IO.Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath);
                return this;
            }
            /// <summary>
            /// Title, description and notification visibility are ignored, and no notification is
            /// shown.
            /// </summary>
            public Request SetTitle(string title) => this;
            public Request SetDescription(string description) => this;
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
        }

        public class Query : Java.Lang.Object
        {
            internal long[] Ids = Array.Empty<long>();
            public Query SetFilterById(params long[] ids) { Ids = ids; return this; }
        }
    }
}

namespace Android.Widget
{
    public class Toast : Java.Lang.Object
    {
        readonly string text;
        readonly Context context;
        Toast(Context context, string text) { this.context = context; this.text = text; }
        public static Toast MakeText(Context context, string text, Android.App.ToastLength duration) => new Toast(context, text);
        public void SetGravity(GravityFlags gravity, int x, int y) { }
        public void Show() { if (!context.Dead) Device.Print("toast: " + text); }
        public void Cancel() { }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static void Info(string tag, string msg) => Device.Print($"I/{tag}: {msg}");
        public static void Warn(string tag, string msg) => Device.Print($"W/{tag}: {msg}");
        public static void Error(string tag, string msg) => Device.Print($"E/{tag}: {msg}");
    }
    public enum DisplayMetricsDensity { Xhigh = 320 }
    public class DisplayMetrics : Java.Lang.Object
    {
        public DisplayMetricsDensity DensityDpi;
        public int WidthPixels;
        public int HeightPixels;
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Accuracy { get; set; }
    }
    public class LocationManager : Java.Lang.Object
    {
        public IList<string> AllProviders => new[] { "gps", "network", "passive" };
        /// <summary>The device's last known location, held by the gps provider alone.</summary>
        public Location GetLastKnownLocation(string provider) =>
            provider == "gps" && Device.Location is { } l ? new Location { Latitude = l.Lat, Longitude = l.Lng, Accuracy = 10 } : null;
    }
}

namespace Android.Media.Projection { public class MediaProjectionManager : Java.Lang.Object { } }
namespace Android.Media
{
    public class ImageReader : Java.Lang.Object
    {
        public static ImageReader NewInstance(int width, int height, Android.Graphics.ImageFormatType format, int maxImages) => new ImageReader();
        public void Close() { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public File(File parent, string child) { path = System.IO.Path.Combine(parent.path, child); }
        public string Path => path;
        public string AbsolutePath => System.IO.Path.GetFullPath(path);
        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);
        /// <summary>
        /// Always true, where Java's mkdirs returns false when the directory already exists.
        /// </summary>
        public bool Mkdirs() { Directory.CreateDirectory(path); return true; }
        public bool Delete() { var had = System.IO.File.Exists(path); System.IO.File.Delete(path); return had; }
        public override string ToString() => path;
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string ModifyAudioSettings = "android.permission.MODIFY_AUDIO_SETTINGS";
            public const string Internet = "android.permission.INTERNET";
            public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string BatteryStats = "android.permission.BATTERY_STATS";
        }
    }
}

namespace Android.Support.V7.App { public class AppCompatActivity : Android.App.Activity { } }
namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        /// <summary>
        /// Only prints the permissions still denied, and no permission result reaches the activity,
        /// unlike Android, which calls onRequestPermissionsResult.
        /// </summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            Device.Print("permissions requested: " + string.Join(", ", permissions.Where(Device.Denied.Contains)));
    }
}
namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Device.Denied.Contains(permission) ? Permission.Denied : Permission.Granted;
    }
    /// <summary>
    /// GetUriForFile ignores the provider's declared paths and uses the file's path under the
    /// device root, where Android maps it through those path names and throws for a file outside
    /// them.
    /// </summary>
    public class FileProvider : Java.Lang.Object
    {
        /// <summary>content://&lt;authority&gt;/ followed by the file's path under the device's storage.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse($"content://{authority}/{System.IO.Path.GetRelativePath(Device.Root, file.AbsolutePath)}");
    }
}
