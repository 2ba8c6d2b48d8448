/*
 * Supplies fixed product identity: the product is always reported as Plant 3D, and an application
 * title joins a product name and a caller-given version with one space.
 */
using System.ComponentModel;

namespace Autodesk.ProcessPower.ProjectManager
{
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class ProductInfo
    {
        public static bool isProductPlant3D()
        {
            return true;
        }

        public static string GetProductName()
        {
            return ("AutoCAD Plant 3D");
        }

        public static string GetApplicationTitle(string sProductName, string sProductVersion)
        {
            return (string.Format("{0} {1}", sProductName, sProductVersion));
        }

        /// <summary>
        /// For version "X" the result is "AutoCAD Plant 3D X".
        /// </summary>
        public static string GetApplicationTitle(string sProductVersion)
        {
            return (ProductInfo.GetApplicationTitle(GetProductName(), sProductVersion));
        }
    }
}
