/*
 * Builds export meshes from Revit geometry: triangle surfaces from PolymeshTopology (a whole
 * polymesh or a facet range), analytic cylinder records from CylindricalFace, decal quads, and
 * room meshes from triangulated solid faces. Each adding method appends a SurfaceDef to
 * data.surfaces and extends the shared point, index and UV0 buffers, so a surface's first_face is
 * the triangle count at the time of the call. A cylindrical face that fails the edge, gap or
 * radius checks is counted in the scene's cylinder stats and leaves the mesh unchanged. Close
 * finalizes the mesh: it rejects empty meshes, merges adjacent cylinder spans, runs the wall
 * z-fighting pass and the far-distance check, computes the guid and registers the mesh with the
 * current scene.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Revit.DB;
using ralveto;
using static ralveto.Utils;
using vim;
using vim.Vimexp2;
using vimexp;

namespace GarveNia
{
    public class MeshComponent : vMesh
    {
        /// <summary>
        /// Format string for CreateRoom's generic exception log; {0} receives the exception
        /// message.
        /// </summary>
        internal const string FailedCreatingRoomMeshStr = "creating Room.MeshComponent: '{0}'";

        /// <summary>
        /// Read from GlobalConfig on every access, so a settings change applies without rebuilding
        /// this class.
        /// </summary>
        internal static int MaxFacesPerMesh => GlobalConfig.SettingsInstance.MaxMeshFaces;

        /// <summary>
        /// Records a cylindrical face as an analytic CylindricSurface instead of triangles. It
        /// returns false and bumps one CylindricalStats counter when an edge is neither an
        /// axis-parallel line nor an arc whose normal follows the axis, when the face has more than
        /// one edge loop, or when the radius exceeds RevitMaxCylinderRadius. grad is set before any
        /// check, so it holds a value even when the method returns false.
        /// </summary>
        public bool AddSurface(CylindricalFace node, out int grad)
        {
            BoundingBoxUV bounds = node.GetBoundingBox();
            double turns = 6.283186307179586 / (bounds.Max.U - bounds.Min.U);
            // Angular span in degrees, rounded to the nearest integer: a span of π/2 radians gives
            // 90.5, which truncates to 90.
            grad = (int)(180.0 * (bounds.Max.U - bounds.Min.U) / Math.PI + 0.5);
            // turns rounded to the nearest integer; it is stored as the cylinder's divider.
            int divider = (int)(turns + 0.5);
            var stats = DocumentStack.GetCurrentScene().RevitStats.CylindricalStats;
            XYZ axis = node.Axis;
            EdgeArrayArray edgeLoops = node.EdgeLoops;
            foreach (EdgeArray loop in edgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    Curve curve = edge.AsCurve();
                    if (curve is Line line)
                    {
                        // A straight edge must run along the axis: its absolute dot product with
                        // the axis must be at least 0.95, in either direction.
                        if (Math.Abs(line.Direction.DotProduct(axis)) < 0.95)
                        {
                            stats.SkippedHasCurvedBound++;
                            return false;
                        }
                        continue;
                    }
                    if (curve is Arc arc)
                    {
                        // An arc is accepted only when its normal is within the same 0.95
                        // tolerance of the axis, so the arc runs around the cylinder.
                        if (Math.Abs(arc.Normal.DotProduct(axis)) < 0.95)
                        {
                            stats.SkippedHasCurvedBound++;
                            return false;
                        }
                    }
                    else
                    {
                        // Any other curve type, such as an ellipse or spline, rejects the face.
                        stats.SkippedHasCurvedBound++;
                        return false;
                    }
                }
            }
            // This is checked only after every edge passes; a face with holes has several loops
            // and is counted as gapped.
            if (edgeLoops.Size > 1)
            {
                stats.SkippedHasGaps++;
                return false;
            }
            var surf = new SurfaceDef
            {
                type = SurfaceDef.SurfaceType.kCylindric
            };
            // mat_index is the current surface count, which is the index surf gets when it is
            // added below; nothing is added to data until the radius check passes.
            var cyl = new CylindricSurface
            {
                min_angle = bounds.Min.U,
                max_angle = bounds.Max.U,
                min_x = bounds.Min.V,
                max_x = bounds.Max.V,
                two_sided = node.IsTwoSided,
                mat_index = data.surfaces.Count,
                divider = divider,
                orientation_matches_surface_orientation = node.OrientationMatchesSurfaceOrientation
            };
            CommonUtils.ToSVector3d(axis, ref cyl.axis, false, true);
            CommonUtils.ToSVector3d(node.Origin, ref cyl.origin, false, true);
            var cylSurface = node.GetSurface() as CylindricalSurface;
            cyl.radius = cylSurface.Radius;
            CommonUtils.ToSVector3d(cylSurface.XDir, ref cyl.x_dir, false, true);
            CommonUtils.ToSVector3d(cylSurface.YDir, ref cyl.y_dir, false, true);
            // The radius comes from the surface read above, so this check follows the filling of
            // cyl; returning here still leaves data.surfaces and cylindricSurfaces untouched.
            if (cyl.radius > GlobalConfig.SettingsInstance.RevitMaxCylinderRadius)
            {
                DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedLargeRadius++;
                return false;
            }
            data.surfaces.Add(surf);
            if (data.cylindricSurfaces == null)
                data.cylindricSurfaces = new List<CylindricSurface>();
            data.cylindricSurfaces.Add(cyl);
            // No points are added for a cylinder, so the mesh bounds are grown by an approximate
            // box for it instead.
            bbox.Union(cyl.GetApproximateBBox());
            DocumentStack.GetCurrentScene().RevitStats.CylindricalSurfaces++;
            return true;
        }

        /// <summary>
        /// Fills one facet range described by msi from the source's polymesh and, only when that
        /// succeeds, records the source's current material in msi.meshData.skinMaterials.
        /// </summary>
        protected override bool FillSplittedMesh(object meshSource, MeshSplitInfo msi, bool renderAppearance, bool async)
        {
            var src = meshSource as ExportMeshSource;
            if (!CreateSplitMesh(src.Node, msi.start_poly, msi.num_polys, renderAppearance, async))
                return false;
            msi.meshData.skinMaterials.Add(src.CurrentMaterialId);
            return true;
        }

        /// <summary>
        /// Returns false with a one-time log when there is nothing to export: no points or no
        /// indexes, while the topology is neither splines nor lines and there are no cylinder
        /// records. A mesh made only of cylinder records therefore still closes.
        /// </summary>
        public override bool Close(double maxFarSceneDistSq, bool _createTinned)
        {
            if ((NumPoints == 0 || Indexes.Count == 0) &&
                !(
                    data.topology == MeshDesc.TopologyType.kSplines ||
                    data.topology == MeshDesc.TopologyType.kLine
                ) && (
                    data.cylindricSurfaces == null
                    ||
                    data.cylindricSurfaces.Count == 0
                ))
            {
                Log.WriteOnce("Mesh.Close: No geom data");
                return false;
            }
            TryCombineCyl();
            CheckForZFighting();
            CheckFarMesh(maxFarSceneDistSq);
            CalculateGuid(0);
            DocumentStack.GetCurrentScene().Add(this);
            CloseMesh(_createTinned);
            return true;
        }

        /// <summary>
        /// Appends a whole polymesh as one surface. Its points are appended after the existing ones
        /// and each facet's vertex numbers are shifted by firstPoint: if the mesh already holds 100
        /// points, facet (0, 1, 2) becomes indices 100, 101, 102. first_face is taken before any
        /// index is added, so it equals the number of triangles already present.
        /// </summary>
        public bool AddSurface(PolymeshTopology node, bool renderAppearance)
        {
            var surf = new SurfaceDef
            {
                first_face = Indexes.Count / 3,
                face_count = node.NumberOfFacets
            };
            data.surfaces.Add(surf);
            IList<UV> uvs = null;
            // UVs are read only when appearance is rendered and the polymesh has them; otherwise
            // UV0 gets nothing for this surface.
            if (renderAppearance && node.NumberOfUVs > 0)
                uvs = node.GetUVs();
            IList<XYZ> points = node.GetPoints();
            int firstPoint = NumPoints;
            Vector3d p = new Vector3d();
            foreach (var item in points)
            {
                CommonUtils.ToSVector3d(item, ref p, false, false);
                AddPoint(p, true);
            }

            // Milliseconds before the progress helper treats the build as long and logs it; the
            // log prints the value as 15 s.
            const int progressTime = 15000;
            var facetIndex = 0;
            var fragsCount = node.GetFacets().Count;
            var progress = new ProgressLongOps();
            // The message callback reports facetIndex as a percentage of fragsCount: 50 facets
            // done out of 200 gives 25%.
            progress.Init(null,
                (_, msg) => Export.SetProgress(msg ?? string.Format("processing mesh surf #{0} : {1}%", data.surfaces.Count, (int)(100.0 * facetIndex / fragsCount))),
                () =>
                {
                    var t = "Unknown";
                    if (DocumentStack.GetCurrentScene().CurrentElementId != null)
                    {
                        var e = DocumentStack.GetCurrentDocument().GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
                        if (e != null) t = e.Name + "[" + e.Id.IntegerValue + "]";
                    }

                    Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}", progressTime / 1000, t, facetIndex, fragsCount);
                    return Export.GetProgressMsg();
                },
                progressTime);

            foreach (PolymeshFacet facet in node.GetFacets())
            {
                // When Pulse returns false the build stops with false, leaving in place the points
                // and any indices already appended for this surface.
                if (!progress.Pulse())
                    return false;
                Indexes.Add((uint)(facet.V1 + firstPoint));
                Indexes.Add((uint)(facet.V2 + firstPoint));
                Indexes.Add((uint)(facet.V3 + firstPoint));
                // UV0 holds one U,V pair per triangle corner rather than per point, six values per
                // facet, in the same order as the three indices.
                if (uvs != null)
                {
                    UV0.Add(uvs[facet.V1].U);
                    UV0.Add(uvs[facet.V1].V);
                    UV0.Add(uvs[facet.V2].U);
                    UV0.Add(uvs[facet.V2].V);
                    UV0.Add(uvs[facet.V3].U);
                    UV0.Add(uvs[facet.V3].V);
                }
                facetIndex++;
            }

            // A decal quad is added only when the scene's current decal has exactly four corner
            // entries and a texture, and this polymesh is itself a four-point quad.
            if (DocumentStack.GetCurrentScene().CurrentDecal.Count == 4 &&
                !DocumentStack.GetCurrentScene().CurrentDecalTextureId.IsEmpty() &&
                points.Count == 4)
                AddDecal(points, node);

            progress.Done();
            return true;
        }

        /// <summary>
        /// Merges cylinder records that continue one another around the same cylinder into one
        /// record spanning both angles. Records are hashed, sorted so that matching ones sit next
        /// to each other in min_angle order, then scanned in runs.
        /// </summary>
        private void TryCombineCyl()
        {
            if (data.cylindricSurfaces == null || data.cylindricSurfaces.Count < 2)
                return;
            bool IsCylSame(CylindricSurface a, CylindricSurface b)
            {
                // Axis, origin and the x and y directions must match within a squared distance of
                // 1e-6; radius, min_x and max_x within 0.001. The angle test requires b to start
                // within 0.001 of where a ends.
                const double eps = 1e-6;
                if ((a.axis - b.axis).LenghtSquared > eps)
                    return false;
                if ((a.origin - b.origin).LenghtSquared > eps)
                    return false;
                if (Math.Abs(a.radius - b.radius) > 0.001)
                    return false;
                if (Math.Abs(a.min_x - b.min_x) > 0.001)
                    return false;
                if (Math.Abs(a.max_x - b.max_x) > 0.001)
                    return false;
                if (Math.Abs(a.max_angle - b.min_angle) > 0.001)
                    return false;
                if ((a.x_dir - b.x_dir).LenghtSquared > eps)
                    return false;
                if ((a.y_dir - b.y_dir).LenghtSquared > eps)
                    return false;
                return true;
            }

            // Assigning cyl.hash through the foreach variable compiles only because
            // CylindricSurface is a reference type, so later writes to cur.max_angle change the
            // list entry itself.
            foreach (var cyl in data.cylindricSurfaces)
            {
                var hash = cylHashWithoutAngles(cyl, Hash.Reset());
                cyl.hash = hash.Get();
            }

            // Records with equal hashes are ordered by min_angle; min_angles closer than 0.001
            // compare as equal.
            data.cylindricSurfaces.Sort((a, b) =>
            {
                if (a.hash > b.hash)
                    return 1;
                else if (a.hash < b.hash)
                    return -1;
                else
                {
                    if (Math.Abs(a.min_angle - b.min_angle) > 0.001)
                        return a.min_angle > b.min_angle ? 1 : -1;
                    return 0;
                }
            });

            var cur = data.cylindricSurfaces[0];
            var max_angle = cur.max_angle;

            var first = 0;
            var count = 1;
            // cur is the first record of the current run, first is its index and count is the run
            // length; max_angle tracks the end angle of the run's latest member.
            for (var i = 1; i < data.cylindricSurfaces.Count; ++i)
            {
                var cyl = data.cylindricSurfaces[i];
                if (IsCylSame(cur, cyl))
                {
                    max_angle = cyl.max_angle;
                    ++count;
                    continue;
                }

                // Collapses the finished run into its first record. After RemoveRange, cyl has
                // moved to index first + 1, so i is reset there and becomes the new first.
                // Example: for [A0, A1, B] with A1 continuing A0, A1's max_angle is stored in A0,
                // index 1 is removed and B is left at index 1.
                if (count > 1)
                {
                    cur.max_angle = max_angle;
                    data.cylindricSurfaces.RemoveRange(first + 1, count - 1);
                    i = first + 1;
                }
                cur = cyl;
                first = i;
                count = 1;
            }

            // A run still open at the end of the list is collapsed the same way.
            if (count > 1)
            {
                cur = data.cylindricSurfaces[first];
                cur.max_angle = max_angle;
                data.cylindricSurfaces.RemoveRange(first + 1, count - 1);
            }
        }

        /// <summary>
        /// Runs Fix_Z_Fighting only when the scene's current element has a category that parses as
        /// a wall; no current element, a missing element or a missing category skips it.
        /// </summary>
        private void CheckForZFighting()
        {
            if (DocumentStack.GetCurrentScene().CurrentElementId == null)
                return;
            var element = DocumentStack.GetCurrentDocument().GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
            ObjectDesc.ObjectType category = ObjectDesc.ObjectType.kOther;
            if (element != null && element.Category != null)
            {
                category = CommonUtils.ParseType(element.Category);
            }

            if (category != ObjectDesc.ObjectType.kWall)
                return;
            Fix_Z_Fighting();
        }

        /// <summary>
        /// Builds a textured quad from the current decal's corner values, placed just off the plane
        /// of the four given points. It overwrites the entries of points, which AddSurface has
        /// already copied into the mesh before calling it.
        /// </summary>
        private void AddDecal(IList<XYZ> points, PolymeshTopology node)
        {
            // Serves both as the 0.01 distance the decal is pushed along the face normal and as
            // the tolerance for deciding which axis the normal follows.
            double offset = 0.01;
            XYZ edge1 = points[1] - points[0];
            XYZ edge2 = points[2] - points[0];
            // Unit normal of the quad, from the two edges leaving points[0].
            XYZ direction = edge1.CrossProduct(edge2).Normalize();
            Vector2 minCorner = new Vector2();
            Vector2 maxCorner = new Vector2();
            double decalWidth = DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].x - DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
            double decalHeight = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].y - DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].y;
            double facing = 1.0;
            // A face whose normal leans on both X and Y gets an empty surface entry and no decal
            // geometry.
            if (Math.Abs(direction.X) > offset && Math.Abs(direction.Y) > offset)
            {
                data.surfaces.Add(new SurfaceDef()
                {
                    first_face = 0,
                    face_count = 0
                });
                return;
            }
            // Normal along X: the face lies in a Y-Z plane, so the decal corners are laid out in Y
            // and Z, and X is the shifted plane.
            if (Math.Abs(direction.X) > offset)
            {
                minCorner.x = (float)CommonUtils.GetMinY(points);
                minCorner.y = (float)CommonUtils.GetMaxZ(points);
                maxCorner.x = (float)CommonUtils.GetMaxY(points);
                maxCorner.y = (float)CommonUtils.GetMinZ(points);
                double x = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x < 0.0f ? minCorner.x : maxCorner.x;
                double y = DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y < 0.0f ? maxCorner.y + DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y : DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y;
                // The sign follows direction.X so that planeX = points[1].X - offset moves the
                // decal 0.01 toward the side the normal points to.
                offset = direction.X < 0.0 ? offset : offset * -1.0;
                double planeX = points[1].X - offset;
                points[1] = new XYZ(planeX, x - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x, y + decalHeight - direction.Z);
                points[0] = new XYZ(planeX, x - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x + decalWidth, y + decalHeight - direction.Z);
                points[3] = new XYZ(planeX, x - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x, y - direction.Z);
                points[2] = new XYZ(planeX, x - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x + decalWidth, y - direction.Z);
            }
            else if (Math.Abs(direction.Y) > offset)
            {
                // Normal along Y: corners are laid out in X and Z; facing keeps direction.Y, so
                // planeY moves by 0.01 scaled by it, toward the normal.
                facing = direction.Y;
                minCorner.x = (float)CommonUtils.GetMinX(points);
                minCorner.y = (float)CommonUtils.GetMaxZ(points);
                maxCorner.x = (float)CommonUtils.GetMaxX(points);
                maxCorner.y = (float)CommonUtils.GetMinZ(points);
                double left = points[0].X + DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
                // left normally offsets points[0].X by the decal's top-left x. It switches to that
                // x alone when the face is centred on X = 0 with a symmetric decal, or when the
                // face's right edge is within 0.01 of the decal's top-right x.
                if (maxCorner.x == -minCorner.x &&
                    DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x == -DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x)
                    left = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
                if (Math.Abs(maxCorner.x - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x) < offset)
                    left = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
                // A negative bottom-left y is added to the value from GetMinZ held in maxCorner.y;
                // otherwise it is used as an absolute Z.
                double y = DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y < 0.0f ? maxCorner.y + DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y : DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y;
                double planeY = points[0].Y + offset * facing;
                points[2] = new XYZ(left, planeY, y);
                points[3] = new XYZ(left + decalWidth, planeY, y);
                points[0] = new XYZ(left, planeY, y + decalHeight);
                points[1] = new XYZ(left + decalWidth, planeY, y + decalHeight);
            }
            else
            {
                // Otherwise the normal follows Z: the corner x,y values are used directly, and
                // each Z is moved 0.01 along the normal's Z.
                points[0] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x, DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].y, points[0].Z + offset * direction.Z);
                points[1] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x, DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].y, points[1].Z + offset * direction.Z);
                points[2] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].x, DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y, points[2].Z + offset * direction.Z);
                points[3] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].x, DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].y, points[3].Z + offset * direction.Z);
                facing = -direction.Z;
            }
            // first_face is the next free triangle slot, taken before the decal triangles are
            // appended.
            var surf = new SurfaceDef
            {
                first_face = Indexes.Count / 3,
                face_count = node.NumberOfFacets + 2
            };
            data.surfaces.Add(surf);
            int count = NumPoints;
            Vector3d p = new Vector3d();
            for (var i = 0; i < points.Count; i++)
            {
                var item = points[i];
                CommonUtils.ToSVector3d(item, ref p, false, false);
                AddPoint(p, true);
            }

            // These six indices cover the quad with two triangles; the group after the UVs repeats
            // them with reversed winding, so the decal shows from both sides. count is the index
            // of the first decal point.
            Indexes.Add((uint)count);
            Indexes.Add((uint)(2 + count));
            Indexes.Add((uint)(1 + count));
            Indexes.Add((uint)(1 + count));
            Indexes.Add((uint)(2 + count));
            Indexes.Add((uint)(3 + count));

            // Twelve values: one U,V pair for each of the six indices above, matching UV0's
            // per-corner layout.
            UV0.Add(0.0);
            UV0.Add(1.0);
            UV0.Add(0.0);
            UV0.Add(0.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(0.0);
            UV0.Add(0.0);
            UV0.Add(1.0);
            UV0.Add(0.0);

            Indexes.Add((uint)(2 + count));
            Indexes.Add((uint)(0 + count));
            Indexes.Add((uint)(1 + count));
            Indexes.Add((uint)(2 + count));
            Indexes.Add((uint)(1 + count));
            Indexes.Add((uint)(3 + count));

            UV0.Add(0.0);
            UV0.Add(0.0);
            UV0.Add(0.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(0.0);
            UV0.Add(0.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(1.0);
            UV0.Add(0.0);
        }

        /// <summary>
        /// Appends facets from startPol up to, but not including, startPol + numPolys as one
        /// surface. Each facet adds three separate points with no sharing and, when UVs exist and
        /// appearance is rendered, one UV pair per corner.
        /// </summary>
        private bool CreateSplitMesh(PolymeshTopology node, int startPol, int numPolys, bool renderAppearance, bool async)
        {
            var endPolys = startPol + numPolys;
            var longOperation = false;
            const int progressTime = 15000;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var tPrev = timer.ElapsedMilliseconds;
            var progressTClockStart = tPrev;
            var progressFirst = startPol;
            var progressTotal = numPolys;
            var surf = new SurfaceDef { first_face = Indexes.Count / 3, face_count = numPolys };
            data.surfaces.Add(surf);
            bool haveUVs = renderAppearance && node.NumberOfUVs > 0;
            for (var iPoly = startPol; iPoly < endPolys; ++iPoly)
            {
                var polyData = node.GetFacet(iPoly);

                // In synchronous mode, once 15 s have passed on the local timer the element is
                // logged once. After that, progress is pushed at most once per 500 ms of the scene
                // stopwatch, and a true result from SetProgress cancels the build with false.
                if (!async)
                {
                    if (!longOperation)
                    {
                        if (timer.ElapsedMilliseconds - progressTClockStart > progressTime)
                        {
                            longOperation = true;
                            var t = "Unknown";
                            if (DocumentStack.GetCurrentScene().CurrentElementId != null)
                            {
                                var e = DocumentStack.GetCurrentDocument().GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
                                if (e != null) t = e.Name + "[" + e.Id + "]";
                            }

                            Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}", progressTime / 1000, t, progressFirst, progressTotal);
                        }
                    }
                    else if (DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - tPrev > 500)
                    {
                        tPrev = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
                        if (Export.SetProgress($"processing mesh surf #{data.surfaces.Count} : {(int) (100.0 * (iPoly - startPol) / progressTotal)}%"))
                            return false;
                    }
                }

                if (haveUVs)
                {
                    var uv = node.GetUV(polyData.V1);
                    UV0.Add(uv.U);
                    UV0.Add(uv.V);
                    uv = node.GetUV(polyData.V2);
                    UV0.Add(uv.U);
                    UV0.Add(uv.V);
                    uv = node.GetUV(polyData.V3);
                    UV0.Add(uv.U);
                    UV0.Add(uv.V);
                }

                var pData = node.GetPoint(polyData.V1);
                AddPoint(pData.X, pData.Y, pData.Z, false);

                pData = node.GetPoint(polyData.V2);
                AddPoint(pData.X, pData.Y, pData.Z, false);

                pData = node.GetPoint(polyData.V3);
                AddPoint(pData.X, pData.Y, pData.Z, false);
            }

            return true;
        }

        /// <summary>
        /// Builds a room mesh by triangulating every face of the calculator's geometry. Returns
        /// null when there is no geometry, no triangles, or an exception; Revit's
        /// InvalidOperationException is swallowed silently, and any other exception is logged once
        /// with its message.
        /// </summary>
        internal static MeshComponent CreateRoom(RoomCalculator rc, SpatialElement room)
        {
            MeshComponent m;
            try
            {
                var geo = rc.GetGeometry(room);

                var pDesc = new Vector3d();
                if (geo == null)
                    return null;

                m = new MeshComponent();
                // A single surface covers all faces; first_face is 0 for the new mesh.
                var surf = new SurfaceDef { first_face = m.Indexes.Count / 3 };
                foreach (Face face in geo.Faces)
                {
                    var mesh = face.Triangulate();
                    if (mesh == null)
                        continue;
                    for (var i = 0; i < mesh.NumTriangles; i++)
                    {
                        MeshTriangle tri = mesh.get_Triangle(i);

                        var pa = tri.get_Vertex(0);
                        var pb = tri.get_Vertex(1);
                        var pc = tri.get_Vertex(2);

                        CommonUtils.ToSVector3d(pa, ref pDesc, false, false);
                        m.AddPoint(pDesc, true);
                        CommonUtils.ToSVector3d(pb, ref pDesc, false, false);
                        m.AddPoint(pDesc, true);
                        CommonUtils.ToSVector3d(pc, ref pDesc, false, false);
                        m.AddPoint(pDesc, true);

                        // Indices are numbered by the running index count, one per vertex: the
                        // first triangle gets 0, 1, 2 and the second 3, 4, 5.
                        m.Indexes.Add((uint)m.Indexes.Count);
                        m.Indexes.Add((uint)m.Indexes.Count);
                        m.Indexes.Add((uint)m.Indexes.Count);
                    }
                }

                if (m.NumPoints == 0)
                    return null;
                // With first_face 0, this is the point count divided by three, so 36 points give
                // 12 faces.
                surf.face_count = m.NumPoints / 3 - surf.first_face;
                m.data.surfaces.Add(surf);
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return null; // geometry broken
            }
            catch (Exception e)
            {
                Log.WriteOnce(FailedCreatingRoomMeshStr, e.Message);
                return null;
            }

            return m;
        }

        /// <summary>
        /// Copies the index, position, color and UV0 lists into new lists, and copies data through
        /// a serialize/deserialize round trip, so the clone gets its own MeshDesc objects.
        /// </summary>
        internal MeshComponent Clone()
        {
            var newMesh = new MeshComponent
            {
                Indexes = new List<uint>(Indexes),
                Positions = new List<Vector3d>(Positions),
                Colors = new List<double>(Colors),
                UV0 = new List<double>(UV0),
                data = MeshDesc.Deserialize(MeshDesc.SerializeToBytes(data)),
            };
            return newMesh;
        }

        /// <summary>
        /// Replaces every position with its inverse-transformed point in place; a null or identity
        /// transform leaves the mesh untouched.
        /// </summary>
        internal void TransformPointsInv(Transform_d trans)
        {
            if (trans == null || trans.IsIdentity) return;
            var arr = MutablePositions();
            Vector3d v = new Vector3d();
            for (int i = 0; i < arr.Count; i++)
            {
                v.Set(arr[i].x, arr[i].y, arr[i].z);
                v = trans.TransformPointInv(v);
                arr[i] = new Vector3d(v.x,v.y,v.z);
            }
        }
    }
}
