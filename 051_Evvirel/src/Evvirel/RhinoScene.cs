/*
 * Converts the active Rhino document into a vimexp scene of meshes, materials and node records.
 * ExportDocument either walks the selected objects or starts at the visible root layers, and
 * ExportLayers recurses through child layers; both paths hand each object to
 * ExportHierarhyObjects. Each layer and each object is bracketed by StartEntity and DoneEntity on
 * the shared RhinoEntityExport, so the entity tree follows the layer and block nesting. Meshed
 * objects are kept in m_definitions by Id so that block members reuse their node data, and Done
 * must be the last call because it releases the entity exporter.
 */
using amazon.lib;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace Evvirel
{
    class RhinoScene : vimexp.Scene
    {
        public RhinoEntityExport _entityExport { get; private set; }

        /// <summary>
        /// constructor of RhinoScene
        /// </summary>
        public RhinoScene(vimexp.Project.SceneStorageDesc sc) : base(sc, new RhinoUnitInfo())
        {
            // A missing bounding box is replaced by an empty one before it becomes the scene's
            // bbox, so bbox is never null.
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;

            _entityExport = new RhinoEntityExport(sc.EntityStorage);
            m_definitions = new Dictionary<System.Guid, vimexp.NodeData>();
        }

        /// <summary>
        /// Holds the node data of each meshed object, keyed by Rhino object Id; block members
        /// already stored here are linked to the stored node instead of being meshed again.
        /// </summary>
        public Dictionary<System.Guid, vimexp.NodeData> m_definitions;
        bool b_useRenderAppearence;
        MeshType m_mesh_type;

        /// <summary>
        /// export active document to vim
        /// </summary>
        public ResultInfo ExportDocument(vim.ExportArgs exportArgs, ProgressBar pb)
        {
            // ResultInfo.Ok is returned on every path, including cancellation and an exception
            // that is only logged.
            var retResult = ResultInfo.Ok;
            try
            {
                b_useRenderAppearence = true;

                // Perfect quality meshes with Rhino's render mesh settings, Fast uses preview
                // settings, and any other value uses the default ones.
                m_mesh_type = exportArgs.export_params.Triangulation_Quality == vim.ExportParams.TriangQual.Perfect ? MeshType.Render :
                    exportArgs.export_params.Triangulation_Quality == vim.ExportParams.TriangQual.Fast ? MeshType.Preview : MeshType.Default;

                //get objects to be exported
                ObjectEnumeratorSettings oes = new ObjectEnumeratorSettings();
                oes.HiddenObjects = false;
                oes.VisibleFilter = true;

                // Selection mode applies only when the option is set and at least one object is
                // selected; with nothing selected, the whole document is exported by layer even if
                // only_selected is true.
                bool bExportSelected = false;
                ObjectTable objt = RhinoDoc.ActiveDoc.Objects;

                //if there is selected objects and checkbox for exporting only them is set
                if (objt.GetSelectedObjects(false, false).Any() && exportArgs.only_selected)
                    bExportSelected = true;

                pb.Value = 0;
                pb.Maximum = RhinoDoc.ActiveDoc.Objects.Count;
                pb.Begin("Start export");

                if (bExportSelected)
                {
                    // Selected objects are exported flat, without layer entities around them.
                    List<RhinoObject> selobjs = objt.GetSelectedObjects(false, false).ToList();
                    foreach (RhinoObject robj in selobjs)
                    {
                        if (ExportHierarhyObjects(robj, "", m_mesh_type, pb) == RetFlags.Cancelled)
                        {
                            Log.Write("Export of the scene was aborted.");
                            return ResultInfo.Ok;
                        }
                    }
                }
                else
                {
                    List<Layer> layers = new List<Layer>();
                    foreach (Layer layer in RhinoDoc.ActiveDoc.Layers)
                    {
                        // Only root layers are collected here: Rhino joins nested layer names with
                        // "::", so a ':' in FullPath marks a child layer, which ExportLayers
                        // reaches through its parent. Deleted and hidden layers are dropped, and a
                        // hidden root layer also drops its whole subtree.
                        if (layer.IsDeleted || !layer.IsVisible || layer.FullPath.Contains(":"))
                            continue;

                        layers.Add(layer);
                    }

                    foreach (Layer layer in layers)
                    {
                        ExportLayers(layer, m_mesh_type, pb);
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Write(string.Format("Exception occurred during Rhino export: {0}", e.ToString()));
            }

            return retResult;
        }

        /// <summary>
        /// Static, so the full paths of exported layers build up across every scene and export in
        /// the process.
        /// </summary>
        static List<string> names = new List<string>();

        /// <summary>
        /// export layer and all children layers
        /// </summary>
        ResultInfo ExportLayers(Layer layer, MeshType mesh_type, ProgressBar pb)
        {
            // Enumerates the visible, non-hidden objects of this one layer only; objects on child
            // layers are exported by the recursive calls below.
            ObjectEnumeratorSettings oes = new ObjectEnumeratorSettings();
            oes.HiddenObjects = false;
            oes.VisibleFilter = true;
            ObjectTable objt = RhinoDoc.ActiveDoc.Objects;
            ResultInfo ret = ResultInfo.Ok;

            if (layer.IsVisible && !layer.IsDeleted)
            {
                Layer[] childLayers = layer.GetChildren();

                //start exporting
                names.Add(layer.FullPath);
                oes.LayerIndexFilter = layer.LayerIndex;
                List<RhinoObject> layerObjects = objt.GetObjectList(oes).ToList();

                _entityExport.StartEntity(layer.LayerIndex);
                PushEntity();

                foreach (RhinoObject robj in layerObjects)
                {
                    if (ExportHierarhyObjects(robj, "", mesh_type, pb) == RetFlags.Cancelled)
                    {
                        Log.Write("Export of the scene was aborted.");
                        // The open layer entity is closed before returning, so StartEntity and
                        // DoneEntity calls stay paired.
                        _entityExport.DoneEntity();
                        return ResultInfo.Ok;
                    }
                }


                if (childLayers != null)
                {
                    foreach (Layer childLayer in childLayers)
                    {
                        ExportLayers(childLayer, mesh_type, pb);
                    }
                }

                // The layer's entity stays open until its child layers are exported, so their
                // entities nest inside it.
                _entityExport.DoneEntity();
            }

            return ret;
        }

        /// <summary>
        /// export Rhino single object being exported using hierarhy structure building
        /// </summary>
        RetFlags ExportHierarhyObjects(RhinoObject robj, string def_name, MeshType mesh_type, ProgressBar pb)
        {
            // Cancellation is checked only on entry, so an object that has already started
            // exporting finishes before the export stops.
            if (pb.isCanceled)
                return RetFlags.Cancelled;

            // A block instance becomes a node with no mesh (meshId -1, meshCount 0) that carries
            // only the instance transform, and the members of its definition are exported as
            // children inside this entity. Nodes are keyed by the int hash of the object's Guid.
            if (robj is Rhino.DocObjects.InstanceObject)
            {
                pb.PerformStep(string.Format("Export of {0}", string.IsNullOrEmpty(robj.Name) ? robj.ObjectType.ToString() : robj.Name));

                Rhino.DocObjects.InstanceObject iobj = robj as Rhino.DocObjects.InstanceObject;

                int entityIndex = _entityExport.StartEntity(iobj);
                PushEntity();
                vimexp.NodeData nodeData = new vimexp.NodeData()
                {
                    meshId = -1,
                    meshCount = 0,
                    skinId = -1,
                    geometryTransform = vim.Transform_d.CreateIdentity(),
                    transform = PosComponent.GetVIM_Transform(iobj.InstanceXform)
                };
                AddNodeData(robj.Id.GetHashCode(), entityIndex, nodeData);

                foreach (RhinoObject robjIns in iobj.InstanceDefinition.GetObjects())
                {
                    vimexp.NodeData ndDef = null;

                    //meshing of instanced objects
                    if (m_definitions.TryGetValue(robjIns.Id, out ndDef)) // exists
                    {
                        int entityIndexIns = _entityExport.StartEntity(robjIns);
                        PushEntity();
                        AddNodeData(robjIns.Id.GetHashCode(), entityIndexIns, ndDef);
                        _entityExport.DoneEntity();
                    }
                    else
                        ExportHierarhyObjects(robjIns, def_name, mesh_type, pb);
                }

                _entityExport.DoneEntity();

            }
            else
            {
                pb.PerformStep(string.Format("Export of {0}", string.IsNullOrEmpty(robj.Name) ? robj.ObjectType.ToString() : robj.Name));

                int entityIndex = _entityExport.StartEntity(robj);
                PushEntity();

                if (robj.Geometry is Extrusion)
                {
                    MeshingParameters mp = new MeshingParameters();

                    var meshes = robj.CreateMeshes(m_mesh_type, mp, false);

                }

                MeshComponent meshComponent = new MeshComponent();

                // Objects whose geometry yields no mesh get an entity but no node data or
                // material.
                if (meshComponent.Create(robj.Geometry, mesh_type, MaxFarSceneDistScaledSquared))
                {
                    MaterialDesc md = null;

                    // In Rendered mode, an object with a render material uses its Rhino material
                    // when it has one; otherwise the render material is used only if it has a
                    // diffuse value, with the object material as the fallback. Without a render
                    // material, the object material is used, then the layer's render material,
                    // then the layer itself. This mode is read from ViewPoints.m_display_mode, so
                    // viewpoints must be exported before the scene for this branch to apply.
                    if (ViewPoints.m_display_mode != null && ViewPoints.m_display_mode.EnglishName == "Rendered")
                    {
                        //detect material of object
                        if (robj.RenderMaterial != null)
                        {
                            if (robj.GetMaterial(true) != null)
                                md = new MaterialDesc(robj.GetMaterial(true), robj);
                            else
                            {
                                {
                                    md = new MaterialDesc(robj.RenderMaterial);
                                    if (!md.b_diffuse_found)
                                        md = new MaterialDesc(robj.GetMaterial(true), robj);
                                }
                            }
                        }
                        else if (robj.GetMaterial(true) != null)
                            md = new MaterialDesc(robj.GetMaterial(true), robj);
                        else // material of layer
                        {
                            Layer layer = RhinoDoc.ActiveDoc.Layers[robj.Attributes.LayerIndex];
                            if (layer.RenderMaterial != null)
                                md = new MaterialDesc(layer.RenderMaterial);
                            else
                                md = new MaterialDesc(layer);
                        }
                    }
                    else // standard
                    {
                        Layer layer = RhinoDoc.ActiveDoc.Layers[robj.Attributes.LayerIndex];
                        // Outside Rendered mode, the layer supplies the material only when the
                        // object's material source is MaterialFromLayer; every other source uses
                        // the object's material.
                        if (robj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer && layer != null)
                        {
                            if (layer.RenderMaterial != null)
                                md = new MaterialDesc(layer.RenderMaterial);
                            else
                                md = new MaterialDesc(layer);
                        }
                        else
                            md = new MaterialDesc(robj.GetMaterial(true), robj);
                    }

                    // Each mesh gets a one-material skin, and StoreMaterial returns the index that
                    // becomes the node's skinId.
                    List<MaterialDesc> mds = new List<MaterialDesc>() { md };
                    int skinId = StoreMaterial(mds);
                    int meshIndex = Add(meshComponent);

                    // The mesh offset goes into geometryTransform as a translation, while the
                    // node's own transform stays identity.
                    vimexp.NodeData nodeData = new vimexp.NodeData()
                    {
                        meshId = meshIndex,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = vim.Transform_d.CreateTranslation(meshComponent.vOffset.x, meshComponent.vOffset.y, meshComponent.vOffset.z),
                        transform = vim.Transform_d.CreateIdentity()
                    };
                    // Dictionary.Add throws on a repeated Id; block members reach this line only
                    // after the TryGetValue lookup has missed.
                    m_definitions.Add(robj.Id, nodeData);
                    AddNodeData(robj.Id.GetHashCode(), entityIndex, nodeData);
                    AddBBoxPoint(meshComponent, nodeData.transform);
                }

                _entityExport.DoneEntity();
            }

            return RetFlags.Ok;
        }

        /// <summary>
        /// Adds each material to the scene, then adds a material linker that holds the same list,
        /// and returns the linker's index, which nodes use as skinId.
        /// </summary>
        public int StoreMaterial(List<MaterialDesc> skinMats)
        {
            vim.Vimexp2.vMaterialLinker mbm = new vim.Vimexp2.vMaterialLinker();

            foreach (var m in skinMats)
                Add(m);
            mbm.SetMaterials(skinMats);

            return Add(mbm);
        }

        /// <summary>
        /// Finishes the entity export and drops the exporter, so no further export can run on this
        /// scene.
        /// </summary>
        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }
    }
}
