// PictureDispConverter, which the add-in calls to hand its icons to Inventor; written from its callers, as its source is missing.
using System.Drawing;

namespace CyteTra
{
    /// <summary>
    /// Turns icons and images into the IPictureDisp that ButtonDefinition icons take. Without OLE
    /// the picture is a wrapper that keeps the image.
    /// </summary>
    internal static class PictureDispConverter
    {
        internal sealed class PictureDisp : stdole.IPictureDisp
        {
            public Image Image { get; }
            public PictureDisp(Image image) { Image = image; }
        }

        public static stdole.IPictureDisp ToIPictureDisp(Icon icon)
        {
            return icon == null ? null : new PictureDisp(icon.ToBitmap());
        }

        public static stdole.IPictureDisp ToIPictureDisp(Image image)
        {
            return image == null ? null : new PictureDisp(image);
        }

        public static Image PictureDispToImage(stdole.IPictureDisp pictureDisp)
        {
            return (pictureDisp as PictureDisp)?.Image;
        }
    }
}
