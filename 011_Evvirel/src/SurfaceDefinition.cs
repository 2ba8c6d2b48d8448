/*
 * Groups mesh vertices into surfaces of a single color. A new ColorSurface either starts a
 * surface, adding a material and appending itself to the mesh's surface list, or continues the
 * last surface when that has the same color. After the geometry has been appended to the mesh,
 * Close records the count. LineMesh collects an entity's points together with line materials and
 * surfaces.
 */
using System.Linq;
using vimexp;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    /// <summary>
    /// Mesh surface of one color; consecutive parts with the same color share one surface.
    /// </summary>
    public class ColorSurface : SurfaceDef
    {
        /// <summary>
        /// Color compared with the previous surface to decide whether to continue it.
        /// </summary>
        public Vector3d m_color;

        /// <summary>
        /// Must be constructed before the surface's positions are appended, because startPointIndex
        /// takes the current position count divided by three.
        /// </summary>
        public ColorSurface(Vector3d color, Cmesh mesh)
        {
            if (mesh.data.surfaces == null || mesh.data.surfaces.Count == 0)
            {
                var mat = new MaterialDesc(color);
                mesh.AddMaterial(mat, MeshDesc.TopologyType.Polygon);
                this.startPointIndex = mesh.Positions.Count / 3;
                m_color = color;
                mesh.data.surfaces.Add(this);
                return;
            }
            
            // If the last surface is not a ColorSurface, this one starts a new surface.
            var previousSurface = mesh.data.surfaces.Last() as ColorSurface;

            if (previousSurface != null)
            {
                // Same color: the start and count are copied, and this object is not appended
                // here. When Close runs, it takes over the last slot in the list.
                if (previousSurface.m_color == color)
                {
                    m_color = color;
                    this.startPointIndex = previousSurface.startPointIndex;
                    this.face_count = previousSurface.face_count;
                    return;
                }
                else
                {
                    m_color = color;
                    var mat = new MaterialDesc(color);
                    mesh.AddMaterial(mat, MeshDesc.TopologyType.Polygon);
                    this.startPointIndex = mesh.Positions.Count / 3;
                    mesh.data.surfaces.Add(this);
                }
            }
            else
            {
                m_color = color;
                var mat = new MaterialDesc(color);
                mesh.AddMaterial(mat, MeshDesc.TopologyType.Polygon);
                this.startPointIndex = mesh.Positions.Count / 3;
                mesh.data.surfaces.Add(this);
            }
        }

        /// <summary>
        /// Call after the positions have been appended. If 30 positions existed at construction
        /// (start 10) and 48 exist now, face_count becomes 16 − 10 = 6.
        /// </summary>
        public void Close(Cmesh mesh)
        {
            this.face_count = (mesh.Positions.Count / 3) - this.startPointIndex;
            // Writing into the last slot also lets a continued surface replace the one it took
            // over.
            mesh.data.surfaces[mesh.data.surfaces.Count - 1] = this;
        }
    }

    /// <summary>
    /// Holds an entity's points together with the materials and surfaces for its lines.
    /// </summary>
    public class LineMesh
    {
        public Autodesk.AutoCAD.DatabaseServices.Entity m_entity;
        public System.Collections.Generic.List<Point3d> m_points = new System.Collections.Generic.List<Point3d>();
        public System.Collections.Generic.List<MaterialDesc> m_linesMaterials = new System.Collections.Generic.List<MaterialDesc>();
        public System.Collections.Generic.List<SurfaceDef> m_lineSurfaces = new System.Collections.Generic.List<SurfaceDef>();
    }
}
