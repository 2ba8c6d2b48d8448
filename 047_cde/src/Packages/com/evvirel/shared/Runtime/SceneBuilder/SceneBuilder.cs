using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using aux;
using amazon.lib;
using vim;
using ralveto;
using static ralveto.Project;
using System.Collections.Concurrent;
using static UnityEngine.UI.GridLayoutGroup;
using Debug = UnityEngine.Debug;
using UnityEngine;
using Unity.Collections;
using Evvirel.Clashes;
using vim.SearchProto;

using Newtonsoft.Json;
using System.Runtime.InteropServices.WindowsRuntime;
using JetBrains.Annotations;
using UnityEngine.Localization.Settings;
using static SceneBuilder;
using ralveto.ProjectExtensions.CadParts;
using com.evvirel.shared.Runtime;
using Vector3 = UnityEngine.Vector3;


    public sealed partial class SceneBuilder
    {
        public partial class ClashNarrowPhaseItem
        {
            public bool TestExecPointCloud(in Vector3 tolerance, int testType, ObjID objIdPC, ObjID objIdRegular, out List<ContactPoint> contactPoints, bool printMatrices)
            {
                contactPoints = new List<ContactPoint>();
                if (!objIdPC.IsValid || !objIdRegular.IsValid)
                {
                    Log.Write($"ClashNarrowPhaseItem.Exec: invalid objects - skip");
                    return false;
                }
                if (!THIS.GetObjPointCloudAccess(objIdPC, out var oa))
                {
                    Log.Write($"ClashNarrowPhaseItem.Exec: objIdPC not point cloud - skip");
                    return false;
                }
                if (!THIS.GetObjRegularAccess(objIdRegular, out var ob))
                {
                    Log.Write($"ClashNarrowPhaseItem.Exec: objIdRegular not regular - skip");
                    return false;
                }

                bool result = false;

                // The native session opened here must be paired with nativeClose below; every
                // early return above happens before it opens.
                THIS.clashDetectInit();
                nativeCreate(-1);

                nativeAssignParams(in tolerance, testType);

                int FragmentIndexPC = oa.indxFragment;
                FragmentPointCloud fragmentPC = oa.instanceCadPart.cadPart.fragments[FragmentIndexPC] as FragmentPointCloud;

                {
                    var node = new PointCloudTree.Node(fragmentPC.def.node_address);
                    oa.instanceCadPart.cadPart.tree.getNodeAABB(node, out var minPointNode, out var maxPointNode);
                    var pointCloudTransform = oa.instanceCadPart.transform_collision;

                    var m = Matrix4x4.identity;
                    assignTransform(0, pointCloudTransform, m, 0, out var pointCloudTransform2);

                    if (printMatrices)
                    {
                        var pc_m = oa.instanceCadPart.cadPart.tree.m_AabbMin;
                        var pc_M = oa.instanceCadPart.cadPart.tree.m_AabbMax;
                        var pc_t = EntitiesFactoryCad.TransformMinMax(pc_m, pc_M, pointCloudTransform.toUnity2());
                        Log.Write(m.ToString("f6"));

                        EntitiesFactoryCad.LogAABB(1, pc_t.min, pc_t.max, true, $"pc tree");
                    }

                    ObjectMem odef = ob.instanceCadPart.cadPart.getObject(objIdRegular.IndxObj);
                    assignTransform(1, ob.instanceCadPart.transform_collision, odef.matrix, 0, out var objTransform2);
                    if (printMatrices)
                    {
                        Log.Write(odef.matrix.ToString("f6"));
                    }

                    var axyz = EntitiesFactoryCad.TransformMinMax(minPointNode, maxPointNode, pointCloudTransform.toUnity2());

                    EntitiesFactoryCad.LogAABB(1, axyz.min, axyz.max, true, $"pc_node {node.AbsLevel}.{node.Index}");

                    if (odef.tree_index >= 0)
                    {
                        QuantizedBvh qbvh = ob.instanceCadPart.cadPart.tree;
                        QuantizedBvh.Node qq = qbvh.m_quantizedContiguousNodes[odef.tree_index];
                        Vector3 mind = qbvh.unQuantize(ref qq.aabbMin), maxd = qbvh.unQuantize(ref qq.aabbMax);
                        var xyz = EntitiesFactoryCad.TransformMinMax(mind, maxd, ob.instanceCadPart.transform_collision.toUnity2());
                        EntitiesFactoryCad.LogAABB(1, xyz.min, xyz.max, true, $"obj #{odef.tree_index}");
                    }

                    var attrs = oa.instanceCadPart.cadPart.sceneDef.point_cloud_js.pointAttributes;
                    
                    // Bytes per point are summed from the layout attributes: XYZ float is 12, RGB
                    // is 4 (padded from 3) and intensity is 2, so XYZ plus RGB gives 16. Any other
                    // attribute aborts with an exception, because a wrong stride would misread
                    // every point.
                    int pointSize = 0;
                    foreach (var a in attrs)
                    {
                        if (a == vim.PointCloudJS.PointAttribute.POSITION_CARTESIAN)
                        {
                            pointSize += 12;
                        }
                        else if (a == vim.PointCloudJS.PointAttribute.COLOR_PACKED)
                        {
                            pointSize += 4;
                        }
                        else if (a == vim.PointCloudJS.PointAttribute.INTENSITY)
                        {
                            pointSize += 2;
                        }
                        else
                        {
                            throw new Exception($"Unknown fragment PointAttribute {a}");
                        }
                    }
                    float pcs = SettingsServiceBase.Instance.CurrentSettings.PointCloudSizeAdoptedForGraphicAPI;
                    var scale = oa.instanceCadPart.matrix.lossyScale;
                    var maxAbs = scale.MaxAbs();
                    // Point size is divided by the largest absolute instance scale, so the size
                    // stays constant in world units; a zero scale leaves it unchanged.
                    if (maxAbs > 0)
                        pcs /= maxAbs;

                    // Depth is counted relative to the instance highlight level and clamped at 0,
                    // so a node above that level is treated as level 0.
                    int level = ((node.IsRoot) ? 0 : node.Level + 1) - oa.instanceCadPart.GetHighlightLevel();
                    if (level < 0)
                        level = 0;

                    using (var fmPoint = THIS.fileMapManager.Use(oa.instanceCadPart.cadPart.getEntryFullFileName(fragmentPC.def.storage.blob_index)))
                    {
                        if (fmPoint != null)
                        {
                            if (nativeAssignPCData(0, fmPoint, fragmentPC,
                                                in minPointNode, in maxPointNode,
                                                pointSize,
                                                pcs,
                                                oa.instanceCadPart.cadPart.tree.scale,
                                                in pointCloudTransform2,
                                                level))
                            {
                                var fragments = odef.fragment_count;
                                // The loop stops at the first fragment that assigns successfully,
                                // so contacts come from that fragment only.
                                for (int i = 0; i < fragments && !result; i++)
                                {
                                    var fragment = ob.instanceCadPart.cadPart.fragments[odef.fragment_index + i] as FragmentMem;

                                    using (var fmElem = THIS.fileMapManager.Use(ob.instanceCadPart.cadPart.getEntryFullFileName(fragment.def.storage.blob_index)))
                                    {
                                        if (fmElem != null)
                                        {
                                            if (nativeAssignData(1, fmElem, fragment.def, in objTransform2))
                                            {
                                                var num_points = nativeExec();
                                                for (int p = 0; p < num_points; p++)
                                                {
                                                    ContactPoint cp = new();
                                                    if (nativeGetResult(p, out cp))
                                                    {
                                                        contactPoints.Add(cp);
                                                    }
                                                }
                                                // Success means a native test ran, even if it
                                                // reported no contacts.
                                                result = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

                nativeClose();

                return result;
            }

            static bool useQuat = false;
            static bool useMatrix_d = true;
            static object dbgTransformLocker = new();

            void ComputeBulletTransform(out Vector3d matrixScale_, out Matrix4x4 trans2_, ref TransformArgs a)
            {
                trans2_ = a.linkTransform.ToMatrix4(true).toUnity2() * a.objMatrix;

                var m = GetMatToBulletCS();            
                // The matrix is conjugated by the conversion matrix so it is expressed in the
                // collision library's coordinate system.
                trans2_ = m.transpose * trans2_ * m;                                

                var s = trans2_.lossyScale;                
                s.MakeAbs();
                matrixScale_ = new Vector3d(s.x, s.y, s.z);                
                // Scale is divided out of the matrix and returned separately, leaving only
                // rotation and translation; a zero scale axis would divide by zero.
                trans2_ = trans2_.MakeRotationScaled(new Vector3(1f / s.x, 1f / s.y, 1f / s.z));
            }

            void ComputeBulletTransformD(out Vector3d matrixScale_, out Matrix4x4d trans2_, ref TransformArgs a)
            {
                var m_link = Matrix4x4d.FromTransform(ref a.linkTransform);
                var m_obj = a.objMatrix.ToMatrix4x4d();

                var m = m_link * m_obj;

                var m1 = GetMatToBulletCS_d();
                trans2_ = m1.transpose * m * m1;
                var scale2 = trans2_.Scale;                
                
                matrixScale_ = new Vector3d(scale2.x, scale2.y, scale2.z);
                var scale3 = new Vector3d(1.0f / scale2.x, 1.0f / scale2.y, 1.0f / scale2.z);
                trans2_ = trans2_.MakeRotationScaled(ref scale3);
            }


            [StructLayout(LayoutKind.Auto)]
            internal struct TransformArgs
            {
                public Transform_d linkTransform;
                public Matrix4x4 objMatrix;                
                public ClashNarrowPhaseItem owner;
            }

            int maxContacts = 1;

            public struct ContactPoint
            {
                public double distance;
                public Vector3d worldPos0, worldPos1;
                public int triIndex0, triIndex1;
                public Vector3[] tri0, tri1;

                public TestTypeEnum contactType;
                public bool aboveBelowFound;
                public double minMaxA, minMaxB;
            }
        }

        public struct ClashesPair
        {
            public delegate bool ContactFilterFunc(in Vector3d v);
            public ObjID objA, objB;

            public int treeIndxA, treeIndxB;
            public bool IsPointCloud { get; private set; }
            public bool IsPointCloudTest => NodeIndexB >= 0;
            public int NodeIndexB { get; private set; }

            //last contact
            public Vector3d center;

            //cluster
            public List<Vector3d> contacts;
            /// <summary>
            /// The last contact is stored in center, so the count is always at least 1 even when
            /// contacts is null.
            /// </summary>
            public int NumContacts { get => 1 + (contacts?.Count ?? 0); }

            public TestTypeEnum contactType;

            public bool IsValid => objA.IsValid && objB.IsValid;

            /// <summary>
            /// Merges other's center and cluster into this pair's contacts and returns how many
            /// points the filter rejected; a null filter accepts every point.
            /// </summary>
            public int AppendPair(in ClashesPair other, ContactFilterFunc contactFilterFunc)
            {
                int result = 0;

                if (contacts == null) contacts = new List<Vector3d>();
                if (contactFilterFunc == null || contactFilterFunc(in other.center))
                    contacts.Add(other.center);
                else
                    result++;

                if (other.contacts != null)
                    foreach (var ctct in other.contacts)
                        if (contactFilterFunc == null || contactFilterFunc(in ctct))
                            contacts.Add(ctct);
                        else
                            result++;

                return result;
            }

            /// <summary>
            /// Tests whether the clash center or any of its contacts lies inside the B node box;
            /// any pair whose B is not a regular instance returns true.
            /// </summary>
            public bool IsExistingPointInBox(Evvirel.Clashes.ClashesAPI.Clash clash)
            {
                if (THIS.instanceCadParts[objB.IndxInstanceCadPart] is InstanceCadPartRegular iar)
                {
                    var qbvh = iar.cadPart.tree;
                    var node = qbvh.m_quantizedContiguousNodes[this.NodeIndexB];
                    Vector3 mind = qbvh.unQuantize(ref node.aabbMin), maxd = qbvh.unQuantize(ref node.aabbMax);

                    Vector3 center = clash.Center;
                    if (Extension.PointInBox(in center, in mind, in maxd)) return true;

                    if (clash.Contacts != null)
                        foreach (Vector3 v in clash.Contacts)
                            if (Extension.PointInBox(in v, in mind, in maxd))
                                return true;

                    return false;
                }

                return true;
            }


            public Props5.EntityID Head(bool B)
            {
                var iiProp = B ? this.objB : this.objA;
                if (!iiProp.IsValid)
                    return Props5.EntityID.Invalid;

                var instanceCadPart = THIS.instanceCadParts[iiProp.IndxInstanceCadPart];
                if (instanceCadPart is InstanceCadPartPointCloud ipc)
                    return ipc.entityID;

                return instanceCadPart.dbc.entityFactoryParent;
            }

            public Props5.EntityID Geometry(bool B)
            {
                var iiProp = B ? this.objB : this.objA;
                if (!iiProp.IsValid)
                    return Props5.EntityID.Invalid;

                var instanceCadPart = THIS.instanceCadParts[iiProp.IndxInstanceCadPart];
                if (instanceCadPart is InstanceCadPartPointCloud ipc)
                    return ipc.entityID;

                return new Props5.EntityID(instanceCadPart.dbc.EntitiesFactoryId, instanceCadPart.dbc.objectToEntityMap[iiProp.IndxObj]);
            }

            public Props5.EntityID FirstObject(bool B)
            {
                var iiProp = B ? this.objB : this.objA;
                if (!iiProp.IsValid)
                    return Props5.EntityID.Invalid;

                var instanceCadPart = THIS.instanceCadParts[iiProp.IndxInstanceCadPart];
                if (instanceCadPart is InstanceCadPartPointCloud ipc)
                    return ipc.entityID;

                // Walks back to the nearest set bit at or before this entity, which marks the
                // first object of the group that contains it.
                int first_object_id = instanceCadPart.dbc.firstObjectStates.PreviousSetBit(instanceCadPart.dbc.objectToEntityMap[iiProp.IndxObj]);
                return new Props5.EntityID(instanceCadPart.dbc.EntitiesFactoryId, first_object_id);
            }

            private Evvirel.Clashes.SClashAABB GetAABB(ObjID obj, int treeIndx)
            {
                Evvirel.Clashes.SClashAABB result = new();

                // An invalid, non-regular or undrawable object yields a default, zero-sized box.
                if (obj.IsValid && THIS.instanceCadParts[obj.IndxInstanceCadPart] is InstanceCadPartRegular icp && icp.AccessibleDraw)
                {
                    var qbvh = icp.cadPart.tree;
                    var node = qbvh.m_quantizedContiguousNodes[treeIndx];
                    Vector3 mm = qbvh.unQuantize(ref node.aabbMin), MM = qbvh.unQuantize(ref node.aabbMax);

                    Vector3 c = (MM + mm) * .5f,
                        s = (MM - mm);

                    // The box is stored relative to the scene center, so the scene center is added
                    // back to give absolute coordinates in double precision.
                    result.center = TypeHelperShared.ToVimVector3d(c) + icp.sceneCenterD;
                    result.size = TypeHelperShared.ToMrkrV3(s);
                    result.mesh_hash = icp.objConsts[obj.IndxObj].mesh_hash;
                }

                return result;
            }

            public Evvirel.Clashes.SClashAABBs GetAABBs()
            {
                return new Evvirel.Clashes.SClashAABBs
                {
                    A = GetAABB(this.objA, this.treeIndxA),
                    B = GetAABB(this.objB, this.treeIndxB)
                };
            }

            public bool IsRestoreRequiredClash { set; get; }
            public bool IsNewOrReopenRequiredClash { set; get; }

            /// <summary>
            /// Fills the ids from the selection storage; on a false return, any id already written
            /// may be partly filled, so callers should check the result.
            /// </summary>
            public bool GetEvvirelIDs(bool B,
                out long sceneBindUniqueId,
                out long geometryEvvirelId,
                out long firstObjectEvvirelId)
            {
                sceneBindUniqueId = 0;
                geometryEvvirelId = 0;
                firstObjectEvvirelId = 0;

                var geomId = this.Geometry(B);
                if (!geomId.IsValid) return false;

                if (!THIS.treeModelSceneImpl.getSelectionStorageItemLIIL(geomId, out SelectionStorageItemLIIL selectionStorageItemGeom)) return false;

                sceneBindUniqueId = selectionStorageItemGeom.sceneBindUniqueId;
                geometryEvvirelId = selectionStorageItemGeom.entity_id;

                geomId = this.FirstObject(B);
                if (!geomId.IsValid) return false;

                if (!THIS.treeModelSceneImpl.getSelectionStorageItemLIIL(geomId, out SelectionStorageItemLIIL selectionStorageItemFirstObject)) return false;
                firstObjectEvvirelId = selectionStorageItemFirstObject.entity_id;

                return true;
            }
            public string Name { get => THIS.treeModelSceneImpl.GetEvvirelName(Head(false), "Unknown") + ":" + THIS.treeModelSceneImpl.GetEvvirelName(FirstObject(false), "Unknown") + " vs " + THIS.treeModelSceneImpl.GetEvvirelName(Head(true), "Unknown") + ":" + THIS.treeModelSceneImpl.GetEvvirelName(FirstObject(true), "Unknown"); }

            /// <summary>
            /// Swaps only the objects and tree indices; NodeIndexB, the contacts and the flags stay
            /// with their sides.
            /// </summary>
            public void Swap()
            {
                var t = objB; objB = objA; objA = t;
                var t2 = treeIndxB; treeIndxB = treeIndxA; treeIndxA = t2;
            }

            public ClashesPair(ObjID objA, int treeIndxA, ObjID objB, int treeIndxB, bool isPointCloud = false, int nodeIndexB = -1)
            {
                this.objA = objA;
                this.treeIndxA = treeIndxA;
                this.objB = objB;
                this.treeIndxB = treeIndxB;
                this.contactType = TestTypeEnum.Hard;
                this.center = default;
                this.contacts = null;
                this.IsPointCloud = isPointCloud;
                this.NodeIndexB = nodeIndexB;
                this.IsRestoreRequiredClash = false;
                this.IsNewOrReopenRequiredClash = false;                
            }

            public override string ToString()
            {
                return objA.ToString() + "<->" + objB;
            }
        }

        public struct RestoreClashItem : IEquatable<RestoreClashItem>
        {
            public ulong SceneBindUniqueId;
            public ulong GeometryEvvirelId;
            public ulong FirstObjectEvvirelId;

            public bool Equals(RestoreClashItem other)
            {
                return
                    other.SceneBindUniqueId == SceneBindUniqueId &&
                    other.GeometryEvvirelId == GeometryEvvirelId &&
                    other.FirstObjectEvvirelId == FirstObjectEvvirelId;
            }

            public override int GetHashCode()
            {
                // FNV-1a style hash over the three 64-bit ids, each split into low and high 32-bit
                // halves, so all 192 bits affect the result; it must stay consistent with Equals,
                // which compares the same three fields.
                return
                    (int)((((((unchecked(2166136261 * 16777619) ^ (uint)(SceneBindUniqueId & 0xFFFFFFFF)) * 16777619 ^ (uint)(SceneBindUniqueId >> 32 & 0xFFFFFFFF)) * 16777619 ^ (uint)(GeometryEvvirelId & 0xFFFFFFFF)) * 16777619 ^ (uint)(GeometryEvvirelId >> 32 & 0xFFFFFFFF)) * 16777619 ^ (uint)(FirstObjectEvvirelId & 0xFFFFFFFF)) * 16777619 ^ (uint)(FirstObjectEvvirelId >> 32 & 0xFFFFFFFF));
            }

            public bool TryRestoreTo(Evvirel.Clashes.ClashesAPI.Clash clash, bool B)
            {
                // A zero scene binding id means no identity was captured, so the clash is left
                // untouched.
                if (SceneBindUniqueId == 0) return false;

                if (B)
                {
                    clash.internal_body.sceneBindUniqueIdB = SceneBindUniqueId;
                    clash.internal_body.geometryB_evvirel_id = GeometryEvvirelId;
                    clash.internal_body.firstObjectB_evvirel_id = FirstObjectEvvirelId;
                }
                else
                {
                    clash.internal_body.sceneBindUniqueIdA = SceneBindUniqueId;
                    clash.internal_body.geometryA_evvirel_id = GeometryEvvirelId;
                    clash.internal_body.firstObjectA_evvirel_id = FirstObjectEvvirelId;
                }

                return true;
            }

            public RestoreClashItem(Evvirel.Clashes.ClashesAPI.Clash clash, bool B) :
                this(B ? clash.internal_body.sceneBindUniqueIdB : clash.internal_body.sceneBindUniqueIdA, B ? clash.internal_body.geometryB_evvirel_id : clash.internal_body.geometryA_evvirel_id, B ? clash.internal_body.firstObjectB_evvirel_id : clash.internal_body.firstObjectA_evvirel_id)
            { }

            public RestoreClashItem(ulong sceneBindUniqueId, ulong geometryEvvirelId, ulong firstObjectEvvirelId)
            {
                SceneBindUniqueId = sceneBindUniqueId;
                GeometryEvvirelId = geometryEvvirelId;
                FirstObjectEvvirelId = firstObjectEvvirelId;
            }
        }

        public class SceneTransformInfo : IFarScene
        {
            public bool isFar { get; set; }

            internal Transform_d transformCadCS;
            internal Vector3d offsetViewerCS; //add this value to radar objects positions 
            internal Vector3d sceneCenterViewerCS; //check objects in view-frustum in this point
            internal Vector3d sceneExtents; //check objects in view-frustum in area with this sizes
            internal bool invisible;
        }

        private class CadPartCacheItem
        {
            public ralveto.Project.CadPart cadPart;
            public FolderStorage3 storage;
        }

        public class TwoPlanes
        {
            public Vector3 n;
            public float d1, d2;

            public TwoPlanes Clone()
            {
                return new TwoPlanes() { n = this.n, d1 = this.d1, d2 = this.d2 };
            }
        };

        public class ClippingBox
        {
            public TwoPlanes[] planes;

            public ClippingBox()
            {
                planes = new TwoPlanes[3];
                planes[0] = new TwoPlanes();
                planes[1] = new TwoPlanes();
                planes[2] = new TwoPlanes();
            }

            /// <summary>
            /// The clone is deep: each plane pair is copied, so edits to the copy never reach the
            /// original.
            /// </summary>
            public ClippingBox Clone()
            {
                ClippingBox cb = new ClippingBox();
                for (int i = 0; i < cb.planes.Length; i++)
                {
                    cb.planes[i] = planes[i].Clone();
                }

                return cb;
            }
        };

        public class RenderAllMode : IDisposable
        {
            private SceneBuilder THIS;
            public RenderAllMode()
            {
                this.THIS = SceneBuilder.Instance;
                if (this.THIS == null)
                    return;

                // Acts as a nesting counter, so render-all mode stays on until every scope has
                // been disposed.
                lock (this.THIS)
                {
                    this.THIS.isRenderAll++;
                }
            }
            public void Dispose()
            {
                if (this.THIS == null)
                    return;

                lock (this.THIS)
                {
                    this.THIS.isRenderAll--;
                }
            }
        }

        private struct RenderList
        {
            public struct Item
            {
                public ObjID objId;
                public int fragment_offset;
                public int visible_color;
            }
            public List<Item> Items;

            public object BufLock;
            public List<Item> Buf;
            public bool BufChanged;

            public List<Item> ThreadItems;
            public List<Item> ThreadWorkItems;

            public int _LoadedCount;
            public int _NotLoadedCount;

            /// <summary>
            /// The cached counts are recomputed only after MainFromBuf sets them to -1; a fragment
            /// that loads in between is not seen until the next swap.
            /// </summary>
            public int LoadedCount()
            {
                if (this._LoadedCount < 0)
                {
                    int loaded = 0;
                    int notLoaded = 0;
                    for (int i = 0, n = Items.Count; i < n; i++)
                    {
                        var item = Items[i];

                        var fragment = (Fragment)null;

                        THIS.GetObjAccess(item.objId, out var mia, out var pca);
                        if (mia.IsValid)
                        {
                            if (mia.instanceCadPart.AccessibleDraw)
                                fragment = mia.instanceCadPart.ofragments[mia.Const.ofragment_index + item.fragment_offset];
                        }
                        else if (pca.IsValid && pca.instanceCadPart.AccessibleDraw)
                        {
                            fragment = pca.instanceCadPart.cadPart.fragments[pca.indxFragment];
                        }


                        if (fragment != null)
                        {
                            if (fragment.IsLoaded)
                                loaded++;
                            else
                                notLoaded++;
                        }
                    }
                    this._LoadedCount = loaded;
                    this._NotLoadedCount = notLoaded;
                }
                return this._LoadedCount;
            }
            /// <summary>
            /// The worker thread publishes its list by swapping it into Buf under the lock, with no
            /// copy, and reuses the old Buf as its next work list.
            /// </summary>
            public void ThreadToBuf()
            {
                lock (this.BufLock)
                {
                    var temp = this.ThreadItems;
                    var temp2 = this.Buf;
                    this.Buf = temp;
                    this.ThreadItems = temp2;
                    this.BufChanged = true;
                }
            }
            /// <summary>
            /// The main thread takes Buf only when a new list has been published and invalidates
            /// the loaded count, because the item set has changed.
            /// </summary>
            public void MainFromBuf()
            {
                lock (this.BufLock)
                {
                    if (this.BufChanged)
                    {
                        var temp = this.Items;
                        var temp2 = this.Buf;
                        this.Buf = temp;
                        this.Items = temp2;
                        this.BufChanged = false;
                        this._LoadedCount = -1;
                    }
                }
            }
        }

        private struct ScreenShot
        {
            public enum State
            {
                None,
                Interval,
                Request,
                ExistInterval,
                Exist,
            }
            public State state;

            public RenderTexture backupTexture;
            public int IntervalStart;
            public int Interval;

            public int RequestObjects;
            public int RequestObjectsStep;
            public int RequestObjectsAll;

            public bool Top;

            public bool ExistOrInterval => state == State.Exist || state == State.ExistInterval;

            public void UpdatePostEffectsByScreenShotState()
            {
                if (VRManagerShared.Active || ARManagerShared.Active)
                    return;

                var currentCamera = aux.UnityHelpersShared.Camera3d;
                if (currentCamera == null)
                    return;

                var tm = currentCamera.GetComponent<UnityStandardAssets.ImageEffects.ToneMapping>();
                if (tm && tm.enabled)
                {
                    // Eye adaptation is frozen while a screenshot exists or is in an interval, so
                    // exposure does not drift; otherwise it is re-enabled.
                    if (this.state == State.Exist ||
                        this.state == State.ExistInterval || this.state == State.Interval)
                    {
                        if (tm.AdaptationEnable)
                            tm.AdaptationEnable = false;
                    }
                    else
                    {
                        if (!tm.AdaptationEnable)
                            tm.AdaptationEnable = true;
                    }
                }
            }

            private bool PostEffectsEnabled
            {
                set
                {
                    SettingsServiceBase.Instance.CurrentSettings.ArePostEffectsEnabled.Value = value;
                }
            }
        }

        private struct UpdateData
        {
            #region FPS control

            // for dynamic fragments count more steady
            public const float FrameTime = 0.1f;
            public const float FrameTimeVR = 0.05f;

            public int FragmentsCount;
            public bool FragmentsChanged;
            public float FragmentsSpeed;

            public int FragmentsCount_save;
            public float FragmentsSpeed_save;

            public int FragmentsCompute(int n)
            {
                float smooth = 0.0f;
                float frame = FrameTime;
                if (VRManagerShared.Active)
                    frame = FrameTimeVR;

                float sk = 0.03f;
                // With a target frame rate the blend factor and smoothing interval both become one
                // frame's duration, for example 1/60 s, and the target frame time is never shorter
                // than that.
                if (UnityEngine.Application.targetFrameRate > 0)
                {
                    sk = 1.0f / UnityEngine.Application.targetFrameRate;
                    smooth = 1.0f / UnityEngine.Application.targetFrameRate;
                    if (frame < smooth) frame = smooth;
                }

                // Time spent on this frame's own work is subtracted, so the speed estimate
                // reflects only the time the fragments themselves took.
                var dt = DeltaTime() - workDeltaTime;
                // Frames no longer than the smoothing interval (plus 1%) give no usable timing, so
                // the speed estimate is reset instead of updated.
                if (dt > smooth * 1.01f)
                {
                    if (FragmentsSpeed == 0.0f)
                        FragmentsSpeed = FragmentsCount / dt;
                    else
                        FragmentsSpeed = FragmentsSpeed * (1.0f - sk) + FragmentsCount / dt * sk;

                    // FrameTime doubles as a 10% tolerance here: with frame 0.1 the budget is only
                    // retuned when dt falls outside 0.09..0.11 seconds.
                    if (dt < frame - FrameTime * frame || frame + FrameTime * frame < dt)
                    {
                        if (n >= FragmentsCount)
                        {
                            // Budget is the number of fragments the measured speed can draw in one
                            // target frame; k is at least 1 so drawing never stalls completely.
                            var k = (int)(frame * FragmentsSpeed);
                            if (k == 0) k = 1;
                            if (n > k)
                            {
                                // Growth is blended by sk rather than jumping to k. For example,
                                // with count 100, k 400 and sk 0.03, the result is
                                // 100*0.97+400*0.03+0.5 = 109.
                                k = (int)(FragmentsCount * (1.0f - sk) + k * sk + 0.5f);
                                // Rounding can leave k equal to the current count, so it is forced
                                // one higher to guarantee progress.
                                if (k == FragmentsCount)
                                    k = FragmentsCount + 1;
                                if (n > k)
                                    n = k;
                            }
                        }
                    }
                    else if (n > FragmentsCount)
                    {
                        n = FragmentsCount;
                    }
                }
                else
                {
                    // Zero speed makes the next timed frame seed FragmentsSpeed directly instead
                    // of blending with a stale value.
                    FragmentsSpeed = 0.0f;
                    if (n > FragmentsCount)
                    {
                        // Without timing data the count creeps toward the request by the blend
                        // factor sk, for example from 100 toward 1000 with sk 0.03 to 127.
                        int k = (int)(FragmentsCount * (1.0f - sk) + n * sk + 0.5f);
                        if (k == FragmentsCount)
                            k = FragmentsCount + 1;
                        if (n > k)
                            n = k;
                    }
                }
                return n;
            }

            public int FargmentsRendered;
            #endregion fps


            #region camera visibility

            public void FragmentsSave()
            {
                this.FragmentsCount_save = FragmentsCount;
                this.FragmentsSpeed_save = FragmentsSpeed;
            }

            public void FragmentsRestore()
            {
                FragmentsCount = FragmentsCount_save;
                FragmentsSpeed = FragmentsSpeed_save;
            }

            #endregion

            #region timer

            public void DoTimerTick()
            {
                // Masking to int.MaxValue keeps the tick value non-negative, so a negative
                // tickPrev can serve as the "not yet started" marker.
                int curTc = (Environment.TickCount) & int.MaxValue;

                if (tickPrev < 0)
                {
                    tickPrev = curTc;
                    this.deltaTime = Time.deltaTime;
                    return;
                }

                int clk = curTc  - tickPrev; //is in ms; count start from computer load
                tickPrev = curTc;

                float df = Time.deltaTime;
                // Only long Unity frames are replaced by the wall-clock interval; short frames
                // keep Time.deltaTime.
                if (df > 0.3f)//not trace first frame                                          
                {
                    // A negative difference means the masked tick counter wrapped past
                    // int.MaxValue; adding int.MaxValue restores the elapsed milliseconds.
                    if (clk < 0) clk += int.MaxValue;
                    // A zero interval is raised to 1 ms so deltaTime never becomes zero, since
                    // FragmentsCompute divides by it.
                    if (clk == 0) clk = 1;
                    this.deltaTime = clk * 0.001f;
                }
                else
                    this.deltaTime = df;
            }
            public float DeltaTime() { return deltaTime; }

            public bool IgnorePrevTick;
            public int tickPrev;
            public float deltaTime;
            public float workDeltaTime;
            public bool checkCameraEnable;

            #endregion
        }

        private partial class CycleBuf
        {
            static protected byte[] buffer = null;

            static public void Reset()
            {
                SceneBuilder.SceneBuilder_CycleBuf_Reset();
            }
            static public void Init(int bufSize)
            {
                buffer = new byte[bufSize];

                var orig = new CycleBuf_InitArgs
                {
                    buffer = buffer,
                    byteArray = byteArray,
                    vector2Array = vector2Array,
                    vector3Array = vector3Array,
                    vector4Array = vector4Array,
                    color32Array = color32Array,
                    intArray = intArray,
                    int2Array = int2Array
                };
                // The arguments are pinned only for the duration of the native init call and are
                // freed immediately afterward.
                var h = SceneBuilder.GCHandleAlloc(orig);
                {
                    SceneBuilder.SceneBuilder_CycleBuf_Init(SceneBuilder.GCHandleAddr(h));
                }
                h.Free();
            }


            static public void Clear()
            {
                lock (loc)
                {
                    buffer = null;
                }
            }

            static public void Info(out int all_used, out int count_used, out int all_free, out int max_free)
            {
                all_used = 0;
                count_used = 0;
                all_free = 0;
                max_free = 0;
                lock (loc)
                {
                    SceneBuilder.SceneBuilder_CycleBuf_Info(ref all_used, ref count_used, ref all_free, ref max_free);
                }
            }
        }
    }
