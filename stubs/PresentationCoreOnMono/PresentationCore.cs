// Stand-in for WPF's PresentationCore (System.Windows.Visibility, System.Windows.Media.Brush) so that
// classes holding these in fields load under Mono in the tests; nothing is drawn. Also ImageSource/BitmapSource and
// Interop.Imaging.CreateBitmapSourceFromHBitmap for the Revit plug-in's ribbon images (examples/RevitHost).
namespace System.Windows
{
    public enum Visibility : byte
    {
        Visible = 0,
        Hidden = 1,
        Collapsed = 2,
    }
}

namespace System.Windows.Media
{
    public abstract class Brush
    {
    }
}

namespace System.Windows.Media
{
    // Ribbon button images (the Revit plug-in's PushButtonData.Image): held, never drawn.
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : System.Windows.Media.ImageSource
    {
    }

    internal sealed class HBitmapSource : BitmapSource
    {
        internal IntPtr Handle;
    }

    public class BitmapSizeOptions
    {
        public static BitmapSizeOptions FromEmptyOptions() => new BitmapSizeOptions();
    }
}

namespace System.Windows.Interop
{
    public static class Imaging
    {
        /// <summary>A bitmap source that keeps the GDI bitmap handle it was made from.</summary>
        public static System.Windows.Media.Imaging.BitmapSource CreateBitmapSourceFromHBitmap(IntPtr bitmap, IntPtr palette,
            System.Windows.Int32Rect sourceRect, System.Windows.Media.Imaging.BitmapSizeOptions sizeOptions)
            => new System.Windows.Media.Imaging.HBitmapSource { Handle = bitmap };
    }
}
