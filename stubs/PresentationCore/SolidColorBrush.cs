// Stand-in for WPF's System.Windows.Media.Color, ColorConverter, Brush and SolidColorBrush
// (PresentationCore), so library models that make a brush when built (AccountInformation) load in
// the tests on Linux. Only "#RRGGBB" and "#AARRGGBB" are read; nothing here draws.
using System.Globalization;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    public sealed class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            var hex = value.TrimStart('#');
            var argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color { A = (byte)(argb >> 24), R = (byte)(argb >> 16), G = (byte)(argb >> 8), B = (byte)argb };
        }
    }

    public abstract class Brush
    {
        public bool IsFrozen { get; private set; }

        public void Freeze() => IsFrozen = true;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; }
    }
}
