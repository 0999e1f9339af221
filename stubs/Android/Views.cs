// Stand-in for Android's views and widgets (Android.Views, Android.Widget, Android.Webkit,
// Android.Support.V4.Widget): views are built from the app's layout XML, keep their state, and
// android:onClick is wired to the activity's [Export] method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum WindowFeatures { NoTitle = 1 }
    [Flags] public enum GravityFlags { Center = 17 }
    [Flags] public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024 }
    public enum StatusBarVisibility { Visible = 0 }
    [Flags] public enum SystemUiFlags { Visible = 0, LowProfile = 1 }

    public class View : Java.Lang.Object
    {
        internal Context Owner;
        internal string IdName, OnClick;
        internal string Look;
        internal readonly List<View> Children = new List<View>();
        Drawable background;
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Selected { get; set; }
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public Drawable Background { get => background; set { background = value; Look = "bg=" + value?.Name; } }
        public void SetBackgroundColor(Color color) => Look = "bg=" + color;

        public View FindViewById(int id) => Id == id && id != 0 ? this : Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public IEnumerable<View> All => new[] { this }.Concat(Children.SelectMany(c => c.All));

        /// <summary>What `screen` shows of this view.</summary>
        public virtual string State => "";

        /// <summary>One line for each view: type, id, text and state, nested by indent.</summary>
        public void Dump(List<string> lines, int depth = 0)
        {
            var flags = (Visibility != ViewStates.Visible ? " " + Visibility.ToString().ToLowerInvariant() : "") + (Enabled ? "" : " disabled") + (Selected ? " selected" : "");
            lines.Add($"{new string(' ', depth * 2)}{GetType().Name}{(IdName != null ? " #" + IdName : "")}{State}{flags}{(Look != null ? " " + Look : "")}");
            foreach (var child in Children) child.Dump(lines, depth + 1);
        }

        /// <summary>A tap: runs the activity's [Export] method named by android:onClick.</summary>
        public bool PerformClick()
        {
            if (OnClick == null || !Enabled) return false;
            var method = Owner.GetType().GetMethods().FirstOrDefault(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == OnClick);
            method?.Invoke(Owner, new object[] { this });
            return method != null;
        }
    }

    public class ViewGroup : View
    {
        public void AddView(View child) => Children.Add(child);
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(float x, float y) { RawX = x; RawY = y; }
        public float RawX { get; }
        public float RawY { get; }
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new View();
        /// <summary>
        /// Both arguments are ignored, so unlike Android the fullscreen and keep-screen-on flags
        /// change nothing.
        /// </summary>
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { }
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(Android.Util.DisplayMetrics metrics)
        {
            metrics.WidthPixels = Device.Width;
            metrics.HeightPixels = Device.Height;
            // Density is always Xhigh here, whatever the device's own density.
            metrics.DensityDpi = Android.Util.DisplayMetricsDensity.Xhigh;
        }
    }

    public class IWindowManager : Java.Lang.Object
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";
        readonly Context context;
        internal LayoutInflater(Context context) { this.context = context; }

        /// <summary>
        /// Returns the inflated view even when root is given, while Android returns root in that
        /// case; the view is still added to root.
        /// </summary>
        public View Inflate(int resource, ViewGroup root)
        {
            var view = Build(Device.Layout(resource));
            root?.AddView(view);
            return view;
        }

        View Build(XElement element)
        {
            var name = element.Name.LocalName.Split('.').Last();
            // A tag that matches no view class here becomes a plain ViewGroup. Only id, onClick,
            // text, visibility and src are read; other attributes, such as sizes and margins, are
            // dropped.
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(View).IsAssignableFrom(t)) ?? typeof(ViewGroup);
            var view = (View)Activator.CreateInstance(type);
            view.Owner = context;
            var id = (string)element.Attribute(android + "id");
            if (id != null) { view.IdName = id.Split('/').Last(); view.Id = Device.IdOf(view.IdName); }
            view.OnClick = (string)element.Attribute(android + "onClick");
            if (view is Android.Widget.TextView text) text.Text = (string)element.Attribute(android + "text") ?? "";
            view.Visibility = (string)element.Attribute(android + "visibility") switch { "invisible" => ViewStates.Invisible, "gone" => ViewStates.Gone, _ => ViewStates.Visible };
            if ((string)element.Attribute(android + "src") is string src) view.Look = "img=" + src.Split('/').Last();
            foreach (var child in element.Elements()) view.Children.Add(Build(child));
            return view;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal Drawable(string name) { Name = name; }
        internal string Name { get; }
    }
}

namespace Android.Text { public enum InputTypes { ClassNumber = 2 } }

namespace Android.Webkit
{
    public class WebView : ViewGroup
    {
        public string Url { get; private set; }
        public void LoadUrl(string url) => Url = url;
        public override string State => Url == null ? "" : " url=" + Url;
    }
}

namespace Android.Support.V4.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public event EventHandler Refresh;
        public bool Refreshing { get; set; }
        /// <summary>
        /// The colours are ignored here; nothing records them.
        /// </summary>
        public void SetColorSchemeResources(params int[] colorResIds) { }
        /// <summary>A pull: the spinner shows and the Refresh handlers run.</summary>
        public void Pull() { Refreshing = true; Refresh?.Invoke(this, EventArgs.Empty); }
        public override string State => Refreshing ? " refreshing" : "";
    }
}

namespace Android.Widget
{
    public class TextView : View
    {
        public string Text { get; set; } = "";
        public override string State => $" \"{Text}\"";
    }

    public class Button : TextView { }

    public class EditText : TextView
    {
        /// <summary>
        /// The input type is ignored here, so any text can be typed into the field.
        /// </summary>
        public void SetRawInputType(Android.Text.InputTypes type) { }
    }

    public class ImageView : View
    {
        public void SetImageBitmap(Bitmap bitmap) => Look = bitmap == null ? null : $"img={bitmap.Width}x{bitmap.Height}";
        public void SetImageResource(int resId) => Look = "img=" + Device.ResourceName(resId);
    }

    public class ProgressBar : View
    {
        public int Max { get; set; }
        public int Progress { get; set; }
        public override string State => $" {Progress}/{Max}";
    }

    public class LinearLayout : ViewGroup { }
    public class RelativeLayout : ViewGroup { }
    public class FrameLayout : ViewGroup { }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(int position) { Position = position; }
        public int Position { get; }
    }

    public class ListView : ViewGroup
    {
        public BaseAdapter Adapter { get; set; }
        public int DividerHeight { get; set; }
        public event EventHandler<ItemClickEventArgs> ItemClick;
        /// <summary>A tap on row n.</summary>
        public void PerformItemClick(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs(position));
        public override string State
        {
            get
            {
                if (Adapter == null) return "";
                var rows = Enumerable.Range(0, Adapter.Count).Select(i =>
                    $"\n    row {i}: " + string.Join(" | ", Adapter.GetView(i, null, this).All.OfType<TextView>().Select(t => t.Text)));
                return $" rows={Adapter.Count}" + string.Concat(rows);
            }
        }
    }

    public class SurfaceView : View
    {
        /// <summary>
        /// Ignored here; views have no drawing order.
        /// </summary>
        public void SetZOrderMediaOverlay(bool isMediaOverlay) { }
    }
}
