/*
 * Gathers an exported scene's textures, materials and meshes, then writes them out as nodes inside
 * an entity hierarchy. The Add calls fill three dictionaries, keyed by index or by level name, and
 * use m_cont as the holder a mesh is attached to. SaveObjects later walks the per-level lists and,
 * for each split component, stores materials and geometry through the base scene and records a
 * node. Entity calls must nest: each StartEntity or StartComponent is followed by PushEntity and
 * is closed by a matching DoneEntity in reverse order. Done ends the entity export and drops it,
 * so it comes after saving.
 */
using System;
using System.Collections.Generic;
using vim.Vimexp2;
using vimexp;


namespace Evvirel
{
    class Scene : vimexp.Scene
    {
        /// <summary>
        /// Texture data keyed by the caller's index; only the first texture added for an index is
        /// kept.
        /// </summary>
        public Dictionary<int, TextureData> m_textures { get; private set; }
        /// <summary>
        /// Mesh containers grouped by level name, in insertion order within each level; blank or
        /// whitespace names are stored under "NoLevel".
        /// </summary>
        public Dictionary<string, List<MeshContainer>> m_meshes { get; private set; }
        public Dictionary<int, MaterialDesc> m_materials { get; private set; }
        /// <summary>
        /// Current container; Add(Mesh...) stores this very object in m_meshes, so it must be
        /// replaced by a new one before the next mesh, or the earlier entry's mesh and props are
        /// overwritten.
        /// </summary>
        public MeshContainer m_cont;
        public override string SceneName { get; }

        /// <summary>
        /// Entity writer; stays null when the storage descriptor has no entity storage, in which
        /// case AddLevels does nothing.
        /// </summary>
        public ArchiCADEntityExport _entityExport { get; private set; }


        public Scene(Project.SceneStorageDesc sc) : base(sc, new ArchiCadUnitInfo())
        {
            // A missing bounding box is replaced by a new one and written back to the descriptor,
            // so bbox is never taken from a null box.
            if (sc.node.aabb == null)
            {
                sc.node.aabb = new vim.BoundingBoxXYZ();
            }
            bbox = sc.node.aabb;
            m_textures = new Dictionary<int, TextureData>();
            m_meshes = new Dictionary<string, List<MeshContainer>>();
            m_materials = new Dictionary<int, MaterialDesc>();
            if (sc.EntityStorage != null)
            {
                _entityExport = new ArchiCADEntityExport(sc.EntityStorage);
            }
            
            SceneName = sc.node.DisplayName;
        }

        public void Done()
        {            
            if (_entityExport != null)
            {
                _entityExport.Done();
            }
            _entityExport = null;
        }
        
        public void AddLevels(vim.LevelDefCollection levels)
        {
            if (_entityExport != null)
                _entityExport.StoreLevels(SceneName, levels, null);
        }

        /// <summary>
        /// Hides the base Add; a duplicate index is ignored without registering the texture with
        /// the base scene a second time.
        /// </summary>
        public new void Add(TextureDesc tex, int index)
        {
            if (!m_textures.ContainsKey(index))
            {
                m_textures.Add(index, new TextureData(tex));
                base.Add((SceneTexture)tex);
            }            
        }

        public void Add(MaterialDesc mat, int index)
        {
            if (!m_materials.ContainsKey(index))
            {
                m_materials.Add(index, mat);
            }
        }

        /// <summary>
        /// Does nothing while m_cont is null. Example: Add(mesh, "  ", props) files the container
        /// under "NoLevel", creating that list on first use.
        /// </summary>
        public new void Add(Mesh mesh, string level_name, Object props)
        {
            if (m_cont != null)
            {
                m_cont.m_mesh = mesh;
                level_name = string.IsNullOrWhiteSpace(level_name) ? "NoLevel" : level_name;
                List<MeshContainer> meshContainers = null;
                if (!m_meshes.TryGetValue(level_name, out meshContainers)) {
                    meshContainers = new List<MeshContainer>();
                    m_meshes.Add(level_name, meshContainers);
                }
                
                m_cont.m_props = props;
                m_cont.m_mesh = mesh;
                meshContainers.Add(m_cont);
            }
        }

        public void AddPointCloudAsNode(Array objProps, Mesh mesh, vim.Transform_d pcTransform)
        {
            int entSecId = Export.CurrentScenePart._entityExport.StartEntity(objProps, null);
            Export.CurrentScenePart.PushEntity();

            // StoreMaterials yields the skin id and base.Add the visual mesh id, and the node data
            // below references both.
            int skinId = mesh.StoreMaterials();
            int vis_mesh_id = base.Add(mesh);

            var nd = new vimexp.NodeData
            {
                meshId = vis_mesh_id,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = pcTransform
            };

            // The geometry transform is identity moved to the mesh's vertex offset, while
            // transform carries the point-cloud placement.
            nd.geometryTransform.Orig = new vim.Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
            AddNodeData(mesh.Id.GetHashCode(), entSecId, nd);
            _entityExport.DoneEntity();
        }

        /// <summary>
        /// Writes one entity per level, a nested entity per container and a component per split
        /// mesh; the three DoneEntity calls close them innermost first.
        /// </summary>
        public void SaveObjects()
        {
            using (var t = new ralveto.Utils.LogStopwatch("SaveObjects", null, true, true, 10))
            {
                foreach (var lvlMeshs in m_meshes)
                {
                    _entityExport.StartEntity(lvlMeshs.Key);
                    PushEntity();
                    foreach (var meshCont in lvlMeshs.Value)
                    {
                        // Splitting fills m_SplitedMeshes, whose keys name the components started
                        // below.
                        meshCont.SplitMeshToComponents();
                        _entityExport.StartEntity(meshCont.m_props as Array, lvlMeshs.Key);
                        PushEntity();
                        foreach (var splitedMesh in meshCont.m_SplitedMeshes)
                        {
                            int entSecId = _entityExport.StartComponent(splitedMesh.Key);
                            PushEntity();

                            int skinId = splitedMesh.Value.StoreMaterials();
                            int vis_mesh_id = base.Add(splitedMesh.Value);

                            var nd = new vimexp.NodeData
                            {
                                meshId = vis_mesh_id,
                                meshCount = 1,
                                skinId = skinId,
                                geometryTransform = vim.Transform_d.CreateIdentity(),
                                transform = meshCont.m_transform
                            };
                            // The offset comes from the container's whole mesh, not from the split
                            // piece, so all components of one container share one geometry origin.
                            nd.geometryTransform.Orig = new vim.Vector3d(meshCont.m_mesh.vOffset.x,
                                meshCont.m_mesh.vOffset.y, meshCont.m_mesh.vOffset.z);
                            AddNodeData(splitedMesh.Value.Id.GetHashCode(), entSecId, nd);
                            _entityExport.DoneEntity();
                        }
                        _entityExport.DoneEntity();
                    }
                    _entityExport.DoneEntity();
                }
            }
        }

    }
}
