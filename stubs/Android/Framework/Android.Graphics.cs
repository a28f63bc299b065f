// Stand-in for Android.Graphics and Android.Graphics.Drawables (Xamarin.Android binding): colours, bitmaps, paint; nothing is drawn.
using System;
using System.Globalization;
using System.IO;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }

        public static Color White { get { return new Color(unchecked((int)0xFFFFFFFF)); } }

        public static Color Transparent { get { return new Color(0); } }

        /// <summary>
        /// Only #RRGGBB and #AARRGGBB are accepted, while Android also takes colour names. A bad
        /// hex digit here throws FormatException instead of IllegalArgumentException.
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            if (colorString == null || !colorString.StartsWith("#") || (colorString.Length != 7 && colorString.Length != 9))
                throw new Java.Lang.IllegalArgumentException("Unknown color");
            uint value = uint.Parse(colorString.Substring(1), NumberStyles.HexNumber);
            if (colorString.Length == 7)
                value |= 0xFF000000;
            return new Color(unchecked((int)value));
        }

        public static implicit operator int(Color color)
        {
            return color.argb;
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3
    }

    public class Typeface : Java.Lang.Object
    {
        public static Typeface Default { get; } = new Typeface();
    }

    [Flags]
    public enum PaintFlags
    {
        UnderlineText = 8
    }

    public sealed class PorterDuff
    {
        public enum Mode
        {
            SrcIn = 5
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width()
        {
            return Right - Left;
        }
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }

        public bool AntiAlias { get; set; }

        public bool FilterBitmap { get; set; }

        public float StrokeWidth { get; set; }

        public Style PaintStyle { get; private set; }

        public void SetStyle(Style style)
        {
            PaintStyle = style;
        }

        public enum Style
        {
            Fill = 0,
            Stroke = 1,
            FillAndStroke = 2
        }
    }

    public class Path : Java.Lang.Object
    {
        public FillType PathFillType { get; private set; }

        public void SetFillType(FillType ft)
        {
            PathFillType = ft;
        }

        public void MoveTo(float x, float y)
        {
        }

        public void LineTo(float x, float y)
        {
        }

        public void Close()
        {
        }

        public enum FillType
        {
            Winding = 0,
            EvenOdd = 1
        }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        internal Bitmap(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public int Width { get; }

        public int Height { get; }

        internal byte[] Data { get; }

        /// <summary>
        /// config and isMutable are ignored, and the copy shares the same byte array.
        /// </summary>
        public Bitmap Copy(Config config, bool isMutable)
        {
            return new Bitmap(Width, Height, Data);
        }

        public enum Config
        {
            Argb8888 = 5
        }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Only PNG and JPEG sizes are read. Other formats Android decodes, such as GIF or WebP,
        /// give null.
        /// </summary>
        public static Bitmap DecodeStream(Stream stream)
        {
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] data = buffer.ToArray();
            int width, height;
            if (!ReadSize(data, out width, out height))
                return null;
            return new Bitmap(width, height, data);
        }

        /// <summary>
        /// Always a 1×1 bitmap with no data, whatever id is given.
        /// </summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            return new Bitmap(1, 1, null);
        }

        static bool ReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
                height = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
                return true;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length && d[i] == 0xFF)
                {
                    byte marker = d[i + 1];
                    int length = d[i + 2] << 8 | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        height = d[i + 5] << 8 | d[i + 6];
                        width = d[i + 7] << 8 | d[i + 8];
                        return true;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }
    }

    public class Canvas : Java.Lang.Object
    {
        public Canvas(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
        }

        public void DrawPath(Path path, Paint paint)
        {
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Rect Bounds { get; } = new Rect();

        public Color ColorFilter { get; private set; }

        public void SetBounds(int left, int top, int right, int bottom)
        {
            Bounds.Left = left;
            Bounds.Top = top;
            Bounds.Right = right;
            Bounds.Bottom = bottom;
        }

        /// <summary>
        /// mode is ignored and only the colour is kept.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
        }
    }
}
