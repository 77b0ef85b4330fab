// Stand-in for Android.Graphics: colours and typefaces; bitmaps and drawing over SkiaSharp.
using System;

namespace Android.Graphics
{
    public partial struct Color
    {
        public Color(int argb)
        {
            ToArgb = argb;
        }

        public Color(int r, int g, int b, int a = 255) : this(((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF))
        {
        }

        public int ToArgb { get; }
        public byte A => (byte)(ToArgb >> 24);
        public byte R => (byte)(ToArgb >> 16);
        public byte G => (byte)(ToArgb >> 8);
        public byte B => (byte)ToArgb;

        /// <summary>
        /// Android also accepts colour names such as "red"; this stub reads every string as hex
        /// after its first character.
        /// </summary>
        public static Color ParseColor(string s) => new Color(unchecked((int)(s.Length == 7 ? 0xFF000000 | Convert.ToUInt32(s.Substring(1), 16) : Convert.ToUInt32(s.Substring(1), 16))));

        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Red => new Color(255, 0, 0);
        public static Color Green => new Color(0, 255, 0);
        public static Color Blue => new Color(0, 0, 255);
        public static Color Orange => new Color(255, 165, 0);
        public static Color LightGray => new Color(211, 211, 211);
        public static Color Transparent => new Color(0);

        public static implicit operator int(Color c) => c.ToArgb;
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3
    }

    public partial class Typeface : Java.Lang.Object
    {
        public static Typeface Default { get; } = new Typeface();
        public static Typeface DefaultBold { get; } = new Typeface();
        public static Typeface Monospace { get; } = new Typeface();
    }

    public partial class Bitmap : Java.Lang.Object
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
    }
}
