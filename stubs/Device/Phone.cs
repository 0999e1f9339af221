// Stand-in for the phone's user and launcher: starts the app's launcher activity, opens links
// through the activity whose intent filter takes their scheme, and carries out the device commands
// (see README) on the UI thread of the Android stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android;
using Android.App;
using Android.Content;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using Xamarin.Controls;

namespace SmartDS.Device
{
    public static class Phone
    {
        static readonly Type[] activities = typeof(SmartDS.Droid.SplashActivity).Assembly.GetTypes()
            .Where(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>() != null).ToArray();

        /// <summary>Starts the activity marked MainLauncher, as the launcher does.</summary>
        public static void Boot() => Start(activities.First(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher));

        static void Start(Type type, string uri = null)
        {
            var intent = new Intent(Application.Context, type);
            if (uri != null) intent.SetData(Android.Net.Uri.Parse(uri));
            Application.Context.StartActivity(intent);
            Android.Device.Send(() => { });
        }

        /// <summary>Carries out one command line; false for quit.</summary>
        public static bool Run(string line)
        {
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var arg = words.Length > 1 ? words[1] : null;
            var rest = words.Length > 2 ? words[2] : null;
            switch (words[0])
            {
                case "quit": return false;
                case "wait": Thread.Sleep(int.Parse(arg)); return true;
                case "start":
                    var type = activities.FirstOrDefault(t => t.Name == arg);
                    if (type == null) Say("no activity " + arg); else Start(type);
                    return true;
                case "open":
                    var scheme = Android.Net.Uri.Parse(arg).Scheme;
                    var handler = activities.FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.DataScheme == scheme));
                    if (handler == null) Say("no activity takes " + scheme); else Start(handler, arg);
                    return true;
                case "set":
                    if (!Android.Device.Set(arg, rest ?? "")) Say("unknown state " + arg);
                    return true;
            }
            Android.Device.Send(() => OnUi(words[0], arg, rest, line));
            return true;
        }

        static void Say(string text) => Android.Device.Print(text);

        static void OnUi(string command, string arg, string rest, string line)
        {
            var dialog = Android.Device.Dialogs.LastOrDefault();
            var top = Android.Device.Top;
            if (command == "screen") { Screen(dialog, top); return; }
            if (command == "back")
            {
                if (dialog != null) dialog.Dismiss(); else top?.OnBackPressed();
                return;
            }
            if (top == null) { Say("no activity is shown"); return; }
            if (command == "touch")
            {
                top.OnTouchEvent(new MotionEvent(float.Parse(arg, CultureInfo.InvariantCulture), float.Parse(rest, CultureInfo.InvariantCulture)));
                return;
            }
            if (command == "tap" && dialog != null)
            {
                var button = dialog.Buttons.FirstOrDefault(b => b.Text == line.Substring(4).Trim());
                // The dialog is dismissed before the button's handler runs, while Android's
                // AlertDialog runs the handler first and dismisses afterwards.
                if (button.Text != null) { dialog.Dismiss(); button.Handler?.Invoke(dialog, new DialogClickEventArgs()); return; }
            }
            var root = dialog != null ? dialog.View : top.ContentView;
            var view = Find(root, command == "tap" ? line.Substring(4).Trim() : arg);
            if (view == null) { Say($"{command}: nothing shown is {arg}"); return; }
            switch (command)
            {
                case "tap": if (!view.PerformClick()) Say("tap: nothing happens"); break;
                case "type": ((EditText)view).Text = rest ?? ""; break;
                case "item": ((ListView)view).PerformItemClick(int.Parse(rest)); break;
                case "pull": ((SwipeRefreshLayout)view).Pull(); break;
                case "sign":
                    ((SignaturePadView)view).AddStroke(rest.Split(' ').Select(p => p.Split(','))
                        .Select(p => (float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture))));
                    break;
                default: Say("unknown command " + command); break;
            }
        }

        /// <summary>The shown view with that id, or else with that text.</summary>
        static View Find(View root, string key)
        {
            if (root == null || root.Visibility != ViewStates.Visible) return null;
            if (root.IdName == key) return root;
            var byId = root.Children.Select(c => Find(c, key)).FirstOrDefault(v => v != null);
            return byId ?? (root is TextView t && t.Text == key ? root : null);
        }

        static void Screen(Dialog dialog, Activity top)
        {
            var lines = new List<string>();
            if (dialog != null)
            {
                lines.Add($"dialog: {dialog.Title}");
                if (dialog.Message != null) lines.Add($"  {dialog.Message}");
                dialog.View?.Dump(lines, 1);
                lines.Add("  buttons: " + string.Join(" ", dialog.Buttons.Select(b => $"[{b.Text}]")));
            }
            else if (top != null)
            {
                lines.Add("activity: " + top.GetType().Name);
                top.ContentView?.Dump(lines, 1);
            }
            else lines.Add("no activity is shown");
            foreach (var l in lines) Say(l);
        }
    }
}
