/*
 * Holds one glTF scene and exports it into the project. Export loads the node, buffer, view,
 * accessor, mesh and material arrays from the JSON root. It turns textures on only when images and
 * textures exist and render_appearance is set. It then builds a GNode for each node the scene
 * lists and exports each one depth-first. Each node gets an entity, a material linker and mesh
 * when it has a mesh, and node data with its transform, and it extends the bounding box. Done and
 * Close must follow Export.
 */
using System;
using System.Collections.Generic;
using vim;
using vim.Vimexp2;
using ralveto;
using vimexp;
using Guid = System.Guid;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImportGLTF
{
    class Scene : vimexp.Scene
    {
        public Scene(vimexp.Project.SceneStorageDesc sc, jScene _jscene, JObject jObject) : base(sc, new GltfUnitInfo())
        {
            root = jObject;
            jscene = _jscene;
            _entityExport = new GLTFEntityExport(sc.EntityStorage); ;
        }

        public jBuffer[] jbuffers { get; private set; }
        public jNode[] jnodes { get; private set; }
        private JObject root;
        public JBufferView[] bufferViews { get; private set; }
        public jAccessor[] accessors { get; private set; }
        public List<Material> materials = new List<Material>();

        public jImage[] jimages { get; private set; }
        public jTexSource[] jtextsources { get; private set; }
        public bool hasTexture = false;

        public jMesh[] meshes { get; private set; }

        public Dictionary<int, GNode> gnodes = new Dictionary<int, GNode>();

        private ProgressAsyncInterface exportProgress = null;
        public void Export(ProgressAsyncInterface _exportProgress)
        {
            exportProgress = _exportProgress;
            exportProgress.set(1, "Done");

            // nodes, buffers, bufferViews, accessors and meshes are required: a missing key gives
            // a null token, the call throws, and the export ends in the catch in Parser.Execute.
            jnodes = root["nodes"].ToObject<jNode[]>();
            jbuffers = root["buffers"].ToObject<jBuffer[]>();
            bufferViews = root["bufferViews"].ToObject<JBufferView[]>();
            accessors = root["accessors"].ToObject<jAccessor[]>();

            // Mesh reads hasTexture and the arrays above through Parser.CurrentScenePart, so all
            // of them are loaded before the nodes are built below.
            if (root.ContainsKey("images") && root.ContainsKey("textures")&& Parser.export_args.export_params.render_appearance)
            {
                hasTexture = true;
                jimages = root["images"].ToObject<jImage[]>();
                jtextsources = root["textures"].ToObject<jTexSource[]>();
            }
            meshes = root["meshes"].ToObject<jMesh[]>();

            if (root.ContainsKey("materials"))
            {
                var jmaterials = root["materials"].ToObject<jMaterial[]>();
                // Materials keep their glTF order, so a primitive's material index selects from
                // this list.
                for (int i = 0; i < jmaterials.Length; i++)
                {
                    materials.Add(new Material(jmaterials[i]));
                }
            }

            //fill dict with all nodes
            foreach (int i in jscene.nodes)
            {
                GNode gnode = new GNode(jnodes[i], i, MaxFarSceneDistScaledSquared);
                // A scene that lists the same node index twice throws on the duplicate key.
                gnodes.Add(i, gnode);
            }
            //export node top level and recursively export all children nodes
            foreach (GNode gnode in gnodes.Values)
            {
                ExportNode(gnode);
            }
        }

        private GLTFEntityExport _entityExport;
        /// <summary>
        /// Registers the entity and stores the material linker before the mesh, each -1 when there
        /// is no mesh. It then adds node data, recurses into the children, and only then closes the
        /// entity, so children nest inside their parent's entity.
        /// </summary>
        private void ExportNode(GNode gnode)
        {
            int itemId = this._entityExport.StartEntity(gnode);
           
            PushEntity();

            // StoreMaterials runs before Add, and it clears the mesh's material list once the
            // linker is registered.
            int skinId = (gnode.mesh == null) ? -1 : gnode.mesh.StoreMaterials();
            int meshId = (gnode.mesh == null) ? -1 : Add(gnode.mesh);

            var nodeData = new vimexp.NodeData()
            {
                meshId = meshId,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = gnode.transform,
            };

            AddNodeData(Guid.NewGuid().ToString().GetHashCode(), itemId, nodeData, -1);

            foreach (GNode child in gnode.children)
            {
                ExportNode(child);
            }
            this._entityExport.DoneEntity();
            // The box is extended after the children, using this node's own transform.
            AddBBoxPoint(gnode.mesh, nodeData?.transform);
            return;
        }

        private jScene jscene;

        /// <summary>
        /// Finishes the entity exporter and drops it, so ExportNode cannot run after this.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }

        /// <summary>
        /// Divides the bounding box by the unit scale in place: scale 2 turns a max point of
        /// (4,6,8) into (2,3,4), and a second call would divide again.
        /// </summary>
        public void Close()
        {
            var unscale = UnitInfo.Scale;
            bbox.maxPt /= unscale;
            bbox.minPt /= unscale;

            amazon.lib.Log.Write("Scene box MaxPt: {0}, minPt: {1}", bbox.maxPt.ToString(), bbox.minPt.ToString());
        }
    }
}
