/*
 * Static helpers that connect a Tekla Structures model with the exporter's scene and geometry
 * types. One group reads model and environment information: the model path, property-set XML files
 * from two folders, the install location from the registry, and a site location. Another group
 * turns base points and reference models into transforms. Triangulate flattens a planar outer loop
 * with holes into 2D, triangulates it with Poly2Tri and maps the triangle vertices back to 3D. The
 * methods share no state; GetPositioning serves both positioning enumerators, and GetAxisVector
 * builds the base-point axes for GenerateReferenceModelMatrix.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Poly2Tri;
using amazon.lib;
using DorviLin;
using System;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using vim;
using ralveto;
using Polygon = Poly2Tri.Polygon;

namespace Evvirel
{
    internal static class Utils
    {
        /// <summary>
        /// Any exception from opening or querying the model yields an empty string instead of
        /// propagating.
        /// </summary>
        public static string GetModelPath()
        {
            try
            {
                return new Model().GetInfo().ModelPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static double Max(double d1, double d2)
        {
            return d1 > d2 ? d1 : d2;
        }

        /// <summary>
        /// The min check comes first, so if min &gt; max any value below min returns min. For
        /// example, Clamp(5, 0, 3) returns 3 and Clamp(-1, 0, 3) returns 0.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }


        /// <summary>
        /// The first loop is the outer contour and any further loops are holes; all are assumed to
        /// lie in one plane. On success, contour is replaced by three points per kept triangle, and
        /// the returned indices simply number those points.
        /// </summary>
        public static int[] Triangulate(List<List<Vector>> loops, ref List<Vector> contour)
        {
            try
            {
                var contourFlat = loops.First();
                var ab = new Vector(contourFlat[1] - contourFlat[0]);
                var maxDistPointIndex = 0;
                var maxDistance = 0.0;
                // Looks for the point farthest from the line through points 0 and 1, since the
                // cross product length is proportional to that distance. This gives a second edge
                // that is not collinear with ab, so a plane normal can be built.
                for (var i = 2; i < contourFlat.Count; i++)
                {
                    var distance = ab.Cross(new Vector(contourFlat[i] - contourFlat[0])).GetLength();
                    if (!(maxDistance < distance))
                        continue;
                    maxDistance = distance;
                    maxDistPointIndex = i;
                }

                var ac = new Vector(contourFlat[maxDistPointIndex] - contourFlat[0]);
                // The local frame is z (plane normal), ab (first edge direction) and x = z × ab,
                // which lies in the plane perpendicular to ab.
                var z = ab.Cross(ac);
                z.Normalize();
                ab.Normalize();
                var x = z.Cross(ab);
                x.Normalize();
                // Multiplying by the transposed axis matrix expresses a point in the (z, ab, x)
                // frame. Its first coordinate is then the height along the normal, and Y and Z are
                // the in-plane coordinates.
                var matrixT = new Matrix
                              {
                                  [0, 0] = z.X, [0, 1] = z.Y, [0, 2] = z.Z,
                                  [1, 0] = ab.X, [1, 1] = ab.Y, [1, 2] = ab.Z,
                                  [2, 0] = x.X, [2, 1] = x.Y, [2, 2] = x.Z
                              }.GetTranspose();
                var matrix = new Matrix
                             {
                                 [0, 0] = z.X, [0, 1] = z.Y, [0, 2] = z.Z,
                                 [1, 0] = ab.X, [1, 1] = ab.Y, [1, 2] = ab.Z,
                                 [2, 0] = x.X, [2, 1] = x.Y, [2, 2] = x.Z
                             };

                // For a planar contour every point has the same height along the normal, so
                // keeping the last one is enough to lift 2D results back into the plane.
                var commonX = 0.0;
                var polygon = new List<PolygonPoint>();
                var bbox2 = BoundingBox2.Create();
                // Poly2Tri receives (Z, Y) as its 2D (X, Y). The bounding box records the outer
                // contour's extent in those same coordinates.
                foreach (var loop in contourFlat.Select(loop => new Vector(matrixT * loop)))
                {
                    commonX = loop.X;
                    polygon.Add(new PolygonPoint(loop.Z, loop.Y));
                    bbox2.AddPoint(loop.Z, loop.Y);
                }

                var p = new Polygon(polygon);

                // Holes go through the same projection as the outer contour so that they share its
                // 2D space.
                for (var i = 1; i < loops.Count; i++)
                {
                    var hole = new Polygon(loops[i]
                                           .Select(v => new Vector(matrixT * v))
                                           .Select(flat => new PolygonPoint(flat.Z, flat.Y))
                                           .ToList());
                    p.AddHole(hole);
                }

                P2T.Triangulate(p);

                contour.Clear();
                // Keeps only triangles whose three vertices fall inside the outer contour's 2D
                // bounding box, then flattens them into a point list.
                var contourPoints = p.Triangles
                                     .Where(t => bbox2.IsPointInside(t.Points[0].X, t.Points[0].Y) &&
                                                 bbox2.IsPointInside(t.Points[1].X, t.Points[1].Y) &&
                                                 bbox2.IsPointInside(t.Points[2].X, t.Points[2].Y))
                                     .SelectMany(v => v.Points)
                                     .ToList();
                foreach (var point in contourPoints)
                {
                    // Reverses the earlier swap: the 2D (X, Y) becomes local (commonX, Y, X), and
                    // multiplying by the untransposed matrix maps it back to model space.
                    var outPoint = new Vector(matrix * new Vector(commonX, point.Y, point.X));
                    contour.Add(outPoint);
                }

                // Output is unindexed. For example, 4 kept triangles give 12 points and indices 0
                // to 11.
                return Enumerable.Range(0, contourPoints.Count).ToArray();
            }
            catch
            {
                // Any failure yields null. If it happens before Clear runs, the caller's contour
                // is left unchanged.
                return null;
            }
        }

        internal static Transform_d GetTransform(Vector3d offset)
        {
            return Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
        }

        /// <summary>
        /// Gathers .xml files from the model's AdditionalPSets folder and then from an
        /// AdditionalPSets folder beside the XS_PROFDB folder. Duplicates are kept.
        /// </summary>
        public static List<string> GetExternalPropSetsFiles()
        {
            var files = new List<string>();
            string profilingDb = null;
            try
            {
                GetXMLFIlesFromFolder(Path.Combine(new Model().GetInfo().ModelPath, "AdditionalPSets"), files);
                TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref profilingDb);
                if (!string.IsNullOrEmpty(profilingDb))
                {
                    // GetFullPath resolves the "..", so a profile folder X\prof becomes
                    // X\AdditionalPSets.
                    profilingDb = Path.GetFullPath(Path.Combine(profilingDb, @"..\AdditionalPSets"));
                    GetXMLFIlesFromFolder(profilingDb, files);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and whatever files were found before it are still
                // returned.
                Log.Write("Exception occurred in method GetExternalPropSetsFiles: {0}", e.Message);
            }

            return files;
        }

        /// <summary>
        /// Only the top level of the folder is scanned. The extension is lowercased, so ".XML" also
        /// matches. A missing folder adds nothing.
        /// </summary>
        private static void GetXMLFIlesFromFolder(string folder, List<string> files)
        {
            if (Directory.Exists(folder))
            {
                var dirInfo = new DirectoryInfo(folder);
                foreach (var fi in dirInfo.EnumerateFiles())
                {
                    if (fi.Extension.ToLower() == ".xml")
                    {
                        files.Add(fi.FullName);
                    }
                }
            }
        }
        
        /// <summary>
        /// A lazy sequence: the project base point's positioning comes first when one exists, and
        /// an identity "Origin" positioning always comes last.
        /// </summary>
        public static IEnumerable<Positioning> GetAvailablePositionings()
        {
            var projectBasePoint = ProjectInfo.GetProjectBasePoint();
            if (projectBasePoint != null)
            {
                var positioning = GetPositioning(projectBasePoint);
                yield return positioning;
            }

            yield return new Positioning
            {
                Name = "Origin",
                Transform = Transform_d.CreateIdentity()
            };
        }

        /// <summary>
        /// Builds one positioning per base point, evaluated lazily.
        /// </summary>
        public static IEnumerable<Positioning> GetCustomPositionings()
        {
            return ProjectInfo.GetBasePoints().Select(GetPositioning);
        }

        /// <summary>
        /// Starts from an identity 4x4 matrix. Any exception returns the matrix as it was filled up
        /// to that point.
        /// </summary>
        public static SceneReferenceLocation GenerateReferenceModelMatrix(ReferenceModel model)
        {
            var matrix = new SceneReferenceLocation
            {
                m00 = 1, m01 = 0, m02 = 0, m03 = 0,
                m10 = 0, m11 = 1, m12 = 0, m13 = 0,
                m20 = 0, m21 = 0, m22 = 1, m23 = 0,
                m30 = 0, m31 = 0, m32 = 0, m33 = 1
            };

            try
            {
                var pBp = ProjectInfo.GetProjectBasePoint();
                double scale = new TeklaUnitInfo().Scale;

                //Project base point
                Matrix pMatrix = null;
                // The base-point matrix has unit axes as rows, found by converting unit points
                // from base-point coordinates. Its translation row uses the origin divided by the
                // unit scale, with X and Z negated.
                if (pBp != null)
                {
                    var position = pBp.ConvertFromBasePoint(new Point(0, 0, 0));
                    var origin = new Vector(position);

                    var xAxis = GetAxisVector(pBp, new Point(1, 0, 0), origin);
                    var yAxis = GetAxisVector(pBp, new Point(0, 1, 0), origin);
                    var zAxis = GetAxisVector(pBp, new Point(0, 0, 1), origin);

                    pMatrix = new Matrix
                    {
                        [0, 0] = xAxis.X,
                        [0, 1] = xAxis.Y,
                        [0, 2] = xAxis.Z,

                        [1, 0] = yAxis.X,
                        [1, 1] = yAxis.Y,
                        [1, 2] = yAxis.Z,

                        [2, 0] = zAxis.X,
                        [2, 1] = zAxis.Y,
                        [2, 2] = zAxis.Z,

                        [3, 0] = -position.X / scale,
                        [3, 1] = position.Y / scale,
                        [3, 2] = -position.Z / scale,
                    };
                }

                // Without a reference model the identity is returned, even when a base-point
                // matrix was built.
                if (model == null) return matrix;
                // The model's scale goes into m33, and its position, divided by the unit scale,
                // fills the translation row.
                matrix.m33 = model.Scale;
                matrix.m30 = model.Position.X / scale;
                matrix.m31 = model.Position.Y / scale;
                matrix.m32 = model.Position.Z / scale;
                // Rotation is in degrees about the Y axis; 90 gives basisX (0, 0, -1) and basisZ
                // (1, 0, 0). A rotation of zero or less leaves the upper 3x3 as identity.
                if (model.Rotation > 0)
                {
                    var angle = model.Rotation * Math.PI / 180;

                    var basisX = new Vector3d
                                 {
                                     x = Math.Cos(angle),
                                     y = 0,
                                     z = -Math.Sin(angle)
                                 };
                    var basisY = new Vector3d
                                 {
                                     x = 0,
                                     y = 1,
                                     z = 0
                                 };
                    var basisZ = new Vector3d
                                 {
                                     x = Math.Sin(angle),
                                     y = 0,
                                     z = Math.Cos(angle)
                                 };

                    matrix.m00 = basisX.x;
                    matrix.m01 = basisX.y;
                    matrix.m02 = basisX.z;
                    matrix.m10 = basisY.x;
                    matrix.m11 = basisY.y;
                    matrix.m12 = basisY.z;
                    matrix.m20 = basisZ.x;
                    matrix.m21 = basisZ.y;
                    matrix.m22 = basisZ.z;
                }

                // If there is a base point, the reference matrix is combined with it. m33 is not
                // part of refMatrix and keeps the model scale.
                if (pMatrix == null) return matrix;
                var refMatrix = new Matrix
                                {
                                    [0, 0] = matrix.m00,
                                    [0, 1] = matrix.m01,
                                    [0, 2] = matrix.m02,

                                    [1, 0] = matrix.m10,
                                    [1, 1] = matrix.m11,
                                    [1, 2] = matrix.m12,

                                    [2, 0] = matrix.m20,
                                    [2, 1] = matrix.m21,
                                    [2, 2] = matrix.m22,

                                    [3, 0] = matrix.m30,
                                    [3, 1] = matrix.m31,
                                    [3, 2] = matrix.m32,
                                };

                // The base-point matrix is on the left of the product, and the result's rotation
                // and translation replace the reference values.
                pMatrix *= refMatrix;

                matrix.m00 = pMatrix[0, 0];
                matrix.m01 = pMatrix[0, 1];
                matrix.m02 = pMatrix[0, 2];

                matrix.m10 = pMatrix[1, 0];
                matrix.m11 = pMatrix[1, 1];
                matrix.m12 = pMatrix[1, 2];

                matrix.m20 = pMatrix[2, 0];
                matrix.m21 = pMatrix[2, 1];
                matrix.m22 = pMatrix[2, 2];

                matrix.m30 = pMatrix[3, 0];
                matrix.m31 = pMatrix[3, 1];
                matrix.m32 = pMatrix[3, 2];

                return matrix;
            }
            catch
            {
                return matrix;
            }
        }

        /// <summary>
        /// Latitude, longitude and place name are fixed values. Only the angle comes from the
        /// model, as the negated north direction.
        /// </summary>
        public static SiteLocation GetSiteLocation(Model model)
        {
            var angle = model.GetInfo().NorthDirection;
            return new SiteLocation
                   {
                       Latitude = 45,
                       Longitude = 0,
                       PlaceName = string.Empty,
                       Angle = -angle
                   };
        }

        /// <summary>
        /// Reads the 64-bit registry view of the current user first and falls back to the local
        /// machine key when the user key or its Location value is missing.
        /// </summary>
        public static string GetEvvirelLocation()
        {
            try
            {
                var hkCurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                var hkLocal = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                var evvirelKey = hkCurrent.OpenSubKey(@"Software\Evvirel SA\Beldelin");
                if (evvirelKey?.GetValue("Location") == null)
                    evvirelKey = hkLocal.OpenSubKey(@"Software\Evvirel SA\Beldelin");

                if (evvirelKey == null)
                    return string.Empty;

                // Returns null, not an empty string, when the machine key exists but Location is
                // absent or is not a string.
                return evvirelKey.GetValue("Location") as string;
            }
            catch (Exception e)
            {
                // Failures are logged with the full exception text and give an empty string.
                SLog.Write("On GetEvvirelLocation: {0}", e.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Converts a point from base-point coordinates to model space, takes it relative to the
        /// converted origin and normalises it. A zero-length result yields NaN components rather
        /// than an exception.
        /// </summary>
        public static Vector GetAxisVector(BasePoint basePoint, Point point, Vector originVector)
        {
            var tmp = new Vector(basePoint.ConvertFromBasePoint(point) - originVector);
            return new Vector(tmp.X / tmp.GetLength(), tmp.Y / tmp.GetLength(), tmp.Z / tmp.GetLength());
        }

        public static Positioning GetPositioning(BasePoint basePoint)
        {
            const double divider = 25.4 * 12; // millimeters to feet

            // Survey offsets (east-west, north-south, elevation) as a translation in feet; for
            // example, 3048 mm becomes 10.
            var matrix1 = new Matrix4(false)
                          {
                              _14 = basePoint.EastWest / divider,
                              _24 = basePoint.NorthSouth / divider,
                              _34 = basePoint.Elevation / divider
                          };

            var matrix2 = new Matrix4(false)
                          {
                              _14 = basePoint.LocationInModelX / divider,
                              _24 = basePoint.LocationInModelY / divider,
                              _34 = basePoint.LocationInModelZ / divider
                          };

            // The angle is passed straight to Math.Cos and Math.Sin, so it is used as radians;
            // matrix3 is a rotation about Z.
            var angle = basePoint.AngleToNorth;
            var matrix3 = new Matrix4(false);
            matrix3.SetBasisX(Math.Cos(angle), Math.Sin(angle), 0);
            matrix3.SetBasisY(-Math.Sin(angle), Math.Cos(angle), 0);
            matrix3.SetBasisZ(0, 0, 1);
            // The in-model location is rotated before its translation is subtracted from the
            // survey offset.
            matrix2 = matrix3 * matrix2;
            matrix1._14 -= matrix2._14;
            matrix1._24 -= matrix2._24;
            matrix1._34 -= matrix2._34;
            // The final transform combines the adjusted translation with the north rotation.
            var positioning = new Positioning
                              {
                                  Name = basePoint.Name,
                                  Transform = new Transform_d(matrix1 * matrix3, true, false)
                              };
            return positioning;
        }
    }
}
