/*
 * Exports the model items of one Navisworks scene into entity, mesh and node-data storage.
 * ExportModelItem opens an entity and a transform level for an item, and DoneEntity closes both,
 * so the caller must pair the two calls while walking the tree. Items that share an instance hash
 * code reuse earlier work. The first such item builds a GeometryInstanceCollection that holds the
 * exported meshes, skins and fragments. Later items either point a node instance at existing node
 * data or, for a new skin or offset, add node data that reuses the same meshes. A stack of
 * local-to-world matrices, seeded from the scene's own transform, supplies the inverse that brings
 * geometry into local space.
 */
using amazon.lib;
using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using vim;
using vimexp;
using Matrix4 = ralveto.Matrix4;

namespace Evvirel
{
    public class NavisworksScene : vimexp.Scene
    {
        /// <summary>
        /// One placement of shared meshes: the skin to draw with and the geometry's offset
        /// transform.
        /// </summary>
        public readonly struct GeometryInstance
        {
            public readonly int SkinId;
            public readonly Transform_d GeometryTransform;

            public GeometryInstance(int skinId, Transform_d geometryTransform)
            {
                SkinId = skinId;
                GeometryTransform = geometryTransform;
            }
        }

        public readonly struct GeometryAppearance : IEquatable<GeometryAppearance>
        {
            /// <summary>
            /// 0xAABBGGRR
            /// </summary>
            private readonly uint _rgba;

            public GeometryAppearance(Autodesk.Navisworks.Api.Color color, double transparency)
            {
                // Each channel is scaled to 0-255 and truncated; for example, R=1, G=0.5, B=0 and
                // transparency 0.25 give 0x3F007FFF.
                _rgba = (uint)(color.R * 255) & 0xFFu |
                        ((uint)(color.G * 255) & 0xFFu) << 8 |
                        ((uint)(color.B * 255) & 0xFFu) << 16 |
                        ((uint)(transparency * 255) & 0xFFu) << 24;
            }


            /// <summary>
            /// Appearances are equal when their packed values match, so colors that differ by less
            /// than one step of 1/255 share a key.
            /// </summary>
            public bool Equals(GeometryAppearance other)
            {
                return _rgba == other._rgba;
            }


            public override int GetHashCode()
            {
                return (int)_rgba;
            }
        }

        /// <summary>
        /// Cache shared by every item with the same InstanceHashCode. It remembers the meshes
        /// exported once, the skins made for them, and the node data for each distinct skin and
        /// offset.
        /// </summary>
        public class GeometryInstanceCollection
        {
            /// <summary>
            /// Pairs each distinct placement with the node data made for it;
            /// FindNodeDataIdByInstance searches it linearly.
            /// </summary>
            private readonly List<(GeometryInstance geometryInstance, int nodeDataId)> _instances =
                new List<(GeometryInstance, int)>();

            /// <summary>
            /// Used only when render appearance is off; maps each packed color to the skin built
            /// for it.
            /// </summary>
            public readonly Dictionary<GeometryAppearance, int> SkinsByAppearance =
                new Dictionary<GeometryAppearance, int>();

            public Autodesk.Navisworks.Api.Interop.ComApi.InwNodeFragsColl Fragments;
            /// <summary>
            /// Starts at 1 and is passed to ProcessMesh as the current buffer count; ProcessMesh
            /// writes the next value back into it.
            /// </summary>
            public int PrevInstFragIdx = 1;
            public Transform_d ModelItemTransform { get; }

            public Vector3d MeshOffset;
            public int MeshId;
            public int MeshCount;

            /// <summary>
            /// RenderSkinId is the single skin used when render appearance is on. MeshIsExported
            /// marks that MeshId, MeshCount and MeshOffset have been filled.
            /// </summary>
            public int RenderSkinId;
            public bool MeshIsExported;

            public GeometryInstanceCollection(Autodesk.Navisworks.Api.Transform3D transform)
            {
                ModelItemTransform = Utils.GetTransform(transform);
            }

            public void AddInstance(GeometryInstance inst, int nodeDataId)
            {
                _instances.Add((inst, nodeDataId));
            }

            public bool FindNodeDataIdByInstance(GeometryInstance inst, out int nodeDataId)
            {
                var idx = _instances.FindIndex(item => IsInstancesEqual(item.geometryInstance, inst));
                if (idx >= 0)
                {
                    nodeDataId = _instances[idx].nodeDataId;
                    return true;
                }

                nodeDataId = -1;
                return false;
            }

            internal static bool IsInstancesEqual(GeometryInstance left, GeometryInstance right)
            {
                // Transforms match within a 1e-9 tolerance, so tiny floating-point drift still
                // reuses existing node data.
                return left.SkinId.Equals(right.SkinId) &&
                       left.GeometryTransform.Equals(right.GeometryTransform, 1e-9);
            }
        }

        /// <summary>
        /// Cached per instance hash. It holds the collection when geometry was exported, and
        /// otherwise the id of transform-only node data.
        /// </summary>
        private readonly struct InstanceDescriptor
        {
            public readonly GeometryInstanceCollection GeometryInstanceCollection;
            public readonly int NodeDataId;

            public InstanceDescriptor(GeometryInstanceCollection geometryInstanceCollection)
            {
                GeometryInstanceCollection = geometryInstanceCollection;
                NodeDataId = 0;
            }

            public InstanceDescriptor(int nodeDataId)
            {
                GeometryInstanceCollection = null;
                NodeDataId = nodeDataId;
            }
        }

        private readonly MeshExport _meshExport;
        private readonly NavisworksExportOptions _options;

        private readonly Dictionary<int, InstanceDescriptor> _instanceByHashcode =
            new Dictionary<int, InstanceDescriptor>();

        private readonly Matrix4 _localToWorldTransform;
        private Stack<Matrix4> _localToWorldTransformHierarchy;
        private NavisworksEntityExport _entityExport;

        private Matrix4 CurrentWorldToLocalTransform { get; set; }

        /// <summary>
        /// Created on first use and seeded with the scene's own local-to-world matrix, so item
        /// transforms are composed on top of the scene's placement.
        /// </summary>
        private Stack<Matrix4> LocalToWorldTransformHierarchy
        {
            get
            {
                if (_localToWorldTransformHierarchy == null)
                {
                    _localToWorldTransformHierarchy = new Stack<Matrix4>();
                    _localToWorldTransformHierarchy.Push(_localToWorldTransform);
                }

                return _localToWorldTransformHierarchy;
            }
        }

        private string sceneName = "Unknown";
        public override string SceneName => sceneName;

        private string displayName = "Unknown";
        public override string DisplayName => displayName;

        /// <summary>
        /// Names over 16 characters are cut to their first 14 plus an ellipsis; for example, a
        /// 20-character name becomes "[" + 14 characters + "...] : ".
        /// </summary>
        internal void SetSceneUIName(string name)
        {
            sceneName = name;
            if (sceneName.Length > 16)
            {
                displayName = "[" + sceneName.Substring(0, 14) + "...] : ";
            }
            else
            {
                displayName = "[" + sceneName + "] : ";
            }
        }


        public NavisworksScene(Project.SceneStorageDesc sc, ModelItem mi, NavisworksScene parent,
            NavisworksExportOptions optionsProvider, NwUnitInfo unitInfo) : base(sc, unitInfo)
        {
            SceneType sceneType = ClashUtils.GetModelType(mi);

            _options = optionsProvider;
            _entityExport = new NavisworksEntityExport(sc.EntityStorage,
                sceneType,
                optionsProvider.RenderAppearance,
                optionsProvider.AlternativeEvvirelIdForIfc,
                unitInfo
            );

            _meshExport = new MeshExport(this, _options);

            SetSceneUIName(sc.node.DisplayName);

            // Puts the item's matrix first in the product with the parent scene's local-to-world
            // matrix, the same order PushTransform uses.
            _localToWorldTransform = Utils.Transform3D_To_Matrix4(mi.Transform) * parent?._localToWorldTransform;
        }

        private void AddGeometryInstance(GeometryInstanceCollection instanceCollection, GeometryInstance inst, out int nodeDataId)
        {
            // Node data is added only for a skin and offset not yet seen in this collection;
            // otherwise the existing id comes back through the out parameter.
            if (!instanceCollection.FindNodeDataIdByInstance(inst, out nodeDataId))
            {
                var nodeData = new NodeData
                {
                    meshId = instanceCollection.MeshId,
                    meshCount = instanceCollection.MeshCount,

                    skinId = inst.SkinId,

                    geometryTransform = inst.GeometryTransform,
                    transform =  instanceCollection.ModelItemTransform,
                };

                AddNodeData(nodeData, out nodeDataId);
                instanceCollection.AddInstance(inst, nodeDataId);
            }
        }

        private bool ExportGeometry(ModelGeometry geometry, GeometryInstanceCollection geometryInstanceCollection, Matrix4 worldToLocalTransform, out int nodeDataId)
        {
            long time = ExportStats.TimeStamp;

            // Stays 0 on any failure; callers treat 0 as no geometry node.
            nodeDataId = 0;
            try
            {
                GeometryAppearance geometryAppearance;
                bool needMaterial;
                int skinId;

                // Meshes are exported only for the first item of an instance; later items reuse
                // MeshId and MeshCount.
                bool needMesh = !geometryInstanceCollection.MeshIsExported;


                // With render appearance on, one skin serves the whole collection and is built
                // with the mesh. Otherwise a skin is built once per distinct active color and
                // transparency.
                if (_options.RenderAppearance)
                {
                    geometryAppearance = new GeometryAppearance();
                    needMaterial = needMesh;
                    skinId = geometryInstanceCollection.RenderSkinId;
                }
                else
                {
                    geometryAppearance = new GeometryAppearance(geometry.ActiveColor, geometry.ActiveTransparency);
                    needMaterial = !geometryInstanceCollection.SkinsByAppearance.TryGetValue(geometryAppearance, out skinId);
                }

                int nCurrentBuffers = geometryInstanceCollection.PrevInstFragIdx;
                // Fragments are fetched through the COM bridge only while the collection has none,
                // then cached on it for later items.
                var fragsColl = geometryInstanceCollection.Fragments ??
                                Autodesk.Navisworks.Api.ComApi.ComApiBridge.ToInwOaPath(geometry.Item).Fragments();

                // A false return stops the export before any mesh or skin is stored.
                if (!_meshExport.ProcessMesh(geometry, fragsColl, _entityExport._materialStorage, worldToLocalTransform, needMesh, needMaterial, nCurrentBuffers, _options.ExportLines, _options.LinesExportMode, out geometryInstanceCollection.PrevInstFragIdx))
                {
                    return false;
                }

                if (needMesh)
                {
                    _meshExport.StoreMeshes(out geometryInstanceCollection.MeshId, out geometryInstanceCollection.MeshCount);
                    geometryInstanceCollection.MeshOffset = _meshExport.GetMeshOffset();
                    geometryInstanceCollection.MeshIsExported = true;
                }

                if (needMaterial)
                {
                    _meshExport.StoreMaterials(out skinId);

                    if (_options.RenderAppearance)
                    {
                        geometryInstanceCollection.RenderSkinId = skinId;
                    }
                    else
                    {
                        geometryInstanceCollection.SkinsByAppearance[geometryAppearance] = skinId;
                    }
                }

                if (geometryInstanceCollection.Fragments == null)
                {
                    geometryInstanceCollection.Fragments = fragsColl;
                }

                // The offset is taken relative to the mesh offset saved at the first export, which
                // lets shared meshes be placed per item.
                var geometryOffset = _meshExport.GetGeometryTransform(geometryInstanceCollection.MeshOffset);

                var inst = new GeometryInstance(skinId, geometryOffset);
                AddGeometryInstance(geometryInstanceCollection, inst, out nodeDataId);
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateMesh", ex);
                return false;
            }
            finally
            {
                // Timing is updated only when a nonzero start stamp was taken.
                if (time != 0)
                {
                    ExportStats.UpdateTiming(ExportStats.Subject.Meshes, time);
                }
            }

            return true;
        }

        private bool GeometryIsValid(ModelGeometry geometry)
        {
            // Rejects geometry with no fragments, no primitives, or none of the primitive types
            // enabled in the options.
            if (geometry.FragmentCount <= 0 || geometry.PrimitiveCount <= 0 ||
                (geometry.PrimitiveTypes & _options.ValidPrimitiveTypes) == 0)
            {
                return false;
            }

            var bbox = geometry.BoundingBox;
            if (bbox == null)
                return false;
            var bboxSize = bbox.Size;
            var bboxSizeLengthSqr = bboxSize.LengthSquared;
            // some models somewhere along the chain decide to turn into NaN or Infinity values 
            // ignore geometry if this is the case.
            if (!double.IsInfinity(bboxSizeLengthSqr) && !double.IsNaN(bboxSizeLengthSqr))
                return true;

            Log.WriteOnce("Warning : Geometry Box is NaN or Infinity : [" + geometry.Item.DisplayName + "]");
            return false;
        }

        private void PushTransform(Transform3D transform)
        {
            // The item's matrix goes before the parent's accumulated matrix, giving the item's
            // local-to-world transform.
            var t = Utils.Transform3D_To_Matrix4(transform) * LocalToWorldTransformHierarchy.Peek();

            LocalToWorldTransformHierarchy.Push(t);

            // The inverse becomes CurrentWorldToLocalTransform for mesh export. PopTransform does
            // not restore it, so it reflects the most recently pushed item.
            var inv = new Matrix4(t);
            inv.inverse();

            CurrentWorldToLocalTransform = inv;
        }

        private void PopTransform()
        {
            LocalToWorldTransformHierarchy.Pop();
        }

        public void StoreLevels(string gridSystemName, LevelDefCollection levels)
        {
            if (levels != null) 
                _entityExport.StoreLevels(gridSystemName, levels);
        }

        public void ExportModelItem(ModelItem modelItem, out bool instanceExists)
        {
            // An entity and a transform level are opened even on the reuse path that returns
            // early, so each call must be followed by DoneEntity.
            var entityId = _entityExport.StartEntity(modelItem);
            var transform = modelItem.Transform;

            // Entity scope >>
            PushEntity();

            PushTransform(transform);
            int nodeDataId = 0;
            var instHash = modelItem.InstanceHashCode;

            InstanceDescriptor instance;
            // For a hash already seen, a geometry collection gets a new export pass that reuses
            // its meshes, while a transform-only entry shares its node data.
            if (_instanceByHashcode.TryGetValue(instHash, out instance))
            {
                instanceExists = true;

                // Reusing node data for the instance
                if (instance.GeometryInstanceCollection != null)
                {
                    if (modelItem.HasGeometry && GeometryIsValid(modelItem.Geometry))
                    {
                        ++ExportStats.num_modelitems_with_mesh;
                        ExportGeometry(modelItem.Geometry, instance.GeometryInstanceCollection, CurrentWorldToLocalTransform, out nodeDataId);
                    }
                }
                else
                {
                    nodeDataId = instance.NodeDataId;
                }

                // A zero id means the geometry was invalid or its export failed, so no node
                // instance is added.
                if (nodeDataId > 0)
                {
                    NodeDataStorage.AddNodeInstance(entityId, nodeDataId);
                }

                return;
            }

            if (modelItem.HasGeometry && GeometryIsValid(modelItem.Geometry))
            {
                ++ExportStats.num_modelitems_with_mesh;
                var geoInstance = new GeometryInstanceCollection(transform);
                if (ExportGeometry(modelItem.Geometry, geoInstance, CurrentWorldToLocalTransform, out nodeDataId))
                {
                    NodeDataStorage.AddNodeInstance(entityId, nodeDataId);
                    instance = new InstanceDescriptor(geoInstance);
                }
            }

            // Items without exported geometry still get node data that carries only their
            // transform.
            if (nodeDataId == 0)
            {
                var nodeData = new NodeData
                {
                    transform = Utils.GetTransform(transform)
                };

                nodeDataId = NodeDataStorage.AddNodeDataAndInstance(entityId, nodeData);

                instance = new InstanceDescriptor(nodeDataId);
            }

            // Reached only for a hash not seen before, so each hash is stored once.
            _instanceByHashcode[instHash] = instance;
            instanceExists = false;
        }

        private void AddNodeData(NodeData nodeData, out int nodeDataId)
        {
            nodeDataId = NodeDataStorage.AddNodeData(nodeData);
        }

        public bool DoneEntity()
        {
            // The entity and transform levels are popped together, and only when an entity was
            // open.
            var poped = PopEntity();
            if (poped)
            {
                _entityExport.DoneEntity();
                PopTransform();
            }

            return poped;
        }

        public void Done()
        {
            // With the entity exporter cleared, the scene cannot export further items.
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
