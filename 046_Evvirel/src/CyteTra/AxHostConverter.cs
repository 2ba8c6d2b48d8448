/*
 * Converts between System.Drawing images and OLE IPictureDisp pictures by subclassing AxHost,
 * whose conversion helpers are protected static; the private constructor keeps the class from
 * being instantiated.
 */
using System.Drawing;
using stdole;
using System.Windows.Forms;

namespace CyteTra
{
    internal class AxHostConverter : System.Windows.Forms.AxHost
    {
        private AxHostConverter() : base("") { }

        static public stdole.IPictureDisp ImageToPictureDisp(System.Drawing.Image image)
        {
            return (stdole.IPictureDisp)System.Windows.Forms.AxHost.GetIPictureDispFromPicture(image);
        }

        static public System.Drawing.Image PictureDispToImage(stdole.IPictureDisp pictureDisp)
        {
            return System.Windows.Forms.AxHost.GetPictureFromIPicture(pictureDisp);
        }
    }
}
