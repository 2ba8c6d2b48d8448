/*
 * Exports each point cloud instance in the current vim scene as point-topology meshes. Instances
 * are taken from the 3D view returned by CommonUtils.Get3DView, or from the whole document when
 * there is no such view. Process pushes a document frame for each cloud, opens one scene entity
 * with CreatePointCloudObject, and hands the cloud's bounding box to TraverseBox. TraverseBox
 * recursively splits the box into octants and queries each one through a six-plane filter;
 * IteratePciUnsafe copies the returned points and colors into a MeshComponent, AddMesh stores it,
 * and DonePointCloudObject closes the entity. The static CurrentElemInfo, CurrentNodeData and
 * PcName carry state between these calls, so one cloud's calls must run in that order and must not
 * overlap another cloud's. When MaxPcPoints is below 64000, a separate mode removes duplicate
 * points through a 4x4 grid and keeps subdividing after each stored mesh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using vim;
using vim.Vimexp2;
using static vimexp.NodeData;
using static vimexp.ElementInfo;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.PointClouds;
using View = Autodesk.Revit.DB.View;
using Plane = Autodesk.Revit.DB.Plane;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;

namespace GarveNia
{
    static class PointCloudUtils
    {
        /// <summary>
        /// Sentinel from IteratePciUnsafe meaning "split this box into octants". It is distinct
        /// from -1 (no usable points), 0 (too few unique points) and positive stored counts, which
        /// TraverseBox handles differently.
        /// </summary>
        private const int CONTINUE_TRAVERSE = -2;
        /// <summary>
        /// Recursion limit for TraverseBox; a box at this depth is dropped with a one-time log
        /// instead of being queried.
        /// </summary>
        private const int MaxDepth = 30;
        /// <summary>
        /// Cx and Cy size the duplicate-check grid used in small-object mode: 4 x 4 = 16 cells over
        /// the bounding box's XY extent.
        /// </summary>
        private const int Cx = 4; //X-coordinate step
        private const int Cy = 4; //Y-coordinate step
        private const int LogDetails = 0; //non-zero enables detailed timing logs
        private const double ColorFactor = 0.00392156862745098; // 1/255
        /// <summary>
        /// Holds the entity being built for the current cloud: CreatePointCloudObject sets it, each
        /// AddMesh extends it, and DonePointCloudObject flushes it.
        /// </summary>
        private static ElementInfo CurrentElemInfo { get; set; }
        private static vimexp.NodeData CurrentNodeData { get; set; }
        /// <summary>
        /// Also passed to GetPoints as the point limit; in large-object mode a query that comes
        /// within PcPointsThreshold of it is subdivided instead of stored.
        /// </summary>
        private static int MaxPcPoints { get; set; } = 999999; //max numPoints per PC mesh
        private static int PcPointsThreshold { get; set; } = 1000; //numPoints greater then which PC considered as exact object        
        /// <summary>
        /// Defaults only; InitPointMap overwrites both with the grid cell width before AddPoint
        /// uses them as divisors.
        /// </summary>
        private static float PointsPerFeetX { get; set; } = 10;
        private static float PointsPerFeetY { get; set; } = 10;
        /// <summary>
        /// With the default MaxPcPoints of 999999 this is false, so the large-object path is the
        /// default. Small mode turns on duplicate removal, stores a mesh at every level and never
        /// runs in parallel.
        /// </summary>
        private static bool SmallObjects { get { return MaxPcPoints < 64000; } }
        private static string PcName { get; set; }
        /// <summary>
        /// Half-open span [Start, End) of point-buffer indexes handed to one worker.
        /// </summary>
        private class Range { public int Start { get; set; } public int End { get; set; } }

        // for small objects only
        private static List<Autodesk.Revit.DB.PointClouds.CloudPoint>[] PointMap { get; set; }
        /// <summary>
        /// Grid origin and XY extent of the cloud's bounding box, set by InitPointMap for AddPoint.
        /// </summary>
        private static float DeltaX { get; set; }
        private static float DeltaY { get; set; }
        private static float MinX { get; set; }
        private static float MinY { get; set; }

        /// <summary>
        /// Because of Conditional, calls to Process are removed at compile time unless POINT_CLOUD
        /// is defined where they are made.
        /// </summary>
        [Conditional("POINT_CLOUD")]
        internal static void Process(Autodesk.Revit.DB.Document document, Transform parentTransform)
        {
            try
            {
                // Keeps the threshold below the cap; e.g. a threshold of 2000 with a cap of 1500
                // is reset to 1500 / 100 = 15.
                if (PcPointsThreshold > MaxPcPoints)
                {
                    amazon.lib.Log.WarningOnce(1, $"pcPointsThreshold ({PcPointsThreshold}) > maxPCPoints ({MaxPcPoints})");
                    PcPointsThreshold = MaxPcPoints / 100;
                }
                View3D view = CommonUtils.Get3DView(document);
                // With a 3D view, the collector yields only elements visible in it, and the same
                // view is used later to read each cloud's bounding box.
                using (FilteredElementCollector collector = view != null ? new FilteredElementCollector(document, view.Id) : new FilteredElementCollector(document))
                {
                    collector.OfCategory(BuiltInCategory.OST_PointClouds);
                    foreach (Element e in collector)
                    {
                        Autodesk.Revit.DB.PointCloudInstance pointCloudInstance = e as Autodesk.Revit.DB.PointCloudInstance;
                        if (pointCloudInstance != null)
                        {
                            Autodesk.Revit.DB.PointCloudType pointCloudType = document.GetElement(pointCloudInstance.GetTypeId()) as PointCloudType;
                            if (pointCloudType == null)
                            {
                                amazon.lib.Log.Warning("pointCloudType is null");
                                continue;
                            }
                            // Records whether PushDocument succeeded, so the finally block pops
                            // only a frame that was pushed; continue, return and exceptions inside
                            // all pass through it.
                            bool instancePushed = false;
                            try
                            {
                                // Combined with parentTransform when one is given, so the cloud is
                                // placed in the caller's coordinates.
                                Transform thisTransform = pointCloudInstance.GetTotalTransform();
                                if (parentTransform != null)
                                    thisTransform = parentTransform.Multiply(thisTransform);
                                if (! (instancePushed = DocumentStack.PushDocument(document, thisTransform, pointCloudInstance)))
                                    continue;
                                PcName = pointCloudType.Name;
                                using (var logStopwatch = ralveto.Utils.LogStopwatch.New($"processing point cloud: '{PcName}', hasColor: {pointCloudInstance.HasColor()}"))
                                {
                                    Scene scene = DocumentStack.GetCurrentScene();
                                    int numObjects = 0;
                                    int numPoints = 0;
                                    BoundingBoxXYZ boundingBox = pointCloudInstance.get_BoundingBox(view);
                                    if (boundingBox == null)
                                    {
                                        amazon.lib.Log.Write($"boundingBox is null for view : '{(view != null ? view.Name : "null")}'");
                                        continue;
                                    }
                                    // Rebuilt for each cloud, so duplicates are detected only
                                    // within one cloud.
                                    if (SmallObjects)
                                        InitPointMap(boundingBox);
                                    CreatePointCloudObject(pointCloudType);
                                    // A true result means the export was cancelled. Process
                                    // returns at once, skipping DonePointCloudObject and any
                                    // remaining clouds, although the finally block still pops the
                                    // document.
                                    if (TraverseBox(boundingBox, pointCloudInstance, 0, ref numObjects, ref numPoints))
                                        return; //export cancelled
                                    DonePointCloudObject();
                                    logStopwatch.ExtInfo = $"PointCloud '{PcName}' : {numObjects} objects created, numPoints:{numPoints.ToString("0,0")}";
                                }
                            }
                            finally
                            {
                                if (instancePushed)
                                    DocumentStack.PopDocument();
                            }
                        }
                    }
                }                
            }
            catch(Exception ex)
            {
                // Any exception ends processing of the remaining clouds; it is logged and not
                // rethrown.
                amazon.lib.Log.WriteError("ProceesPointCloud", ex);
            }
        }

        private static void CreatePointCloudObject(Autodesk.Revit.DB.PointCloudType pointCloudType)
        {
            Scene vimScene = DocumentStack.GetCurrentScene();
            // Built before the level and category calls, which receive it as an argument.
            CurrentElemInfo = new ElementInfo(Flags.mesh, pointCloudType.Id)
            {
                MeshData = new RevitMeshData()
            };
            LevelInfo levelInfo = vimScene.TryAddLevel(pointCloudType.LevelId, CurrentElemInfo);
            vimScene.TryAddCategory(levelInfo, pointCloudType.Category, CurrentElemInfo);
            // StartPointCloud opens the entity and fills entityId; DonePointCloudObject later
            // closes it with DoneEntity.
            CurrentElemInfo.InstanceExists = vimScene.StartPointCloud(pointCloudType.Name, out CurrentElemInfo.entityId);
            CurrentNodeData = new vimexp.NodeData();
            // One material is registered in the scene through a linker and added to the shared
            // mesh data, so every mesh of this cloud uses it.
            var materialLinker = new vim.Vimexp2.vMaterialLinker();
            MaterialDesc materialDesc = new MaterialDesc(1, null);
            materialLinker.data.materials.Add(materialDesc.Id);
            materialLinker.CalculateGuid();
            DocumentStack.GetCurrentScene().Add(materialLinker);            
            vimexp.Guid materialId = materialDesc.Id;
            CurrentElemInfo.MeshData.AddMaterial(ref materialId);
        }

        private static void AddMesh(MeshComponent mesh)
        {
            Scene vimScene = DocumentStack.GetCurrentScene();
            vimScene.stats.geom.points += (ulong)mesh.NumPoints;
            // The mesh is closed against the scene's squared far distance and then stored through
            // the shared CurrentElemInfo.MeshData, whose mesh field is replaced on each call.
            mesh.Close(vimScene.MaxFarSceneDistScaledSquared);
            CurrentElemInfo.MeshData.mesh = (vim.Vimexp2.vMesh)mesh;
            vimScene.StoreMeshData(CurrentElemInfo.MeshData, out int meshId, out int skinId);
            // Only the first call's mesh and skin ids are kept; later calls just raise meshCount.
            // After three meshes, meshId is the first mesh's id and meshCount is 3.
            if (CurrentNodeData.meshId == null)
            {
                CurrentNodeData.meshId = meshId;
                CurrentNodeData.skinId = skinId;
                CurrentNodeData.meshCount = 0;
            }
            CurrentNodeData.meshCount = CurrentNodeData.meshCount + 1;
        }

        private static void DonePointCloudObject()
        {
            // Returns quietly if CreatePointCloudObject never ran.
            if (CurrentElemInfo == null)
                return;
            Scene vimScene = DocumentStack.GetCurrentScene();
            vimScene.AddNodeData(0, CurrentElemInfo.entityId, CurrentNodeData);
            vimScene.DoneEntity();
            CurrentElemInfo.SaveHierNodes(vimScene);
        }
        
        /// <summary>
        /// Each plane's normal points into the box (+X at Min, -X at Max, and likewise for Y and
        /// Z), so the region on the normal side of all six planes is the box. Any exception yields
        /// null, and TraverseBox then drops that box without cancelling.
        /// </summary>
        private static Autodesk.Revit.DB.PointClouds.PointCloudFilter CreateFilter(Autodesk.Revit.DB.PointCloudInstance pointCloudInstance, BoundingBoxXYZ boundingBox)
        {
            try
            {

                List<Plane> planes = new List<Plane>();
                var max = boundingBox.Max;
                planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisX, boundingBox.Min));
                planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisX, max));
                planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisY, boundingBox.Min));
                planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisY, max));
                planes.Add(Plane.CreateByNormalAndOrigin(XYZ.BasisZ, boundingBox.Min));
                planes.Add(Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, max));
                return PointCloudFilterFactory.CreateMultiPlaneFilter(planes);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("PointCloud.CreateFilter", ex);
                return null;
            }
        }

        private static void InitPointMap(BoundingBoxXYZ boundingBox)
        {
            MinX = (float)boundingBox.Min.X;
            MinY = (float)boundingBox.Min.Y;
            DeltaX = (float)(boundingBox.Max.X - boundingBox.Min.X);
            DeltaY = (float)(boundingBox.Max.Y - boundingBox.Min.Y);
            // Cell sizes, not densities: a box 20 by 8 feet gives 5 and 2.
            PointsPerFeetX = DeltaX / Cx;
            PointsPerFeetY = DeltaY / Cy;
            // The 16 cell lists are created lazily by AddPoint.
            PointMap = new List<Autodesk.Revit.DB.PointClouds.CloudPoint>[Cx * Cy];
        }

        //returns false if such point already exists
        unsafe static bool AddPoint(Autodesk.Revit.DB.PointClouds.CloudPoint *p)
        {
            // The divisor is the cell size, DeltaX / Cx. Example: a box 20 wide gives cells 5
            // wide, and X = MinX + 12 falls in column 2. A point exactly on Max.X gives index Cx,
            // which is clamped to the last column.
            int indX = Math.Min((int)((p->X - MinX) / PointsPerFeetX), Cx - 1);
            // Rows are Cx cells wide, so column 2 of row 1 maps to 2 + 1 * 4 = 6.
            int indY = Math.Min((int)((p->Y - MinY) / PointsPerFeetY), Cy - 1);
            int index = indX + indY * Cx;
            List<Autodesk.Revit.DB.PointClouds.CloudPoint> pointMap = PointMap[index];
            if (pointMap == null)
            {
                pointMap = new List<Autodesk.Revit.DB.PointClouds.CloudPoint>();
                PointMap[index] = pointMap;
            }
            // A duplicate is an exact match of all three float coordinates within the same cell,
            // found by a linear scan. PointMap lives for the whole cloud, so points stored at a
            // coarser level are rejected when a child box returns them again.
            bool exists = pointMap.Exists((pp) => { return p->X == pp.X && p->Y == pp.Y && p->Z == pp.Z; });
            if (exists)
                return false;
            pointMap.Add(*p);
            return true;
        }

        //returns number of added points
        private static unsafe int IteratePciUnsafe(Autodesk.Revit.DB.PointCloudInstance pcInstance, PointCloudFilter pointCloudFilter, ref int idx)
        {
            double density = 0.001;
            // MaxPcPoints is passed as the maximum number of points to return.
            using (var pc = pcInstance.GetPoints(pointCloudFilter, density, MaxPcPoints))
            {
                if (pc == null)
                    return -1;
#pragma warning disable CA1416
                // Raw pointer into the point collection's native buffer; every read, including
                // those on worker threads, finishes before this using block ends.
                CloudPoint* pointBuffer = (CloudPoint*)pc.GetPointBufferPointer().ToPointer();
#pragma warning restore CA1416   
                int numPoints = pc.Count;
                if (pc.Count < 3)
                {
                    if (pc.Count != 0)
                        amazon.lib.Log.Write($"PointCloud with numpoints < 3");
                    return -1; // // stop subdivision, creating object from less then 3 vertices will throw exception on Evvirel server with error 'Assertion failed: vertices.size() >= 3'
                }
                // With the defaults, any count above 999999 - 1000 = 998999 sends the box back to
                // TraverseBox to be split.
                if (!SmallObjects && pc.Count > MaxPcPoints - PcPointsThreshold)
                    return CONTINUE_TRAVERSE; //continue subdivision
                MeshComponent mc = new MeshComponent();                
                mc.data.topology = vimexp.MeshDesc.TopologyType.point;
                vimexp.SurfaceDef firstSurface = new vimexp.SurfaceDef();
                // One face with indexes 0, 1, 2 is written before any points are added; its
                // surface is appended after filling, with face_count 1.
                firstSurface.first_face = mc.Indexes.Count / 3;
                mc.Indexes.Add(0);
                mc.Indexes.Add(1);
                mc.Indexes.Add(2);
                bool hasColor = pcInstance.HasColor();
                vim.Vector3d[] mc_Positions = null;
                double[] colors = null;
                int kept = 0;
                Action<Range> actAddPoints = new Action<Range>((rr) =>
                {                    
                    for (int i = rr.Start; i < rr.End; i++)
                    {
                        CloudPoint *p = pointBuffer + i;
                        // The color slot is the buffer index in large mode, but the running count
                        // of kept points in small mode, so colors line up with mc's points.
                        int ci = i;
                        if (SmallObjects)
                        {
                            // A duplicate skips only this point; the rest of the range is kept.
                            if (!AddPoint(p))
                                continue; //Need to decimate big PCs, AddPoint fails only for SmallObjects model                            
                            mc.AddPoint(p->X, p->Y, p->Z);
                            ci = kept++;
                        }
                        else
                        {
                            // Each worker writes only its own index span of the preallocated
                            // array, so two workers never touch the same slot.
                            mc_Positions[i].Set(p->X, p->Y, p->Z);
                        }
                        if (hasColor)
                        {
                            // p->Color is a Win32 COLORREF; each channel is scaled to the range
                            // 0..1, e.g. 255 gives 1.0 and 51 gives 0.2.
                            System.Drawing.Color color = ColorTranslator.FromWin32(p->Color);
                            colors[ci * 3 + 0] = ColorFactor * color.R;
                            colors[ci * 3 + 1] = ColorFactor * color.G;
                            colors[ci * 3 + 2] = ColorFactor * color.B;
                        }
                    }
                });
                // Small mode always runs single-threaded, which the shared PointMap and the kept
                // counter rely on.
                bool isInParallel = !SmallObjects && numPoints > 100000;
                var action = actAddPoints;
                mc_Positions = new vim.Vector3d[numPoints];                
                if (hasColor)
                    colors = new double[numPoints * 3];

                if (isInParallel)
                {
                    List<ManualResetEvent> evList = new List<ManualResetEvent>();

                    int rangeLen = 50000;
                    // Ranges are rebalanced around 50000 points. For 180000 points, 3.6 + 0.5
                    // truncates to 4 ranges of 45001, and the last range ends at 180000. Above
                    // 100000 points there are at least 2 ranges.
                    int rangeCount = (int)(1.0 * numPoints / rangeLen + 0.5);
                    rangeLen = numPoints / rangeCount + 1;
                    using var lapStopWatch = LogDetails != 0 ? ralveto.Utils.LogStopwatch.New("mesh fill ") : null;
                    int rangeStart = 0;
                    int rangeEnd = 0;
                    for (int r = 0; r < rangeCount; r++)
                    {
                        rangeStart = rangeEnd;
                        rangeEnd = rangeStart + rangeLen;
                        if (rangeEnd > numPoints)
                            rangeEnd = numPoints;
                        if (r < rangeCount - 1)
                        {
                            var evt = new ManualResetEvent(false);
                            // The range is passed as the work item's state and built now, so later
                            // loop changes to rangeStart and rangeEnd don't reach it. evt is
                            // declared inside the loop, so each closure sets its own event, and it
                            // is set in finally even if the action throws.
                            ThreadPool.QueueUserWorkItem((rr) => { try { action(rr as Range); } finally { evt.Set(); } }, new Range { Start = rangeStart, End = rangeEnd });
                            evList.Add(evt);
                        }
                        else
                            action(new Range { Start = rangeStart, End = rangeEnd });
                    }

                    // All queued ranges must finish before the arrays are copied into mc.
                    foreach (var ev in evList)
                        ev.WaitOne();

                    if (lapStopWatch != null)
                        lapStopWatch.ExtInfo = $"{numPoints.ToString()} points";
                }
                else
                    action(new Range { Start = 0, End = numPoints });

                if (SmallObjects)
                {
                    // A return of 0 makes TraverseBox neither count nor split this box.
                    if (mc.NumPoints < 3)
                        return 0; //continue subdivision
                    if (hasColor)
                        mc.Colors = new List<double>(colors.Take(kept * 3));
                }
                else
                {
                    mc.Positions = new List<vim.Vector3d>(mc_Positions);
                    if (hasColor)
                        mc.Colors = new List<double>(colors);
                }

                //save vertex attributes
                firstSurface.face_count = 1;
                mc.data.surfaces.Add(firstSurface);
                AddMesh(mc);
                idx++;
                // Small mode asks TraverseBox to keep splitting after each stored mesh; the large
                // path returns the stored count, which TraverseBox adds to points.
                return SmallObjects ? CONTINUE_TRAVERSE : pc.Count;
            }
        }

        /// <summary>
        /// Returns true only when the export was cancelled, and every caller then stops at once.
        /// idx counts stored meshes; points sums the counts returned by the large-object path.
        /// </summary>
        private static bool TraverseBox(BoundingBoxXYZ boundingBox, Autodesk.Revit.DB.PointCloudInstance pcInstance, int depth, ref int idx, ref int points)
        {
            using var logStopwatch = LogDetails != 0 ? new ralveto.Utils.LogStopwatch("traverse_box") : null;
            // Large mode splits depths 0 and 1 without querying, so the first queries run on 64
            // boxes at depth 2; small mode queries from depth 0.
            int minDepth = SmallObjects ? -1 : 1;
            int n;
            if (depth >= MaxDepth)
            {
                amazon.lib.Log.WriteOnce("Break traversing. max depth ({0}) reached. ", MaxDepth);
                return false;
            }
            if (depth <= minDepth)
            {
                n = CONTINUE_TRAVERSE;
            }
            else
            {
                PointCloudFilter filter = CreateFilter(pcInstance, boundingBox);
                if (filter == null)
                {
                    return false;
                }
                // Results of -1 and 0 fall through both branches below, leaving the box neither
                // split nor counted.
                n = IteratePciUnsafe(pcInstance, filter, ref idx);
                if (Export.SetProgress($"Process point cloud '{PcName}' #{idx}"))
                    return true; //export cancelled
            }
            if (n == CONTINUE_TRAVERSE)
            {
                // Octants run lower Z half first, then upper, each in quadrant order (0,0), (x,0),
                // (0,y), (x,y). A box from (0,0,0) to (8,4,2) has stride (4,2,1); its first child
                // spans (0,0,0)-(4,2,1) and its last spans (4,2,1)-(8,4,2).
                XYZ mid = (boundingBox.Min + boundingBox.Max) / 2.0;
                XYZ stride = (boundingBox.Max - boundingBox.Min) / 2.0;
                int pointsBeforeTraverse = points;
                double[] pp = new double[] { 0, stride.Z };
                foreach (double z in pp)
                {
                    if (TraverseBox(new BoundingBoxXYZ { Min = boundingBox.Min + new XYZ(0, 0, z), Max = mid + new XYZ(0, 0, z) }, pcInstance, depth + 1, ref idx, ref points))
                        return true;

                    if (TraverseBox(new BoundingBoxXYZ { Min = boundingBox.Min + new XYZ(stride.X, 0, z), Max = mid + new XYZ(stride.X, 0, z) }, pcInstance, depth + 1, ref idx, ref points))
                        return true;

                    if (TraverseBox(new BoundingBoxXYZ { Min = boundingBox.Min + new XYZ(0, stride.Y, z), Max = mid + new XYZ(0, stride.Y, z) }, pcInstance, depth + 1, ref idx, ref points))
                        return true;

                    if (TraverseBox(new BoundingBoxXYZ { Min = boundingBox.Min + new XYZ(stride.X, stride.Y, z), Max = mid + new XYZ(stride.X, stride.Y, z) }, pcInstance, depth + 1, ref idx, ref points))
                        return true;
                }
                if (logStopwatch != null)
                    logStopwatch.ExtInfo = $"{(points - pointsBeforeTraverse)} points";
            }
            else if (n > 0) // n == number of vertices added, in case there are vertices, but there are less than 3 of them we need to skip the object
            {
                points += n;
                if (Export.SetProgress($"Process point cloud '{PcName}' #{idx}"))
                    return true; //cancelled
                if (logStopwatch != null)
                    logStopwatch.ExtInfo = $"{n} points";
            }
            return false;
        }
    }
}
