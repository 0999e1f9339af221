// Stand-in for Android.Graphics: bitmaps, canvas, paint and colours, handed on to SkiaSharp
// (Android's own drawing library).
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public enum Format { Rgba8888 = 1 }
    public enum ImageFormatType { Rgba8888 = 1 }
    public enum PaintFlags { AntiAlias = 1 }

    public struct Color
    {
        public byte R, G, B, A;
        public Color(int r, int g, int b) { R = (byte)r; G = (byte)g; B = (byte)b; A = 255; }
        public static Color Green => new Color(0, 128, 0);
        public static Color GreenYellow => new Color(173, 255, 47);
        public static Color Yellow => new Color(255, 255, 0);
        public static Color Orange => new Color(255, 165, 0);
        public static Color OrangeRed => new Color(255, 69, 0);
        public static Color Red => new Color(255, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Black => new Color(0, 0, 0);
        internal SKColor Sk => new SKColor(R, G, B, A);
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
    }

    public class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
    }

    public class Matrix : Java.Lang.Object
    {
        internal SKMatrix Sk = SKMatrix.Identity;
        public bool PostRotate(float degrees) { Sk = Sk.PostConcat(SKMatrix.CreateRotationDegrees(degrees)); return true; }
    }

    public class Bitmap : Java.Lang.Object
    {
        internal SKBitmap Sk;
        internal Bitmap(SKBitmap sk) { Sk = sk; }
        public int Width => Sk.Width;
        public int Height => Sk.Height;
        public bool IsRecycled => Sk == null;
        public void Recycle() { Sk?.Dispose(); Sk = null; }
        /// <summary>
        /// Always reports Argb8888, whatever the bitmap holds; Android returns the bitmap's own
        /// config.
        /// </summary>
        public Config GetConfig() => Config.Argb8888;
        /// <summary>
        /// Both arguments are ignored here and the pixels are copied as they are, while Android
        /// converts the copy to the given config and honours isMutable.
        /// </summary>
        public Bitmap Copy(Config config, bool isMutable) => new Bitmap(Sk.Copy());

        /// <summary>
        /// The format argument is ignored and the result is always true; Android encodes in the
        /// given format and returns false when encoding fails.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var data = SKImage.FromBitmap(Sk).Encode(SKEncodedImageFormat.Jpeg, quality);
            data.SaveTo(stream);
            return true;
        }

        /// <summary>
        /// The filter flag is ignored, and unlike Android nothing checks that the x, y, width and
        /// height region lies inside the source or that width and height are positive.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var bounds = m.Sk.MapRect(new SKRect(0, 0, width, height));
            var target = new SKBitmap((int)bounds.Width, (int)bounds.Height);
            using var canvas = new SKCanvas(target);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.Concat(m.Sk);
            canvas.DrawBitmap(source.Sk, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height));
            return new Bitmap(target);
        }

        public class Config : Java.Lang.Object
        {
            public static readonly Config Argb8888 = new Config();
        }

        public enum CompressFormat { Jpeg = 0 }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeStream(Stream stream) => SKBitmap.Decode(stream) is { } b ? new Bitmap(b) : null;
        public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) && SKBitmap.Decode(pathName) is { } b ? new Bitmap(b) : null;
    }

    public class Paint : Java.Lang.Object
    {
        internal readonly SKPaint Sk = new SKPaint();
        internal readonly SKFont Font = new SKFont();
        /// <summary>
        /// The flags argument is ignored and anti-aliasing is always on; Android sets just the
        /// flags passed.
        /// </summary>
        public Paint(PaintFlags flags) { Sk.IsAntialias = true; }
        public Color Color { set => Sk.Color = value.Sk; }
        public float TextSize { get => Font.Size; set => Font.Size = value; }
        public void SetShadowLayer(float radius, float dx, float dy, Color shadowColor) =>
            Sk.ImageFilter = SKImageFilter.CreateDropShadow(dx, dy, radius, radius, shadowColor.Sk);
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            Font.MeasureText(text.Substring(start, end - start), out var r);
            (bounds.Left, bounds.Top, bounds.Right, bounds.Bottom) = ((int)r.Left, (int)r.Top, (int)r.Right, (int)r.Bottom);
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas sk;
        public Canvas(Bitmap bitmap) { sk = new SKCanvas(bitmap.Sk); }
        public void DrawText(string text, float x, float y, Paint paint) { sk.DrawText(text, x, y, paint.Font, paint.Sk); sk.Flush(); }
    }
}
