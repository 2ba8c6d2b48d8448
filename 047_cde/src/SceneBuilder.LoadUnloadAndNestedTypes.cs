/*
 * Unloads and loads scene heads asynchronously, reports progress and checks for aborts, looks up
 * location properties for a point, and declares helper types and data shapes. LoadUnloadAsync
 * first flags loaded parts for unload and yields until none is still in Request or Wait. It then
 * drains the works queue, calls UnLoad on parts that reached Done, and loads the requested heads
 * in batches. After that it refreshes the strategy, levels, rooms and zones.
 * RaySegmentHits.OnTriangle turns a triangle hit into a ray fraction per object and hands it to
 * its accum delegate. AboveBelowEntities.AddAbove and AddBelow have the matching (ObjID, float)
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;

using EntityID = ralveto.Project.Props5.EntityID;
using ResultInfo = amazon.lib.ResultInfo;
using Result = amazon.lib.Result;
using Log = amazon.lib.Log;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Bundles the reporter, context and running result so one value can be passed by ref to
    /// IsLoadUnloadAborted together with a progress fraction; after an abort, the method returns
    /// whatever resInfo that call left.
    /// </summary>
    private struct LoadUnloadProgress
    {
        public vim.AppOp.IProgressReporter pr;
        public vim.AppOp.Context ctx;
        public ResultInfo resInfo;
    }

    /// <summary>
    /// The result stays Ok unless a head load throws or an abort check changes it. Room and zone
    /// update failures are only logged and never change the returned result.
    /// </summary>
    public async Task<ResultInfo> LoadUnloadAsync(vim.AppOp.IProgressReporter pr, vim.AppOp.Context ctx, List<EntityID> unloadHeads, List<EntityID> loadHeads, bool firstLoad)
    {
        // Each field is assigned before first use, which C# requires for a local struct passed by
        // ref.
        LoadUnloadProgress progress;
        progress.pr = pr;
        progress.ctx = ctx;
        progress.resInfo = ResultInfo.Ok;
        loadUnloadCounter++;
        vim.Marker.api.ResetRClashesEntitiesCache();
        TestFitClear();

        if (unloadHeads.Count > 0)
        {
            foreach (EntityID head in unloadHeads)
            {
                InstanceCadPart instanceCadPart = treeModelSceneImpl.GetInstanceCadPart(head);
                if (instanceCadPart != null)
                {
                    // Only loaded parts with no pending unload are flagged, so a head listed twice
                    // is requested once; the second pass sees Request and skips it.
                    if (instanceCadPart.Loaded && instanceCadPart.unloadState == InstanceCadPart.UnloadState.None)
                        instanceCadPart.unloadState = InstanceCadPart.UnloadState.Request;
                }
                else
                {
                    // Heads without an instance part have only their loaded flag cleared.
                    treeModelSceneImpl.SetHeadLoaded(head, false);
                }
            }
            renderDisableScreenshotRequest(false);

            bool unloaded = false;
            // This loop only reads unloadState and yields once per pass. It ends when no part of
            // any cad is still in Request or Wait.
            while (!unloaded)
            {
                await Task.Yield();
                unloaded = true;
                foreach (Cad cad in cads)
                {
                    foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
                    {
                        InstanceCadPart.UnloadState unloadState = instanceCadPart.unloadState;
                        if (unloadState == InstanceCadPart.UnloadState.Request || unloadState == InstanceCadPart.UnloadState.Wait)
                            unloaded = false;
                    }
                }
                // Queued works keep running while the loop waits, up to 1000 per pass; with no
                // works list this step is skipped.
                if (worksList != null)
                    execWorks(1000, false);
            }

            if (worksList != null)
            {
                // Keeps running works and yielding until the head of the queue has no cad part or
                // its fragment is no longer unloading a mesh or material; the peek happens under
                // the same lock object as the queue.
                while (true)
                {
                    execWorks(1000, true);
                    lock (worksList)
                    {
                        FragmentLoad fragmentLoad = worksList.Peek();
                        if (fragmentLoad.cadPart == null || !fragmentLoad.fragment.IsUnloadingMeshOrMaterial(fragmentLoad.cadPart))
                            break;
                    }
                    await Task.Yield();
                }
            }

            // Only parts that reached Done are unloaded here, so parts left in another state keep
            // their data.
            foreach (Cad cad in cads)
            {
                foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts)
                {
                    if (instanceCadPart.unloadState == InstanceCadPart.UnloadState.Done)
                        instanceCadPart.UnLoad();
                }
            }
        }

        // Loading begins at progress 0.3 and is skipped entirely if the check at that point
        // reports an abort.
        if (!IsLoadUnloadAborted(0.3f, ref progress) && loadHeads.Count > 0)
        {
            await Task.Yield();
            // Integer division: with fewer heads than MEMORY_FOR_NEW_ISSUE_MB the result is 0,
            // which is clamped to 1 so every head counts as its own step.
            int headsPerStep = loadHeads.Count / MEMORY_FOR_NEW_ISSUE_MB;
            if (headsPerStep == 0)
                headsPerStep = 1;
            float progressValue = 0.3f;
            // Spreads the 0.3 to 0.8 range over the number of batches. For example, 10 heads with
            // headsPerStep 1 give step 0.05 and end at 0.8. With 5 heads and headsPerStep 2, step
            // = 0.5 / 2.5 = 0.2; only two full batches report, so progress ends at 0.7.
            float progressStep = (0.8f - progressValue) / (loadHeads.Count * 1f / headsPerStep);
            int counter = 0;
            foreach (EntityID head in loadHeads)
            {
                InstanceCadPart instanceCadPart = treeModelSceneImpl.GetInstanceCadPart(head);
                if (instanceCadPart == null)
                {
                    // A head without an instance part is only marked loaded.
                    treeModelSceneImpl.SetHeadLoaded(head, true);
                }
                else if (!instanceCadPart.Loaded)
                {
                    // Each load is logged under the part name with an extra indent; PopIndent sits
                    // in finally so the indent stays balanced even when Load throws.
                    try
                    {
                        Log.Write("'" + instanceCadPart.Name + "':");
                        Log.PushIndent();
                        instanceCadPart.Load();
                    }
                    catch (SceneCorruptedException e)
                    {
                        Log.Write(e.ToString());
                        // A corrupted-scene error also sets info on the result, while other
                        // exceptions leave info as the constructor sets it. In both cases break
                        // stops loading the remaining heads, but the scene updates below still
                        // run.
                        progress.resInfo = new ResultInfo(Result.Error, e.Message, e) { info = "" };
                        break;
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        progress.resInfo = new ResultInfo(Result.Error, e.Message, e);
                        break;
                    }
                    finally
                    {
                        Log.PopIndent();
                    }
                }

                // Heads that were skipped or already loaded also count toward the batch, so abort
                // checks and yields follow list position, not actual work.
                counter++;
                if (counter == headsPerStep)
                {
                    counter = 0;
                    progressValue += progressStep;
                    // The abort check and the yield happen only at batch boundaries.
                    if (IsLoadUnloadAborted(progressValue, ref progress))
                        break;
                    await Task.Yield();
                }
            }
        }

        // Runs after an error or abort too, so the tree reflects whatever was loaded or unloaded.
        treeModelSceneImpl.updateAfterLoadUnload();
        if (firstLoad)
        {
            // On a first load, an error returns before strategy.Init and threadStart, so neither
            // runs on a failed scene.
            if (!progress.resInfo.IsOk)
                return progress.resInfo;
            strategy.Init(this);
            threadStart();
        }
        else
        {
            strategy.UpdateAfterReload(this);
        }

        // Abort checks at 0.8 and 0.9 can end the method before the level, grid, room and zone
        // updates.
        if (IsLoadUnloadAborted(0.8f, ref progress))
            return progress.resInfo;
        treeModelSceneImpl.UpdateLevelsAndGrids();
        if (IsLoadUnloadAborted(0.9f, ref progress))
            return progress.resInfo;

        // Rooms and zones are refreshed one after the other, and their failures are only written
        // to the log.
        ResultInfo roomsResult = await treeModelSceneImpl.UpdateRoomsAndAreasAsync();
        if (!roomsResult.IsOk)
            Log.Write("UpdateRooms() result ignored: " + roomsResult.ToString());

        ResultInfo zonesResult = await treeModelSceneImpl.UpdateZonesAsync(aux.ProjectHelperShared.ProjectOrAppCancellationToken, false);
        if (!zonesResult.IsOk)
            Log.Write("UpdateZones() result ignored: " + zonesResult.ToString());

        return progress.resInfo;
    }

    /// <summary>
    /// Zones are refreshed first. If that fails and the token is cancelled, the failure comes back
    /// with a null prop. A non-cancelled zone failure only leaves Zone unset, and Ok is returned.
    /// </summary>
    public async Task<(ResultInfo, vim.Marker.Prop)> GetLocationPropAsync(CancellationToken cancellationToken, Vector3 target)
    {
        // Filled as a vim.SMarker.Prop and wrapped in a vim.Marker.Prop on return.
        vim.SMarker.Prop prop = new vim.SMarker.Prop();
        ResultInfo zonesResult = await UpdateZonesAsync(cancellationToken, true);
        if (!zonesResult.IsOk && cancellationToken.IsCancellationRequested)
            return (zonesResult, null);

        global::project.settings.LevelModel levelModel = global::project.settings.VisualTabModelImpl.Instance.Level;
        bool useLevelAbovePoint = levelModel.IsUseLevelAbovePoint;
        // The level is picked from the target height alone, with the use-level-above-point setting
        // choosing between candidate levels; the name is null when none is found.
        prop.Level = FindProjectLevel(target.y, useLevelAbovePoint)?.name;
        prop.Room = FindRoomByPoint(in target)?.Name;
        if (zonesResult.IsOk)
            prop.Zone = FindZoneByPoint(target)?.Name;
        prop.Area = FindAreaByPoint(in target)?.Name;
        prop.Space = FindSpaceByPoint(in target)?.Name;

        global::project.settings.GridModels gridModels = global::project.settings.VisualTabModelImpl.Instance.Grids;
        List<GridIntersection> gridIntersections = getProjectGridsIntersectionCache();
        // Uses the cached project grid intersections. The proximity setting and distance control
        // which intersections are stored, and the closest grid comes back separately through the
        // out parameter.
        prop.GridIntersectionsInProximity = Instance.FindGridsByPoint(target, gridIntersections, gridModels.IsStoreGridIntersectionsInProximity, gridModels.ProximityOfGridIntersections, out vim.SGrid closestGrid);
        prop.ClosestGrid = closestGrid;

        return (ResultInfo.Ok, new vim.Marker.Prop(prop));
    }

    /// <summary>
    /// Holds the state of one ray segment. curInstanceCadPartRegular must be set before triangles
    /// arrive, and curInstanceSource caches the part whose local-space ray is in
    /// curSource/curTarget.
    /// </summary>
    private sealed class RaySegmentHits
    {
        public InstanceCadPartRegular curInstanceCadPartRegular;
        public Func<ObjID, bool> access;
        public SceneBuilder sceneBuilder;
        public InstanceCadPartRegular curInstanceSource;
        public Vector3 curSource;
        public Vector3 raySource;
        public Vector3 curTarget;
        public Vector3 rayTarget;
        public Action<ObjID, float> accum;

        internal void OnTriangle(int subPart, int triangleIndex)
        {
            // Shift binds tighter than |, so subPart fills the high bits and triangleIndex the low
            // 16: subPart 2, triangle 5 give 131072 | 5 = 131077. Negative or out-of-range indices
            // are ignored.
            int indxObj = subPart << 16 | triangleIndex;
            if (indxObj < 0 || indxObj >= curInstanceCadPartRegular.objConsts.Length)
                return;

            ObjID objId = new ObjID(curInstanceCadPartRegular.index, indxObj);
            if (!access(objId) || !sceneBuilder.GetObjRegularAccess(objId, out ObjRegularAccess objRegularAccess))
                return;

            // The world ray is moved into part-local space only when the instance part changes, so
            // consecutive triangles of one part reuse it.
            if (curInstanceSource != curInstanceCadPartRegular)
            {
                curInstanceSource = curInstanceCadPartRegular;
                curSource = curInstanceSource.matrix_inverse.MultiplyPoint3x4(raySource);
                curTarget = curInstanceSource.matrix_inverse.MultiplyPoint3x4(rayTarget);
            }

            CadPartRegular cadPart = curInstanceSource.cadPart;
            ObjectMem objectMem = cadPart.getObject(objRegularAccess.indxObj);
            ObjRegularConst objConst = objRegularAccess.Const;
            // The ray is then moved into object space through the inverse of the object's matrix.
            Matrix4x4 inverse = objectMem.matrix.inverse;
            IntersectData intersectData = new IntersectData()
            {
                raySource = inverse.MultiplyPoint3x4(curSource),
                rayTarget = inverse.MultiplyPoint3x4(curTarget)
            };

            // -1 means no hit yet. After each hit the target moves to the hit point, so later
            // fragments count only if they are closer. Their t is measured on the shortened
            // segment, so multiplying gives the fraction of the original: 0.5 then 0.4 yields 0.2.
            float nearest = -1f;
            for (int i = 0; i < objConst.fragment_count; i++)
            {
                float t = cadPart.fragments[objConst.fragment_index + i].Intersect(cadPart, ref intersectData);
                if (t >= 0f && t <= 1f)
                {
                    if (nearest < 0f)
                        nearest = t;
                    else
                        nearest *= t;
                    intersectData.rayTarget = Vector3.Lerp(intersectData.raySource, intersectData.rayTarget, t);
                }
            }

            // Only a hit within the segment is passed to accum.
            if (nearest >= 0f && nearest <= 1f)
                accum(objId, nearest);
        }
    }

    /// <summary>
    /// objToEntityMap must be set before use. AddAbove and AddBelow index it directly, so an
    /// unmapped ObjID throws KeyNotFoundException; IsMapped lets a caller test first. Both result
    /// collections are created on first add.
    /// </summary>
    private sealed class AboveBelowEntities
    {
        public Dictionary<ObjID, EntityID> objToEntityMap;
        public HashSet<EntityID> entitiesAbove;
        public Dictionary<EntityID, float> entitesBelow;

        internal bool IsMapped(ObjID objId)
        {
            return objToEntityMap.ContainsKey(objId);
        }

        /// <summary>
        /// The fraction is ignored here; above-hits are recorded only as a set of entities.
        /// </summary>
        internal void AddAbove(ObjID objId, float nearest)
        {
            if (entitiesAbove == null)
                entitiesAbove = new HashSet<EntityID>();
            EntityID entity = objToEntityMap[objId];
            if (!entitiesAbove.Contains(entity))
                entitiesAbove.Add(entity);
        }

        internal void AddBelow(ObjID objId, float nearest)
        {
            if (entitesBelow == null)
                entitesBelow = new Dictionary<EntityID, float>();
            EntityID entity = objToEntityMap[objId];
            // Keeps the smallest fraction per entity, so the nearest hit along the segment wins
            // when several objects map to one entity.
            if (entitesBelow.TryGetValue(entity, out float current))
            {
                if (nearest < current)
                    entitesBelow[entity] = nearest;
            }
            else
            {
                entitesBelow.Add(entity, nearest);
            }
        }
    }

    private enum AnsferNativeTexture
    {
        EMPTY = 0,
        OK = 1,
        WAIT = 2,
    }

    /// <summary>
    /// Values are distinct powers of two, so the flags can be combined with bitwise OR.
    /// </summary>
    [Flags]
    public enum CD_NarrowFlags
    {
        dbgFlipFaces = 1,
        OneContactPoint = 2,
        OldDublicatesAlgo = 4,
        UsePCMultithread = 8,
    }

    public struct ClashSingleV50
    {
        public int index;
        public bool IsRedFirst;
        public bool IsRedSecond;
    }

    public struct ClashV50
    {
        public bool IsRedFirst;
        public bool IsRedSecond;
    }

    public struct ClashV60
    {
        public Color32 color;
        public bool IsOpaque;
        public List<EntityID> Entities;
    }

    public struct ClashV70
    {
        public Color32 color;
        public bool IsOpaque;
        public List<ClashV70Item> Items;
    }

    /// <summary>
    /// One entity taking part in a clash, with its center point and contact points.
    /// </summary>
    public struct ClashV70Item
    {
        public EntityID Entity;
        public Vector3 Center;
        public ulong sceneBindUniqueId;
        public ulong evvirelId;
        public List<Vector3> Contacts;
    }

    public struct ClashesBothPropertyIgnoreRule
    {
        public ralveto.db.UserAttrib userAttrib;
        public int indx;
    }

    public struct ClashesBothSearchSetIgnoreRule
    {
        public int indxA;
        public int indxB;
    }


    public enum Code
    {
        INSIDE = 0,
        OUTSIDE = 1,
        PARTIAL = 2,
    }

    /// <summary>
    /// Gathers ObjIDs in Items, with ItemsCount alongside them and a BVH overlap callback for one
    /// instance part.
    /// </summary>
    public struct Collect
    {
        public List<ObjID> Items;
        public int ItemsCount;
        public QuantizedBvh.NodeOverlapCallback BvhProcess;
        public InstanceCadPartRegular instanceCadPartRegualar;
    }

    private struct CreateTextureArgs
    {
        public byte[] buf;
    }

    /// <summary>
    /// Sequential layout with 4-byte packing fixes the order of the three ints and makes the struct
    /// 12 bytes with no extra padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct CycleBuf_AllocFragmentArgs
    {
        public int verticesCount;
        public int indexesCount;
        public int exist;
    }

    /// <summary>
    /// Carries one buffer per element type, plus a jagged int array.
    /// </summary>
    private struct CycleBuf_InitArgs
    {
        public byte[] buffer;
        public byte[] byteArray;
        public Vector2[] vector2Array;
        public Vector3[] vector3Array;
        public Vector4[] vector4Array;
        public Color32[] color32Array;
        public int[] intArray;
        public int[][] int2Array;
    }

    [Flags]
    public enum DeveloperFlags
    {
        CD_NoInsideForRequiredObjects = 1,
        CD_NoParallelTasks = 4,
    }

    /// <summary>
    /// Lock is a plain object field in the struct. Copying the struct copies the reference, so
    /// copies share the same lock object.
    /// </summary>
    private struct EnvData
    {
        public object Lock;
        public Vector3 CameraLastPosition;
        public Quaternion CameraLastRotation;
        public int CameraTransformNotChangedStartTick;
        public bool CameraTransformChanged;
        public bool CameraOrtho;
        public Vector3 CameraPos;
        public Vector3 FromSun;
        public float LimitPriority;
        public bool RenderAll;
        public Plane[] BoxPlanes;
        public Plane[] FrustumPlanes;
        public Plane[] FrustumPlanesClip;
        public Plane[] FrustumPlanesClip1;
        public Plane[] FrustumPlanesClip6;
        public float NearClipPlane;
        public float FarClipPlane;
        public float ShadowClipPlane;
        public bool ClippingModeChanged;
        public int loadUnloadCounter;
        public bool visibleChanged;
        public int revision;
        public int revision_combined;
    }

    /// <summary>
    /// None is the zero value, so a default ExecResult means no result.
    /// </summary>
    public enum ExecResult
    {
        None = 0,
        Clash = 1,
        Duplicate = 2,
        AboveBelowIntersect = 3,
    }

    public interface ICadHeadsData
    {
        EntityID CadEntityId { get; }
        vim.UnitTransform unitTransform { get; }
        string GetEvvirelName(EntityID entity);
        string OriginEvvirelName(EntityID entity);
        DateTime LastExported(EntityID entity);
        string LastExportedBy(EntityID entity);
        long HeadFilesSize(EntityID entity);
        string ExportVersion(EntityID entity);
        long EvvirelID(EntityID entity);
    }

    /// <summary>
    /// Extends the marker BCF environment with a Finish call.
    /// </summary>
    public interface IEnvBCFImpl : vim.MarkerAPI.IEnvBCF
    {
        void Finish();
    }

    public interface IFarScene
    {
        bool isFar { get; set; }
    }

    /// <summary>
    /// Groups head queries by prefix. Saved_ methods take no preset, while LinkPreset_ methods take
    /// a vim.LinkPreset. GetUnloadLoadHeads returns the unload and load lists in the shape
    /// LoadUnloadAsync takes.
    /// </summary>
    public interface IHeads
    {
        List<ICadHeadsData> FillCadsHeadsData();
        List<EntityID> HeadEntityIdByEvvirelId(long headEvvirelId, long elementEvvirelId);
        ResultInfo HeadSetAliasEvvirelName(EntityID entity, string alias);
        string HeadOriginEvvirelName(EntityID entity);
        DateTime HeadLastExpotred(EntityID entity);
        string HeadLastExpotredBy(EntityID entity);
        (DateTime, string) HeadLastSynced(EntityID entity);
        long HeadFilesSize(EntityID entity);
        bool IsHead(EntityID entityId);
        bool IsTopHead(EntityID entityId);
        bool IsLowestHead(EntityID entityId);
        bool IsHeadLoaded(EntityID entityId);
        bool IsHeadVisible(EntityID entityId);
        bool Saved_IsAllHeadsLoaded();
        bool Saved_IsAllChildrenHeadsLoaded(EntityID entityId);
        bool Saved_IsHeadLoaded(EntityID entityId);
        void ClearSelectedHeads();
        void SetSelectedHeads();
        void SetIsSelectedHead(EntityID entityId, bool value);
        bool GetIsSelectedHead(EntityID entityId);
        void GetUnloadLoadHeads(out List<EntityID> unload, out List<EntityID> load, out List<EntityID> all);
        bool IsEnableHeadRemove(EntityID entity);
        void RemoveHeads(IEnumerable<EntityID> entities);
        vim.LinkPreset LinkPreset_CreateFromCurrent(string name);
        vim.LinkPreset LinkPreset_Create(string name);
        void LinkPreset_Update(vim.LinkPreset linkPreset);
        bool LinkPreset_IsAllHeadsLoaded(vim.LinkPreset linkPreset);
        bool LinkPreset_IsAllChildrenHeadsLoaded(vim.LinkPreset linkPreset, EntityID entityId);
        bool LinkPreset_IsHeadLoaded(vim.LinkPreset linkPreset, EntityID entityId);
        List<EntityID> LinkPreset_GetHeadLoaded(vim.LinkPreset linkPreset);
        void LinkPreset_SetAsSavedHeadsLoaded(vim.LinkPreset linkPreset);
    }
}
