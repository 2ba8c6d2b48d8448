/*
 * Triangulates a planar polygon with Poly2Tri, taking the first loop as the outer boundary and any
 * further loops as holes. Points are rotated into a frame where the plane has constant X,
 * triangulated in (Z, Y) and rotated back. The contour is replaced by three points per triangle,
 * and the returned indices simply count those points from 0 to n-1. Any exception, such as an
 * outer loop with fewer than two points, makes it return null.
 */
using Poly2Tri;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    public class Triangulation
    {
        public int[] Triangulate(List<List<Vector3d>> loops, ref List<Vector3d> contour)
        {
            try
            {
                // Picks the outer-loop point farthest from the line through the loop's first two
                // points (largest cross-product length), so the plane normal comes from a
                // non-degenerate pair of edges.
                var leftmost = loops[0];
                var longEdge = leftmost[1] - leftmost[0];
                var index = 0;
                var mlength = 0.0;
                for (var i = 2; i < leftmost.Count; i++)
                {
                    var current = longEdge.CrossProduct(leftmost[i] - leftmost[0]).Length;
                    if (mlength < current)
                    {
                        mlength = current;
                        index = i;
                    }
                }

                var cross = leftmost[index] - leftmost[0];
                var normalVec = longEdge.CrossProduct(cross);
                normalVec = normalVec.GetNormal();
                longEdge = longEdge.GetNormal();

                var ortXVec = normalVec.CrossProduct(longEdge);
                ortXVec = ortXVec.GetNormal();
                // Row-major matrix whose columns are the normal, the first-edge direction and
                // their cross product. Bias therefore maps local coordinates to world, and its
                // inverse maps world points to local ones with X measured along the normal.
                var matrix = new double[]
                {
                    normalVec.X, longEdge.X, ortXVec.X, 0.0,
                    normalVec.Y, longEdge.Y, ortXVec.Y, 0.0,
                    normalVec.Z, longEdge.Z, ortXVec.Z, 0.0,
                    0.0, 0.0, 0.0, 1.0
                };
                var bias = new Matrix3d(matrix);
                var matrixT = bias.Inverse();

                double dx = 0;
                var points = new List<PolygonPoint>();
                foreach (var flat in leftmost.Select(loop => matrixT * loop))
                {
                    // X is the same for every point of a planar loop, so the last value is kept to
                    // lift the 2D results back.
                    dx = flat.X;
                    points.Add(new PolygonPoint(flat.Z, flat.Y));
                }

                var polygon = new Polygon(points);
                for (var i = 1; i < loops.Count; i++)
                {
                    var p = new Polygon(loops[i]
                        .Select(loop => matrixT * loop)
                        .Select(v => new PolygonPoint(v.Z, v.Y)).ToList());
                    polygon.AddHole(p);
                }

                P2T.Triangulate(polygon);

                contour.Clear();
                var ids = new List<int>();
                foreach (var t in polygon.Triangles)
                {
                    foreach (var p in t.Points)
                    {
                        // Reverses the (Z, Y) packing: the triangle point's X becomes local Z and
                        // its Y stays Y, at the stored plane offset dx.
                        var pt = bias * new Vector3d(dx, p.Y, p.X);
                        contour.Add(pt);
                        // Vertices are not shared: two triangles give six points and indices 0 to
                        // 5.
                        ids.Add(ids.Count);
                    }
                }

                return ids.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }
}
