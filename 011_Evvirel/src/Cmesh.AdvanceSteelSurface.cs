// Rest of Cmesh: the Advance Steel solid that ASExport.ExportAcadEntity adds (ADD_ASsurface), missing from
// the copy; it follows AddBody.
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    public partial class Cmesh
    {
        /// <summary>
        /// Adds the triangles of an Advance Steel element's solid as one surface, under the current
        /// transform. Vertices are not shared, as in AddBody.
        /// </summary>
        public void ADD_ASsurface(global::Autodesk.AdvanceSteel.Modeler.ModelerBody modeler)
        {
            Matrix3d transform = TransformStack.CalculateActualTransform();
            var surface = InitSurface();
            foreach (var triangle in modeler.Triangles)
            {
                if (triangle == null || triangle.Length < 3)
                    continue;
                for (int i = 0; i < 3; i++)
                {
                    Point3d p = transform * new Point3d(triangle[i].x, triangle[i].y, triangle[i].z);
                    AddPoint(p.X, p.Y, p.Z);
                    Indexes.Add((uint)Indexes.Count);
                }
            }
            CloseSurface(surface);
        }
    }
}
