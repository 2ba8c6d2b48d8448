/*
 * Groups the triangles of a TIN surface by the colour of the elevation band their centre falls in,
 * then writes each group into a mesh as its own material and surface range. The constructor reads
 * the surface style and, only when its elevation display is visible, loads the band data and keeps
 * the surface. SortFace is then called once per triangle to fill the colour map, and
 * PushShortedPointsIntoMesh is called afterwards to write out every group.
 */
using System.Collections.Generic;
using amazon.lib;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using vimexp;

namespace Evvirel
{
    public class AnalyticsElevation
    {
        /// <summary>
        /// Set only when isUseSurfaceElevation is true, together with ElevationData and
        /// sorted_points, so SortFace and PushShortedPointsIntoMesh need that flag to be true.
        /// </summary>
        private TinSurface m_tsurface;
        private SurfaceAnalysisElevationData[] ElevationData;
        /// <summary>
        /// Key is the band colour as (R, G, B) and the value holds whole triangles, three points
        /// per face in input order, so bands that share a colour also share one list.
        /// </summary>
        private Dictionary<Vector3d, List<Point3d>> sorted_points;

        public bool isUseSurfaceElevation;

        public AnalyticsElevation(TinSurface tsurface)
        {
            SurfaceStyle surface_style = tsurface.StyleId.GetObject(OpenMode.ForRead) as SurfaceStyle;
            // The flag mirrors whether the style shows its elevation display, and the rest of the
            // class is usable only when it is true.
            isUseSurfaceElevation = surface_style.GetDisplayStyleModel(SurfaceDisplayStyleType.Elevations).Visible;

            if (isUseSurfaceElevation)
            {
                var elevationStyle = surface_style.ElevationStyle;
                ElevationData = tsurface.Analysis.GetElevationData();
                sorted_points = new Dictionary<Vector3d, List<Point3d>>();
                m_tsurface = tsurface;
            }
        }

        public void SortFace(Point3d p1, Point3d p2, Point3d p3)
        {
            // The sample point is the centroid: for example, (0,0,0), (3,0,0) and (0,3,0) give
            // (1,1,0). Only its X and Y are used, because the height is read from the surface.
            var p = new Point3d((p1.X + p2.X + p3.X) / 3, (p1.Y + p2.Y + p3.Y) / 3, (p1.Z + p2.Z + p3.Z) / 3);
            var height = m_tsurface.FindElevationAtXY(p.X, p.Y);

            foreach (var i in ElevationData)
            {
                // Bounds are inclusive and the loop stops at the first match, so a height on a
                // shared boundary goes to the earlier band, and a height outside every band drops
                // the face.
                if (height <= i.MaximumElevation && height >= i.MinimumElevation)
                {
                    Vector3d col = new Vector3d(i.Scheme.ColorValue.R, i.Scheme.ColorValue.G, i.Scheme.ColorValue.B);
                    List<Point3d> lp;

                    if (sorted_points.TryGetValue(col, out lp))
                    {
                        lp.Add(p1);
                        lp.Add(p2);
                        lp.Add(p3);
                    }
                    else
                    {
                        lp = new List<Point3d>();
                        lp.Add(p1);
                        lp.Add(p2);
                        lp.Add(p3);

                        sorted_points.Add(col, lp);
                    }

                    break;
                }
            }
        }

        public void PushShortedPointsIntoMesh(Cmesh mesh)
        {
            // Each colour becomes one material, followed by its vertices, in the order the
            // dictionary enumerates them.
            foreach (KeyValuePair<Vector3d, List<Point3d>> points_data in sorted_points)
            {
                MaterialDesc mdesc = new MaterialDesc(points_data.Key);
                mesh.AddMaterial(mdesc, MeshDesc.TopologyType.Triangles);

                SurfaceDef surf_def = new SurfaceDef();
                // Index of the first vertex this group adds, taken as the position count over
                // three.
                surf_def.first_face = mesh.Positions.Count / (3 * 1);

                foreach (Point3d t in points_data.Value)
                    mesh.AddPoint(t.X, t.Y, t.Z, true);

                int vertex_cnt = mesh.Positions.Count / (3 * 1);
                // This loop covers only the vertices just added, so each colour group adds one
                // index per new vertex.
                for (int k = (int)surf_def.first_face; k < vertex_cnt; k++)
                    mesh.Indexes.Add((uint)mesh.Indexes.Count); // just redirect

                // This is the number of vertices added for this group. For example, with 2 faces
                // giving 6 points, 30 positions before (first_face 10) and 48 after, face_count is
                // 6.
                surf_def.face_count = (mesh.Positions.Count / (3 * 1)) - surf_def.first_face;

                mesh.data.surfaces.Add(surf_def);
            }
        }
    }
}
