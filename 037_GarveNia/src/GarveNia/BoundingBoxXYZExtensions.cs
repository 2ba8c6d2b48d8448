// Written for the build: the section-box checks ElveBex makes before it sets a 3D view's section box.
using Autodesk.Revit.DB;

namespace GarveNia
{
    internal static class BoundingBoxXYZExtensions
    {
        /// <summary>True when Min lies below Max on every axis (Revit refuses a section box that doesn't).</summary>
        internal static bool IsValid(BoundingBoxXYZ box)
        {
            return box != null && box.Min != null && box.Max != null &&
                   box.Min.X < box.Max.X && box.Min.Y < box.Max.Y && box.Min.Z < box.Max.Z;
        }

        /// <summary>The same box with each axis ordered (min below max) and flat axes opened by a small margin.</summary>
        internal static BoundingBoxXYZ MakeValid(BoundingBoxXYZ box)
        {
            const double margin = 0.01;
            double Lo(double a, double b) => System.Math.Min(a, b);
            double Hi(double a, double b, double lo) => System.Math.Max(System.Math.Max(a, b), lo + margin);
            double x = Lo(box.Min.X, box.Max.X), y = Lo(box.Min.Y, box.Max.Y), z = Lo(box.Min.Z, box.Max.Z);
            return new BoundingBoxXYZ
            {
                Transform = box.Transform,
                Min = new XYZ(x, y, z),
                Max = new XYZ(Hi(box.Min.X, box.Max.X, x), Hi(box.Min.Y, box.Max.Y, y), Hi(box.Min.Z, box.Max.Z, z)),
            };
        }
    }
}
