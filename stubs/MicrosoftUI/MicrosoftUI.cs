/*
 * Stand-in for the few WinUI 3 types (Microsoft.UI / Windows.UI) that the administrator's logic
 * classes touch, so that they compile and run on Linux for the tests. It is not WinUI: a brush here
 * only remembers its colour. The Windows build of the administrator uses the real Windows App SDK instead.
 */
namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}

namespace Microsoft.UI
{
    public static class ColorHelper
    {
        public static Windows.UI.Color FromArgb(byte a, byte r, byte g, byte b) => new Windows.UI.Color { A = a, R = r, G = g, B = b };
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Windows.UI.Color color) => Color = color;

        public Windows.UI.Color Color { get; set; }
    }
}
