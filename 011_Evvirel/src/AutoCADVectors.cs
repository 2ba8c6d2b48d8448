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

        /// <summary>An AutoCAD vector as a vim vector: double precision where it is taken as a position
        /// (ViewPoints' camera position), single precision where it is a direction (the switchback camera's forward and up).</summary>
        public static NativeVector FromNative(this Vector3d v) => new NativeVector(v.X, v.Y, v.Z);

        /// <summary>An AutoCAD vector as a single-precision vim vector (directions).</summary>
        public static vim.Vector3 FromNativeToVector3(this Vector3d v) => new vim.Vector3(v.X, v.Y, v.Z);

        /// <summary>A vim position as an AutoCAD point.</summary>
        public static Point3d ToNative(this vim.Vector3d v) => new Point3d(v.x, v.y, v.z);

        /// <summary>A vim direction as an AutoCAD vector.</summary>
        public static Vector3d ToNative(this vim.Vector3 v) => new Vector3d(v.x, v.y, v.z);
    }

    /// <summary>An AutoCAD vector's values, taken as vim.Vector3d or vim.Vector3 as the receiving field needs.</summary>
    public readonly struct NativeVector
    {
        readonly double x, y, z;
        public NativeVector(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator vim.Vector3d(NativeVector v) => new vim.Vector3d(v.x, v.y, v.z);
        public static implicit operator vim.Vector3(NativeVector v) => new vim.Vector3(v.x, v.y, v.z);
        public static vim.Vector3d operator /(NativeVector v, double d) => new vim.Vector3d(v.x / d, v.y / d, v.z / d);
    }
}
