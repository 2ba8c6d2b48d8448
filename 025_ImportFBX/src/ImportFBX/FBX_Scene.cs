/*
 * Builds an engine scene from FBX nodes. Each ExportNode call starts a storage entity and pushes
 * an entity and a cumulative transform. It adds camera viewpoints, exports any mesh with its
 * materials, and records node data. A matching DoneEntity call pops these again, so the calls must
 * be nested like the node tree. A default material made in the constructor stands in for meshes
 * without materials. Done closes the entity export and drops it, so no entity calls may follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using vim;
using vim.Vimexp2;
using vimexp;
using ralveto.db;
using ralveto;
using FbxWrapper;
using static ralveto.Utils;
using Guid = vimexp.Guid;
using Matrix4 = ralveto.Matrix4;
using Project = vimexp.Project;
using NodeData = vimexp.NodeData;
using Scene = vimexp.Scene;

namespace ImportFBX
{
    public class FBX_Scene:Scene
    {
        public HashSet<ulong> m_nodes;
        Project project;
        bool render_appearance;
        FBXEntityExport _entityExport;

        /// <summary>
        /// Id of the default material added in the constructor and passed to every mesh as its
        /// fallback material.
        /// </summary>
        public Guid Fake_color;

        public override String SceneName { get {
                if (Node == null) return "";
                return Node.SceneName;
            }}

        private readonly Matrix4 _localToWorldTransform;
        private Matrix4 CurrentWorldToLocalTransform { get; set; }

        private Stack<Matrix4> _localToWorldTransformHierarchy;
        /// <summary>
        /// Created on first use and seeded with the identity matrix, so the root always has a
        /// parent transform to multiply against.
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

        /// <summary>
        /// Multiplies the node's matrix by the parent's cumulative matrix and pushes the result.
        /// The inverse of that matrix is kept as the current world-to-local transform.
        /// </summary>
        private void PushTransform(SceneNode node)
        {
            var localToWorldTransform = Utils.GetMatrix(node) * LocalToWorldTransformHierarchy.Peek();
            LocalToWorldTransformHierarchy.Push(localToWorldTransform);

            var worldToLocalTransform = new Matrix4(localToWorldTransform);
            worldToLocalTransform.inverse();
            CurrentWorldToLocalTransform = worldToLocalTransform;
        }

        private void PopTransform()
        {
            LocalToWorldTransformHierarchy.Pop();
        }

        private bool ExportGeometry(SceneNode node, NodeData nodeData, ElementInfo elemInfo, out int nodeDataId)
        {
            nodeDataId = 0;

            
            var mcm = nodeData;
            mcm.geometryTransform = Utils.GetTransform(node,true);

            var mat_guids = new List<Guid>();


            // Each node material becomes a scene material, and its id lands at the same list
            // position as its material index, which the mesh uses for lookup.
            foreach (var mat in node.Materials) {
                var w_mat = new FBX_Material(mat, this);
                Add(w_mat);
                mat_guids.Add(w_mat.Id);
            }

            var meshData = new MeshData();

            // The mesh constructor calls the callback once for an unsplit mesh, or once per part
            // after a split. Each call takes a lock on the scene, so adding to the scene and to
            // meshData happens one call at a time.
            new FBX_Mesh(node.Mesh, meshData, Fake_color, mat_guids, render_appearance, MaxFarSceneDistScaledSquared, (mesh) => {

                lock(this) {
                    this.Add(mesh);
                    mesh.CloseMesh(false);
                    meshData.AddMesh(mesh);
                }
            });

            if (meshData.HasMaterials) {
                // An offset longer than 0.01 (squared length over 0.0001) is folded into the
                // geometry transform as a leading translation.
                if (meshData.vOffset != null && meshData.vOffset.Value.LenghtSquared > 0.0001)
                {
                    mcm.geometryTransform = Utils.GetTransform(node, meshData.vOffset.Value, true);
                }


                StoreSkinData(meshData.skinMaterials, out var skinInd);

                mcm.meshId = meshData.meshId;
                mcm.skinId = skinInd;
                mcm.meshCount = meshData.MeshesCount;
            }


            return true;
        }

        public FBX_Scene(Project.SceneStorageDesc sc, Project project, bool render_appearance, FbxUnitInfo unitInfo) : base(sc, unitInfo)
        {
            m_nodes = new HashSet<ulong>();
            this.project = project;
            this.render_appearance = render_appearance;

            var fake = new FBX_Material() {};
            Add(fake);
            this.Fake_color = fake.Id;

            _localToWorldTransform = Matrix4.CreateIdentity();
            _entityExport = new FBXEntityExport(sc.EntityStorage);          
        }

        /// <summary>
        /// Entity, entity stack and transform are pushed in this order, and DoneEntity pops them.
        /// This method always returns false and records node data under id 0.
        /// </summary>
        internal bool ExportNode(SceneNode node)
        {
            var elemInfo = new ElementInfo(ElementInfo.Flags.node_instance);
            elemInfo.entityId = _entityExport.StartEntity(node);

            PushEntity();

            PushTransform(node);

            var scale = (float)UnitInfo.Scale;
            foreach (var attrib in node.Attributes) {
                // Scanning stops at the first light attribute, so a camera listed after a light
                // adds no viewpoint.
                if (attrib.Type == NodeAttributeType.eLight) break;
                if (attrib.Type == NodeAttributeType.eCamera) {
                    ViewPoints.AddViewPoint(project, node, scale, this.BindData, this.SceneName);
                }
            }

            int this_node_id = 0;
            var nd = new NodeData()
            {
                transform = Utils.GetTransform(node)
            };

            // Only meshes that report isCreated are exported. Children are not visited here, so
            // their traversal happens elsewhere.
            if (node.Mesh.isCreated || (node.ChildNodes != null && node.ChildNodes.Count() > 0))
            {
                if (node.Mesh.isCreated)
                {
                    ExportGeometry(node, nd, elemInfo, out var meshDataId);
                }
            }

            this.AddNodeData(this_node_id, elemInfo.entityId, nd);
            return false;
        }


        /// <summary>
        /// The entity export and the transform are popped only when PopEntity reports a real
        /// entity. DoneNodeInstance runs in both cases.
        /// </summary>
        public bool DoneEntity()
        {
            var notFake = PopEntity();
            if (notFake)
            {
                _entityExport.DoneEntity();                
                PopTransform();
            }
            DoneNodeInstance();
            return notFake;
        }

        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
