// Conversions between AutoCAD points/vectors and the suite's vim vectors that the plug-in calls as
// extension methods (FromNative/FromNativeToVector3/ToNative), missing from the copy. Values are copied
// as they are: scaling to feet is done by the callers.
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    public static class AutoCADVectors
    {
        /// <summary>An AutoCAD point as a double-precision vim vector.</summary>
        public static vim.Vector3d FromNative(this Point3d p) => new vim.Vector3d(p.X, p.Y, p.Z);

        /// <summary>An AutoCAD vector as a double-precision vim vector.</summary>
        public static vim.Vector3d FromNative(this Vector3d v) => new vim.Vector3d(v.X, v.Y, v.Z);

        /// <summary>An AutoCAD vector as a single-precision vim vector (directions).</summary>
        public static vim.Vector3 FromNativeToVector3(this Vector3d v) => new vim.Vector3(v.X, v.Y, v.Z);

        /// <summary>A vim position as an AutoCAD point.</summary>
        public static Point3d ToNative(this vim.Vector3d v) => new Point3d(v.x, v.y, v.z);

        /// <summary>A vim direction as an AutoCAD vector.</summary>
        public static Vector3d ToNative(this vim.Vector3 v) => new Vector3d(v.x, v.y, v.z);
    }
}
