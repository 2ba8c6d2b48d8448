/*
 * Connects the scene builder to the project's 3D binding on open, move and close. It also wraps
 * the native ClashDetect library for narrow-phase tests and finds the scene objects behind stored
 * clashes again. The bind methods build a ViewerBind3D from the project offset and hand it to the
 * project before the open or moved notification; closing swaps in a default Bind3D.
 * clashDetectInit must run before narrow-phase items are used: it initializes the native library
 * once and recomputes the narrow-phase flags on every call. CheckClashEntity and
 * RestoreClashEntity share a concurrent cache keyed by clash and side, try the clash's recorded
 * scene bind id first and, in restore-model mode, fall back to scanning every regular instance.
 */
using amazon.lib;
using aux;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public sealed partial class SceneBuilder {
    /// <summary>
    /// Rebuilt on every open and every link move from the current project offset; the same instance
    /// is handed to the project.
    /// </summary>
    private ViewerBind3D viewerBind3D;
    public static DeveloperFlags developerFlags;

    /// <summary>
    /// Exceptions are logged and not rethrown; if the ViewerBind3D constructor throws, the field
    /// and the project keep the previous binding and OnSceneBuilderAfterOpen is not called.
    /// </summary>
    private void bind3DAfterOpen(vim.Transform_d projectOffset) {
        try {
            viewerBind3D = new ViewerBind3D(this, projectOffset);
            // Set before OnSceneBuilderAfterOpen so that the notification runs with the new
            // binding already in place.
            project.SetBind3D(viewerBind3D);
            project.OnSceneBuilderAfterOpen();
        }
        catch (Exception ex) {
            Log.Write(ex.ToString());
        }
    }

    /// <summary>
    /// Same rebinding as on open, followed by a refresh of levels and grids (only when the tree
    /// model exists) and a reset of the cached scene bounds; the loader's moved event fires last,
    /// after all of this state is updated.
    /// </summary>
    private void bind3DAfterMoved(vim.Transform_d projectOffset) {
        try {
            viewerBind3D = new ViewerBind3D(this, projectOffset);
            project.SetBind3D(viewerBind3D);
            project.OnSceneLinksMoved();
            treeModelSceneImpl?.UpdateBindLevelsAndGrids();

            // The link offset changed, so the cached scene AABB no longer matches the geometry
            // positions and is flagged for recomputation.
            sceneAabbValid = false;
            SceneLoader.Instance.FireOnSceneLinksMoved();
        }
        catch (Exception ex) {
            Log.Write(ex.ToString());
        }
    }

    /// <summary>
    /// The project drops viewerBind3D in favour of an empty Bind3D before the close notification;
    /// the viewerBind3D field itself is not cleared here.
    /// </summary>
    private void bind3dBeforeClose() {
        try {
            project.SetBind3D(new ralveto.Project.Bind3D());
            project.OnSceneBuilderBeforeClose();
        } catch (Exception ex) {
            Log.Write(ex.ToString());
        }
    }

    private const string ClashDetectLib = "ClashDetect";
    /// <summary>
    /// True between a native init and the matching close; it keeps the library from being
    /// initialized twice or closed without an init.
    /// </summary>
    private bool clashDetectLibInited;

    /// <summary>
    /// The native init runs once per open/close cycle, but the flags are reset on every call,
    /// overwriting any earlier SetNativeCD_PC_Multithread choice. The working folder is passed only
    /// when memory logging is on; otherwise it is null.
    /// </summary>
    private void clashDetectInit() {
        if (!clashDetectLibInited) {
            ClashDetectInit(ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.Memory) ? ralveto.Utils.GlobalConfig.WorkingFolder : null);
            clashDetectLibInited = true;
        }

        // Example: with CD_MaxPCNodeVerts = -1 the flags end as OneContactPoint alone; with 0 or
        // more, both bits stay set and the log line below is written.
        cdNarrowPhaseFlags = CD_NarrowFlags.OneContactPoint | CD_NarrowFlags.UsePCMultithread;
        if (ralveto.Utils.GlobalConfig.SettingsInstance.CD_MaxPCNodeVerts < 0) {
            cdNarrowPhaseFlags &= ~CD_NarrowFlags.UsePCMultithread;
        }

        if (cdNarrowPhaseFlags.HasFlag(CD_NarrowFlags.UsePCMultithread)) {
            Log.Write("clashDetectInit: pc multithreaded");
        }
        // Called on every init, not only the first, so it runs again after each clashDetectClose.
        ClashNarrowPhaseItem.InitToBulletCS();
    }

    private void clashDetectClose() {
        if (clashDetectLibInited) {
            // Resetting the flag after the native close lets a later clashDetectInit initialize
            // the library again.
            ClashDetectClose();
            clashDetectLibInited = false;
        }
    }

    private const CD_NarrowFlags cdDefaultNarrowPhaseFlags = CD_NarrowFlags.OneContactPoint | CD_NarrowFlags.UsePCMultithread;

    /// <summary>
    /// Sets or clears only the multithread bit of the shared static flags and leaves
    /// OneContactPoint untouched; the next clashDetectInit recomputes the bit from settings.
    /// </summary>
    internal static void SetNativeCD_PC_Multithread(bool val) {
        if (val) {
            cdNarrowPhaseFlags |= CD_NarrowFlags.UsePCMultithread;
        }
        else {
            cdNarrowPhaseFlags &= ~CD_NarrowFlags.UsePCMultithread;
        }
    }
    /// <summary>
    /// Every argument block below is passed as the address of a stack local, so the pointer is
    /// valid only for the duration of the native call.
    /// </summary>
    [DllImport(ClashDetectLib)]
    static extern void ClashDetectInit([MarshalAs(UnmanagedType.LPWStr)] string workingFolder);
    [DllImport(ClashDetectLib)]
    static extern IntPtr ClashDetectNarrowPhaseItemNew(bool useQuat, int flags, int maxContacts, int maxPCNodeVerts);
    [DllImport(ClashDetectLib)]
    static extern void ClashDetectNarrowPhaseItemAssignParams(IntPtr item, IntPtr args);
    [DllImport(ClashDetectLib)]
    static extern void ClashDetectNarrowPhaseItemAssignTransform(IntPtr item, int indx, IntPtr args);
    [DllImport(ClashDetectLib)]
    static extern bool ClashDetectNarrowPhaseItemAssignData(IntPtr item, int indx, IntPtr args);
    [DllImport(ClashDetectLib)]
    static extern bool ClashDetectNarrowPhaseItemAssignPCData(IntPtr item, int indx, IntPtr args);
    [DllImport(ClashDetectLib)]
    static extern int ClashDetectNarrowPhaseItemExec(IntPtr item);

    [DllImport(ClashDetectLib)]
    static extern bool ClashDetectNarrowPhaseItemGetResult(IntPtr item, int indx, IntPtr args);
    [DllImport(ClashDetectLib)]
    static extern Int32 ClashDetectNarrowPhaseItemGetState(IntPtr item);
    [DllImport(ClashDetectLib)]
    static extern void ClashDetectNarrowPhaseItemDelete(IntPtr item);
    [DllImport(ClashDetectLib)]
    static extern void ClashDetectClose();

    // Argument blocks of the ClashDetect calls, handed by pointer (blittable, sequential).
    [StructLayout(LayoutKind.Sequential)]
    struct CD_ParamsArgs { public float tx, ty, tz; public int testType; }
    [StructLayout(LayoutKind.Sequential)]
    struct CD_TransformArgs { public float m00, m01, m02, m10, m11, m12, m20, m21, m22; public double px, py, pz, minMax; }
    /// <summary>
    /// Shared by mesh and point-cloud data; in the point-cloud form topology carries the point
    /// stride and indicesCount stays 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct CD_DataArgs { public IntPtr mem; public long offset; public int tree_len, verticesCount, indicesCount, format, topology; public double sx, sy, sz; }
    [StructLayout(LayoutKind.Sequential)]
    struct CD_ResultArgs { public double distance, x0, y0, z0, x1, y1, z1, minMaxA, minMaxB; public int triIndex0, triIndex1, contactType, aboveBelowFound; }

    public partial class ClashNarrowPhaseItem
    {
        /// <summary>
        /// Stack locals need no pinning, so &amp;a can be passed directly; the tolerance goes per
        /// axis as floats.
        /// </summary>
        internal unsafe void nativeAssignParams(in Vector3 tolerance, int testType)
        {
            var a = new CD_ParamsArgs { tx = tolerance.x, ty = tolerance.y, tz = tolerance.z, testType = testType };
            ClashDetectNarrowPhaseItemAssignParams(nativeItem, new IntPtr(&a));
        }
        /// <summary>
        /// Only the 3x3 upper-left part of the matrix goes as floats; the position and minMax go
        /// separately as doubles, and combined_indx is passed through unchanged.
        /// </summary>
        unsafe void nativeAssignTransform(int combined_indx, Matrix4x4 m, double x, double y, double z, double minMax)
        {
            var a = new CD_TransformArgs { m00 = m.m00, m01 = m.m01, m02 = m.m02, m10 = m.m10, m11 = m.m11, m12 = m.m12,
                m20 = m.m20, m21 = m.m21, m22 = m.m22, px = x, py = y, pz = z, minMax = minMax };
            ClashDetectNarrowPhaseItemAssignTransform(nativeItem, combined_indx, new IntPtr(&a));
        }
        /// <summary>
        /// The geometry is not copied: the native side gets the mapped file's base pointer plus an
        /// absolute offset. Example: baseOffset 4096 and storage offset 128 give offset 4224.
        /// Returns the native success flag.
        /// </summary>
        unsafe bool nativeAssignData(int indx, FileMapManager.FileMap fileMap, vim.Fragment3Def def, in vim.Vector3d matrixScale)
        {
            var a = new CD_DataArgs { mem = fileMap.basePtr, offset = fileMap.baseOffset + def.storage.offset, tree_len = def.tree_len,
                verticesCount = def.verticesCount, indicesCount = def.indicesCount, format = def.storage.format, topology = def.topology,
                sx = matrixScale.x, sy = matrixScale.y, sz = matrixScale.z };
            return ClashDetectNarrowPhaseItemAssignData(nativeItem, indx, new IntPtr(&a));
        }
        /// <summary>
        /// Uses the same mapped-file addressing as nativeAssignData; pointStride travels in the
        /// topology slot and indicesCount is left at 0.
        /// </summary>
        unsafe bool nativeAssignPCData(int indx, FileMapManager.FileMap fileMap, FragmentPointCloud fragment, in Vector3 min, in Vector3 max,
            int pointStride, float pointSize, double treeScale, in vim.Vector3d matrixScale, int level)
        {
            var a = new CD_DataArgs { mem = fileMap.basePtr, offset = fileMap.baseOffset + fragment.def.storage.offset, tree_len = fragment.def.tree_len,
                verticesCount = fragment.def.verticesCount, format = fragment.def.storage.format, topology = pointStride,
                sx = matrixScale.x, sy = matrixScale.y, sz = matrixScale.z };
            return ClashDetectNarrowPhaseItemAssignPCData(nativeItem, indx, new IntPtr(&a));
        }
        // A negative index reads the pair's state (min/max, above/below) without a contact.
        unsafe bool nativeGetResult(int indx, out ContactPoint point)
        {
            // The struct starts zeroed, and point is filled from it whether or not the native call
            // succeeded, so callers must check the returned flag.
            var a = new CD_ResultArgs();
            var ok = ClashDetectNarrowPhaseItemGetResult(nativeItem, indx, new IntPtr(&a));
            // Both contact positions are converted from the native coordinate system by
            // FromBTtoUnityCS; any nonzero aboveBelowFound becomes true.
            point = new ContactPoint { distance = a.distance, worldPos0 = FromBTtoUnityCS(a.x0, a.y0, a.z0), worldPos1 = FromBTtoUnityCS(a.x1, a.y1, a.z1),
                triIndex0 = a.triIndex0, triIndex1 = a.triIndex1, contactType = (Evvirel.Clashes.TestTypeEnum)a.contactType,
                aboveBelowFound = a.aboveBelowFound != 0, minMaxA = a.minMaxA, minMaxB = a.minMaxB };
            return ok;
        }
    }


    /// <summary>
    /// Tests whether the clash's stored center still lies in a padded box around the clash's first
    /// object or geometry on side B or A. A cache hit returns TryRestoreTo without testing again;
    /// only positive results are added to the cache.
    /// </summary>
    public bool CheckClashEntity(bool isCollideAsFirstObject, ConcurrentDictionary<RestoreClashItem, RestoreClashItem> restored, Clash clash, bool B, float clearance) {
        RestoreClashItem key = new RestoreClashItem(clash, B);
        if (restored.TryGetValue(key, out RestoreClashItem restoreClashItem)) {
            return restoreClashItem.TryRestoreTo(clash, B);
        }
        bool result = false;
        ralveto.Project.PermanentInstanceCadPartId permId = new ralveto.Project.PermanentInstanceCadPartId();
        // Side B reads sceneBindUniqueIdB, side A reads sceneBindUniqueIdA; the ulong id is cast
        // to long for the lookup.
        permId.sceneBindUniqueId = (long)(B ? clash.internal_body.sceneBindUniqueIdB : clash.internal_body.sceneBindUniqueIdA);
        if (treeModelSceneImpl.Find(permId, out ralveto.Project.Props5.EntityID entity)) {
            if (treeModelSceneImpl.GetInstanceCadPart(entity) is InstanceCadPartRegular instRegular && instRegular.dbc?.firstObjectStates != null) {
                // treeStates index 1 belongs to side B and index 0 to side A; an instance with no
                // states on this side is not tested.
                if (instRegular.clashesData.treeStates[B ? 1 : 0].Count > 0) {
                    result = checkClashEntity(isCollideAsFirstObject, clash, B, instRegular, clearance, clash.GetCenter((ulong)permId.sceneBindUniqueId));
                }
            }
        }
        else if (ralveto.Utils.GlobalConfig.IsRestoreClashModel()) {
            // Fallback scan: the first instance that passes wins, and each candidate's center is
            // taken with that instance's own bind id.
            foreach (var i in treeModelSceneImpl.GetInstancesCadPartRegular()) {
                if (i.dbc?.firstObjectStates != null) {
                    if (i.clashesData?.treeStates[B ? 1 : 0].Count > 0) {
                        if (treeModelSceneImpl.Find(i.entityID, out ralveto.Project.PermanentInstanceCadPartId findId)) {
                            if (result = checkClashEntity(isCollideAsFirstObject, clash, B, i, clearance, clash.GetCenter((ulong)findId.sceneBindUniqueId))) {
                                break;
                            }
                        }
                    }
                }
            }
        }
        // Failures are not cached, so a negative result is computed again on the next call for the
        // same key.
        if (result) {
            restored.TryAdd(key, new RestoreClashItem(clash, B));
        }
        return result;
    }

    /// <summary>
    /// Resolves the first object or the geometry of that side; only ids[0] is used, and zero ids
    /// returns false.
    /// </summary>
    private bool checkClashEntity(bool isCollideAsFirstObject, Clash clash, bool B, InstanceCadPartRegular instRegular, float clearance, in Vector3 clashCenter) {
        List<ralveto.Project.Props5.EntityID> ids = new(1);
        if ((isCollideAsFirstObject ? clash.FirstObject(B, ids) : clash.Geometry(B, ids)) > 0) {
            if (treeModelSceneImpl.GetLocalAABB(instRegular, ids[0].IdInFactory, out Vector3 min, out Vector3 max, out Vector3 inflate)) {
                Vector3 size = max - min;
                Vector3 center = (max + min) * 0.5f;

                inflate *= 4;
                Vector3 epsilon = size * ralveto.Utils.GlobalConfig.GetRestoreClashEntityAccuracy();
                epsilon = epsilon.max(ref inflate);
                // Pads each side by epsilon and inflate. Example: size 2, epsilon 0.02 and inflate
                // 0.004 on an axis give 2 + 0.04 + 0.008 = 2.048.
                Vector3 sizeBox = size + 2 * epsilon + 2 * inflate;
                return checkBoxClashEntity(instRegular, in center, sizeBox, clearance, clashCenter);
            }
        }
        return false;
    }

    /// <summary>
    /// The box is in the instance's local frame, so both the clearance and the clash center are
    /// taken through matrix_inverse before the containment test.
    /// </summary>
    private bool checkBoxClashEntity(InstanceCadPartRegular instRegular, in Vector3 centerBox, Vector3 sizeBox, float clearance, Vector3 clashCenter) {
        Bounds bounds;
        if (clearance > 0) {
            // Clearance is mapped as a direction along local Z and only its length is used.
            // Example: an inverse that halves lengths turns clearance 0.1 into 0.05, adding 0.1 to
            // every axis.
            Vector3 storage = instRegular.matrix_inverse.MultiplyVector(new Vector3(0, 0, clearance));
            var mag = storage.magnitude;
            var delta = new Vector3(mag, mag, mag);
            sizeBox += 2 * delta;
        }
        bounds = new Bounds(centerBox, sizeBox);
        clashCenter = instRegular.matrix_inverse.MultiplyPoint3x4(clashCenter);
        return bounds.Contains(clashCenter);
    }


    /// <summary>
    /// Rewrites the clash's geometry and first-object ids for one side by finding an object whose
    /// box and mesh hash match the stored AABB. It returns false without caching when no AABBs are
    /// stored. Unlike CheckClashEntity, failures are cached too.
    /// </summary>
    public bool RestoreClashEntity(ConcurrentDictionary<RestoreClashItem, RestoreClashItem> restored, Clash clash, bool B, float clearance) {
        if (clash.internal_body.aabbs == null) {
            return false;
        }
        RestoreClashItem key = new RestoreClashItem(clash, B);
        if (restored.TryGetValue(key, out RestoreClashItem restoreClashItem)) {
            return restoreClashItem.TryRestoreTo(clash, B);
        }
        bool result = false;
        ralveto.Project.PermanentInstanceCadPartId permId = new ralveto.Project.PermanentInstanceCadPartId();
        permId.sceneBindUniqueId = (long)(B ?
            clash.internal_body.sceneBindUniqueIdB :
            clash.internal_body.sceneBindUniqueIdA);
        if (treeModelSceneImpl.Find(permId, out ralveto.Project.Props5.EntityID entity)) {
            if (treeModelSceneImpl.GetInstanceCadPart( entity) is InstanceCadPartRegular instRegular &&
                instRegular.dbc?.firstObjectStates != null) {
                if (instRegular.clashesData.treeStates[B ? 1 : 0].Count > 0) {
                    // restoreModel is false because the recorded bind id was found, so the box
                    // check and the tentative id swap are skipped.
                    result = restoreClashEntity(clash, B, instRegular, false, (ulong)permId.sceneBindUniqueId, clearance);
                }
            }
        }
        else if (ralveto.Utils.GlobalConfig.IsRestoreClashModel()) {
            foreach (var i in treeModelSceneImpl.GetInstancesCadPartRegular()) {
                if (i.dbc?.firstObjectStates != null) {
                    if (i.clashesData?.treeStates[B ? 1 : 0].Count > 0) {
                        if (treeModelSceneImpl.Find(i.entityID, out ralveto.Project.PermanentInstanceCadPartId findId)) {
                            // The candidate's own bind id is passed so that restoreClashEntity can
                            // try it on the clash.
                            if (result = restoreClashEntity(clash, B, i, true, (ulong)findId.sceneBindUniqueId, clearance)) {
                                break;
                            }
                        }
                    }
                }
            }
        }
        if (result) {
            restored.TryAdd(key, new RestoreClashItem(clash, B));
        }
        else {
            // A failed key is stored as RestoreClashItem(0, 0, 0), so later calls go to that
            // item's TryRestoreTo instead of searching again.
            restored.TryAdd(key, new RestoreClashItem(0, 0, 0));
        }
        return result;
    }

    /// <summary>
    /// The search state of restoreClashEntity: CheckLeaf is called for each BVH leaf overlapping the
    /// stored center and keeps the object of this side whose box matches the stored one within
    /// epsilon on every axis and whose mesh hash is the stored one; of several, the closest box.
    /// </summary>
    private sealed class RestoreClashSearch {
        public InstanceCadPartRegular instRegular;
        public QuantizedBvh bvh;
        public Vector3 min, max, epsilon;
        public int mesh_hash;
        /// <summary>
        /// -1 means no match yet; objIndxDelta holds the best match's sum of squared corner
        /// offsets.
        /// </summary>
        public int objIndx;
        public float objIndxDelta;
        public ralveto.Project.Props5.ArrayStates states;

        /// <summary>
        /// Leaves whose node is not set in states are ignored.
        /// </summary>
        public void CheckLeaf(int nodeIndex, ref QuantizedBvh.Node node, int subPart, int triangleIndex) {
            if (!states.IsSet(nodeIndex))
                return;
            // A leaf packs the object index as subPart in the high bits and triangleIndex in the low 16 bits.
            var indxObj = (subPart << 16) | triangleIndex;
            // Example: subPart 2 and triangleIndex 5 give (2 << 16) | 5 = 131077; indices outside
            // objConsts or with another mesh hash are rejected.
            if (indxObj < 0 || indxObj >= instRegular.objConsts.Length || instRegular.objConsts[indxObj].mesh_hash != mesh_hash)
                return;
            var dMin = bvh.unQuantize(ref node.aabbMin) - min;
            var dMax = bvh.unQuantize(ref node.aabbMax) - max;
            for (int i = 0; i < 3; i++) {
                // Both corners must be within epsilon on each axis. Example: epsilon 0.02, stored
                // min.x 1.00 and leaf min.x 1.03 give an offset of 0.03, so the leaf is rejected.
                if (Math.Abs(dMin[i]) > epsilon[i] || Math.Abs(dMax[i]) > epsilon[i])
                    return;
            }
            var delta = dMin.sqrMagnitude + dMax.sqrMagnitude;
            // The smaller squared offset wins; on a tie the leaf visited first is kept.
            if (objIndx == -1 || delta < objIndxDelta) {
                objIndx = indxObj;
                objIndxDelta = delta;
            }
        }
    }

    /// <summary>
    /// Shared search for both entry points; restoreModel adds the containment check and the
    /// tentative bind-id swap before the BVH search.
    /// </summary>
    private bool restoreClashEntity(Clash clash, bool B, InstanceCadPartRegular instRegular, bool restoreModel, ulong sceneBindUniqueId, float clearance) {
        RestoreClashSearch context = new()
        {
            instRegular = instRegular
        };
        Evvirel.Clashes.SClashAABB aabb = B ?
                clash.internal_body.aabbs.B :
                clash.internal_body.aabbs.A;
        context.bvh = context.instRegular.cadPart.tree;
        // The stored world center is made relative to the instance's sceneCenterD, so the box and
        // the BVH nodes are compared in the same frame.
        Vector3 center = (aabb.center - context.instRegular.sceneCenterD).toUnity2();
        Vector3 size = aabb.size.ToV3();

        var half_size = size * 0.5f;
        context.min = center - half_size;
        context.max = center + half_size;
        context.mesh_hash = aabb.mesh_hash;

        // Four times the BVH's QuantizationInv is combined with the size-scaled tolerance, and the
        // same value pads sizeBox below.
        var inflate = context.bvh.QuantizationInv * 4;
        context.epsilon = size * ralveto.Utils.GlobalConfig.GetRestoreClashEntityAccuracy();
        context.epsilon = context.epsilon.max(ref inflate);
        if (restoreModel)
        {
            Vector3 sizeBox = size + 2 * context.epsilon + 2 * inflate;
            if (!checkBoxClashEntity(context.instRegular, in center, sizeBox, clearance, clash.GetCenter(sceneBindUniqueId)))
            {
                return false;
            }
            // The candidate bind id is tried on the clash; if Geometry resolves exactly one
            // entity, the clash keeps it and true is returned. Otherwise the slots are cleared and
            // the old id is put back before the BVH search.
            ulong backup;
            if (B) {
                backup = clash.internal_body.sceneBindUniqueIdB;
                clash.internal_body.sceneBindUniqueIdB = sceneBindUniqueId;
            }
            else {
                backup = clash.internal_body.sceneBindUniqueIdA;
                clash.internal_body.sceneBindUniqueIdA = sceneBindUniqueId;
            }
            if (clash.Geometry(B, (List<ralveto.Project.Props5.EntityID>)null) == 1) {
                return true;
            }
            clash.ClearEntitySlots();
            if (B) {
                clash.internal_body.sceneBindUniqueIdB = backup;
            }
            else {
                clash.internal_body.sceneBindUniqueIdA = backup;
            }
        }

        // Reset before the search; states come from the same side as the stored AABB.
        context.objIndx = -1;
        context.objIndxDelta = 0f;
        context.states = context.instRegular.clashesData.treeStates[B ? 1 : 0];
        // Only nodes overlapping the center are visited. The stored min, max, mesh_hash and
        // epsilon drive the matching inside CheckLeaf.
        context.bvh.reportAabbOverlappingNodex(new QuantizedBvh.NodeCallback(context.CheckLeaf), center);

        if (context.objIndx != -1) {
            ralveto.Project.Props5.DBConnection dbc = context.instRegular.dbc;
            // objConsts index is mapped to an entity index, and the first object is taken as the
            // index PreviousSetBit returns in firstObjectStates.
            int currModel_indx = dbc.objectToEntityMap[context.objIndx];
            int prevModel_indx = dbc.firstObjectStates.PreviousSetBit(currModel_indx);
            var entity1 = new ralveto.Project.Props5.EntityID(dbc.EntitiesFactoryId, currModel_indx, 0);
            // The geometry id is written before the first-object lookup and stays written if that
            // second lookup fails and false is returned.
            if (treeModelSceneImpl.getSelectionStorageItemLIIL(entity1, out var item1)) {
                if (B) {
                    clash.internal_body.geometryB_evvirel_id = (ulong)item1.entity_id;
                }
                else {
                    clash.internal_body.geometryA_evvirel_id = (ulong)item1.entity_id;
                }
                var entity2 = new ralveto.Project.Props5.EntityID(dbc.EntitiesFactoryId, prevModel_indx, 0);
                if (treeModelSceneImpl.getSelectionStorageItemLIIL(entity2, out var item2)) {
                    if (B) {
                        clash.internal_body.firstObjectB_evvirel_id = (ulong)item2.entity_id;
                    }
                    else {
                        clash.internal_body.firstObjectA_evvirel_id = (ulong)item2.entity_id;
                    }
                    // In restore-model mode the candidate bind id, put back after the failed
                    // Geometry check, is set again now that the match succeeded.
                    if (restoreModel) {
                        if (B) {
                            clash.internal_body.sceneBindUniqueIdB = sceneBindUniqueId;
                        }
                        else {
                            clash.internal_body.sceneBindUniqueIdA = sceneBindUniqueId;
                        }
                    }
                    return true;
                }
            }
        }
        return false;
    }
}
