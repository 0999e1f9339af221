// Stand-in for the Android device and host: its state (permissions, network, battery, location,
// last-mile quality, display, storage), the UI thread, the activity back stack, dialogs,
// broadcasts and the app's resources. The app's code runs unchanged on top of it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Xamarin.Essentials;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SmartDS.Device")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SmartDS.Tests")]

namespace Android
{
    public static class Device
    {
        static readonly object outLock = new object();
        public static TextWriter Out = Console.Out;
        /// <summary>Every printed line also goes here (tests read it).</summary>
        public static event Action<string> Printed;

        public static void Print(string line)
        {
            lock (outLock) { Out.WriteLine(line); Out.Flush(); }
            Printed?.Invoke(line);
        }

        // ---------- state ----------
        public static string Root = Path.Combine(Path.GetTempPath(), "smartds-device");
        public static readonly HashSet<string> Denied = new HashSet<string>();
        public static NetworkAccess Network = NetworkAccess.Internet;
        public static double Battery = 1.0;
        public static (double Lat, double Lng)? Location;
        public static int Quality = 1;
        public static int Sdk = 28;
        public static int Width = 1280, Height = 720;

        static Device()
        {
            var size = System.Environment.GetEnvironmentVariable("SMARTDS_DISPLAY");
            if (size != null && size.Split('x') is { Length: 2 } wh) { Width = int.Parse(wh[0]); Height = int.Parse(wh[1]); }
        }

        public static string Dir(string relative)
        {
            var dir = Path.Combine(Root, relative);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Changes a piece of device state, as `set` does; returns false for an unknown one.</summary>
        public static bool Set(string what, string value)
        {
            switch (what)
            {
                case "permission":
                    var parts = value.Split(' ');
                    var names = parts[0] == "all" ? typeof(Manifest.Permission).GetFields().Select(f => (string)f.GetValue(null)).ToArray() : new[] { parts[0] };
                    foreach (var n in names) { if (parts.Length > 1 && parts[1] == "off") Denied.Add(n); else Denied.Remove(n); }
                    return true;
                case "network":
                    Network = Enum.Parse<NetworkAccess>(value, true);
                    Connectivity.Changed(Network);
                    return true;
                case "battery": Battery = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture); return true;
                case "location":
                    if (value == "none") Location = null;
                    else { var ll = value.Split(','); Location = (double.Parse(ll[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(ll[1], System.Globalization.CultureInfo.InvariantCulture)); }
                    return true;
                case "quality":
                    Quality = int.Parse(value);
                    DT.Xamarin.Agora.RtcEngine.ReportLastmile();
                    return true;
                case "sdk": Sdk = int.Parse(value); return true;
            }
            return false;
        }

        // ---------- manifest ----------
        static XDocument manifest;
        static XDocument Manifest => manifest ??= XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        public static string Package => (string)Manifest.Root.Attribute("package");
        public static string VersionName => (string)Manifest.Root.Attribute(android + "versionName");

        // ---------- UI thread ----------
        static BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread ui;
        public static bool OnUiThread => Thread.CurrentThread == ui;

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Device.Send(() => d(state));
        }

        static void EnsureUi()
        {
            lock (queue)
            {
                if (ui != null) return;
                ui = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new UiContext());
                    foreach (var work in queue.GetConsumingEnumerable())
                    {
                        // An exception from posted work is only printed and the loop carries on,
                        // unlike Android, where an uncaught exception on the main thread ends the
                        // app's process.
                        try { work(); }
                        catch (Exception ex) { Print("E/AndroidRuntime: " + ex.GetBaseException().GetType().Name + ": " + ex.GetBaseException().Message); }
                    }
                }) { IsBackground = true, Name = "main" };
                ui.Start();
            }
        }

        public static void Post(Action work) { EnsureUi(); queue.Add(work); }

        /// <summary>Runs the work on the UI thread and waits for it.</summary>
        public static void Send(Action work)
        {
            if (OnUiThread) { work(); return; }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(() => { try { work(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
            done.Wait();
            if (error != null) throw error;
        }

        // ---------- activities, dialogs, broadcasts ----------
        public static readonly List<Activity> Stack = new List<Activity>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        internal static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();
        public static Activity Top => Stack.LastOrDefault();
        /// <summary>Counts app processes: a reset kills the running one, and what its threads still do is dropped.</summary>
        internal static int Generation;

        /// <summary>Clears the running app and puts the device state back to its defaults (storage is kept).</summary>
        public static void Reset(string root)
        {
            Generation++;
            Send(() =>
            {
                foreach (var a in Stack.ToArray()) FinishNow(a);
                Dialogs.Clear(); Receivers.Clear();
            });
            Root = root; Denied.Clear(); Network = NetworkAccess.Internet; Battery = 1.0; Location = null; Quality = 1; Sdk = 28;
            DT.Xamarin.Agora.RtcEngine.Engines.Clear();
            Connectivity.Clear();
        }

        internal static void Launch(Intent intent)
        {
            if (intent.Component == null)
            {
                Print($"intent: {intent.Action} {intent.Data} {intent.Type} flags={intent.Flags}");
                return;
            }
            if (intent.Flags.HasFlag(ActivityFlags.ClearTop))
            {
                var existing = Stack.FindIndex(a => a.GetType() == intent.Component);
                if (existing >= 0) foreach (var a in Stack.Skip(existing).Reverse().ToArray()) FinishNow(a);
            }
            var below = Top;
            var activity = (Activity)Activator.CreateInstance(intent.Component);
            activity.Intent = intent;
            Stack.Add(activity);
            Print("activity: " + intent.Component.Name);
            activity.PerformCreate();
            if (Stack.Contains(activity)) activity.PerformResume();
            if (below != null && Stack.Contains(below))
            {
                below.PerformStop();
                if (below.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) FinishNow(below);
            }
        }

        internal static void Finish(Activity activity)
        {
            if (!Stack.Contains(activity)) return;
            var wasTop = activity == Top;
            FinishNow(activity);
            if (wasTop && Top != null) { Print("activity: " + Top.GetType().Name); Top.PerformResume(); }
            if (Stack.Count == 0) Print("app: no activity left");
        }

        static void FinishNow(Activity activity)
        {
            var wasTop = activity == Top;
            Stack.Remove(activity);
            Dialogs.RemoveAll(d => d.Owner == activity);
            if (wasTop) activity.PerformStop();
            activity.PerformDestroy();
        }

        internal static void Broadcast(Intent intent)
        {
            Print($"broadcast: {intent.Action} {intent.Data}".TrimEnd());
            foreach (var (receiver, filter) in Receivers.ToArray())
                if (filter.Actions.Contains(intent.Action)) Post(() => receiver.OnReceive(Application.Context, intent));
        }

        // ---------- resources ----------
        static Dictionary<int, string> names;
        static Dictionary<string, int> ids;

        static void LoadResources()
        {
            if (names != null) return;
            var resource = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
                .First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            names = new Dictionary<int, string>();
            ids = new Dictionary<string, int>();
            foreach (var kind in resource.GetNestedTypes())
                foreach (var f in kind.GetFields().Where(f => f.FieldType == typeof(int)))
                {
                    var value = (int)f.GetValue(null);
                    names.TryAdd(value, f.Name);
                    if (kind.Name == "Id") ids[f.Name] = value;
                }
        }

        public static string ResourceName(int id) { LoadResources(); return names.TryGetValue(id, out var n) ? n : id.ToString(); }
        public static int IdOf(string name) { LoadResources(); return ids.TryGetValue(name, out var id) ? id : 0; }

        internal static XElement Layout(int id) =>
            XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", ResourceName(id) + ".xml")).Root;
    }
}
