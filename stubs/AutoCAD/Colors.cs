// Stand-in for Autodesk.AutoCAD.Colors (AutoCAD .NET API): true colours, ACI colours and transparency.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte
    {
        ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200,
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; TransparencyMethod = method; }
        public byte Alpha { get; }
        public TransparencyMethod TransparencyMethod { get; }
        public bool IsByAlpha => TransparencyMethod == TransparencyMethod.ByAlpha;
        public bool IsByLayer => TransparencyMethod == TransparencyMethod.ByLayer;
        public bool IsByBlock => TransparencyMethod == TransparencyMethod.ByBlock;
        public bool IsClear => IsByAlpha && Alpha == 0;
        public bool IsSolid => IsByAlpha && Alpha == 255;
    }

    /// <summary>The 256-entry AutoCAD Color Index palette (standard values for 1..9, a hue ramp for the rest).</summary>
    internal static class Aci
    {
        private static readonly int[] s_first = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
        public static System.Drawing.Color ToRgb(int index)
        {
            if (index >= 0 && index < s_first.Length) return System.Drawing.Color.FromArgb(s_first[index] | unchecked((int)0xFF000000));
            if (index >= 250 && index <= 255) { int g = 51 + (index - 250) * 41; return System.Drawing.Color.FromArgb(g, g, g); }
            if (index >= 10 && index < 250)
            {
                double hue = ((index - 10) / 10) * 15.0; bool odd = index % 2 == 1; double v = 1.0 - ((index % 10) / 2) * 0.15; double s = odd ? 0.5 : 1.0;
                return FromHsv(hue, s, v);
            }
            return System.Drawing.Color.White;
        }
        private static System.Drawing.Color FromHsv(double h, double s, double v)
        {
            int hi = (int)(h / 60) % 6; double f = h / 60 - Math.Floor(h / 60);
            int V = (int)(v * 255), p = (int)(v * (1 - s) * 255), q = (int)(v * (1 - f * s) * 255), t = (int)(v * (1 - (1 - f) * s) * 255);
            switch (hi) { case 0: return System.Drawing.Color.FromArgb(V, t, p); case 1: return System.Drawing.Color.FromArgb(q, V, p); case 2: return System.Drawing.Color.FromArgb(p, V, t); case 3: return System.Drawing.Color.FromArgb(p, q, V); case 4: return System.Drawing.Color.FromArgb(t, p, V); default: return System.Drawing.Color.FromArgb(V, p, q); }
        }
    }

    public struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue) { ColorMethod = ColorMethod.ByColor; Red = red; Green = green; Blue = blue; ColorIndex = 0; }
        public EntityColor(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; var c = Aci.ToRgb(index); Red = c.R; Green = c.G; Blue = c.B; }
        public EntityColor(int value) : this((byte)((value >> 16) & 255), (byte)((value >> 8) & 255), (byte)(value & 255)) { }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public int TrueColor => (Red << 16) | (Green << 8) | Blue;
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsNone => ColorMethod == ColorMethod.None;
        public static int LookUpRgb(byte colorIndex) { var c = Aci.ToRgb(colorIndex); return (c.R << 16) | (c.G << 8) | c.B; }
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            var c = Aci.ToRgb(index);
            return new Color(method, index, c.R, c.G, c.B);
        }
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);
        public static Color FromColor(System.Drawing.Color c) => FromRgb(c.R, c.G, c.B);
        public static Color FromEntityColor(EntityColor c) => c.IsByColor ? FromRgb(c.Red, c.Green, c.Blue) : FromColorIndex(c.ColorMethod, c.ColorIndex);
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);
        public string ColorName => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorIndex.ToString();
        public string ColorNameForDisplay => ColorName;
        public EntityColor EntityColor => ColorMethod == ColorMethod.ByColor ? new EntityColor(Red, Green, Blue) : new EntityColor(ColorMethod, ColorIndex);
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public bool IsNone => ColorMethod == ColorMethod.None;
        public override string ToString() => ColorName;
    }
}
