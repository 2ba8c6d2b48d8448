/*
 * Collects mesh data for one exported element. When Export.WriteSubMeshAsNode is set, it keeps one
 * mesh with its extra meshes per material in _sortedMeshes, keyed by CurrentMaterialId. Callers
 * set CurrentMaterialId and CurrentMaterialName before assigning Mesh, adding surfaces or calling
 * UpdateExtraMeshes, because every per-material lookup uses the current id. ProcessSurfaceSources
 * later closes each material's meshes and yields one new RevitMeshData per material, whose
 * skinMaterials repeat that material id once per surface. Without WriteSubMeshAsNode, Mesh reads
 * and writes the base mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using Autodesk.Revit.DB;
using vim;
using vim.Vimexp2;
using vimexp;
using Face = Autodesk.Revit.DB.Face;
using Guid = vimexp.Guid;

namespace GarveNia
{
    public class RevitMeshData : MeshData
    {
        /// <summary>
        /// Filled only when mesh ids are deferred and per-material meshes are off.
        /// </summary>
        public List<int> defferedMeshIds = new();

        // Key-value pair: KEY is Material ID that goes in the VIM file and matches row entity in the Materials table
        //                 VALUE is VIM Mesh + desired name of the material
        readonly Dictionary<Guid, MeshInfo> _sortedMeshes = new();

        internal Guid CurrentMaterialId;
        internal List<string> dbg_ops = new();

        /// <summary>
        /// Yields extra mesh ids grouped by material in the dictionary's enumeration order.
        /// </summary>
        internal IEnumerable<int> GetSortedExtraMeshIds()
        {
            foreach (KeyValuePair<Guid, MeshInfo> sortedMesh in _sortedMeshes)
            {
                foreach (vMesh mesh in sortedMesh.Value.extraMeshes)
                {
                    yield return mesh.MeshId;
                }
            }
        }

        /// <summary>
        /// Setting the base-typed mesh routes it through Mesh, so with WriteSubMeshAsNode it is
        /// also stored for the current material; a vMesh that is not a MeshComponent ends up as a
        /// null base mesh.
        /// </summary>
        public override vMesh mesh
        {
            get => base.mesh;
            set
            {
                base.mesh = value;
                Mesh = value as MeshComponent;
            }
        }

        public MeshComponent Mesh
        {
            get
            {
                // With WriteSubMeshAsNode, this returns the current material's mesh, or null if
                // that material has no entry yet.
                return (Export.WriteSubMeshAsNode ? GetCurrentMesh() : base.mesh) as MeshComponent;
            }
            set
            {
                if (Export.WriteSubMeshAsNode)
                    SetCurrentMesh(value);
                base.mesh = value;
            }
        }

        /// <summary>
        /// True once more than one material has an entry.
        /// </summary>
        internal bool IsComposite => _sortedMeshes.Count > 1;

        bool FromMeshSources { get; set; }

        internal string CurrentMaterialName { get; set; }

        vMesh GetCurrentMesh()
        {
            if (_sortedMeshes.TryGetValue(CurrentMaterialId, out MeshInfo meshInfo))
                return meshInfo.mesh;
            return null;
        }

        internal void SetCurrentMeshInfo(MeshInfo meshInfo) => _sortedMeshes[CurrentMaterialId] = meshInfo;

        internal void UpdateExtraMeshes(vMesh m)
        {
            // Unless mesh ids are deferred, the extra mesh must already have a scene instance id.
            if (!Scene.DefferedMeshId && m.InstanceId == 0) throw new InvalidOperationException("mesh must be closed and added to the scene");

            if (Export.WriteSubMeshAsNode)
            {
                // A material first seen through an extra mesh gets an entry whose main mesh is
                // null.
                if (!_sortedMeshes.TryGetValue(CurrentMaterialId, out MeshInfo meshInfo)) meshInfo = SetCurrentMesh(null);
                meshInfo.extraMeshes.Add(m);
            }

            numExtraMeshes++;

            if (!Scene.DefferedMeshId)
            {
                // Only the first extra mesh sets meshId; later ones leave it once it is
                // non-negative.
                if (meshId < 0) meshId = DocumentStack.GetCurrentScene().GetMeshId(m);
            }
            else if (!Export.WriteSubMeshAsNode) defferedMeshIds.Add(m.MeshId);
        }

        MeshInfo SetCurrentMesh(vMesh meshComponent)
        {
            // Returns null when per-material meshes are off; UpdateExtraMeshes calls this only
            // when they are on.
            if (!Export.WriteSubMeshAsNode) return null;

            if (_sortedMeshes.TryGetValue(CurrentMaterialId, out MeshInfo meshInfo))
            {
                // An existing entry keeps its first name; a different current name only triggers a
                // one-time warning.
                if (meshInfo.matName != CurrentMaterialName)
                    Log.WarningOnce(1, "matName != currentMaterialName");
            }
            else
                meshInfo = new MeshInfo { matName = CurrentMaterialName };

            meshInfo.mesh = meshComponent;
            _sortedMeshes[CurrentMaterialId] = meshInfo;

            return meshInfo;
        }

        internal IEnumerable<RevitMeshData> ProcessSurfaceSources()
        {
            // With no materials, the element's mesh is cleared and nothing is yielded.
            if (_sortedMeshes.Count == 0)
            {
                mesh = null;
                yield break;
            }

            var scene = DocumentStack.GetCurrentScene();
            int i = 0;
            foreach (var item in _sortedMeshes)
            {
                Guid matId = item.Key;
                vMesh surfaceSources = item.Value.mesh;
                string matName = item.Value.matName;

                // Reset for each material: firstMeshInstId takes the first positive instance id,
                // and totalSurfaces is the running surface count across that material's meshes.
                int firstMeshInstId = -1, totalSurfaces = 0, nExtraMeshes = 0;

                void ProcessSurfaceSource(vMesh surfaceSource)
                {
                    // Cylinders take material index 0; every skin material entry of the result is
                    // this material, so index 0 resolves to it.
                    surfaceSource.data.cylindricSurfaces?.ForEach(cyl => { cyl.mat_index = 0; });

                    // Each source's surfaces start after those before it: meshes with 3 and then 2
                    // surfaces get start indexes 0 and 3, and totalSurfaces ends at 5.
                    surfaceSource.data.start_material_index = totalSurfaces;

                    if (Scene.DefferedMeshId)
                        surfaceSource.InstanceId = scene.GetMeshId(surfaceSource);

                    // The test is <= 0, so an unassigned id of 0 or -1 is replaced by the next
                    // source's id.
                    if (firstMeshInstId <= 0)
                        firstMeshInstId = surfaceSource.InstanceId;

                    totalSurfaces += surfaceSource.data.surfaces.Count;
                }

                foreach (vMesh m in item.Value.extraMeshes)
                {
                    // Open extra meshes are closed; an extra mesh that is already closed is added
                    // to the scene instead.
                    if (!m.IsClosed) m.Close(scene.MaxFarSceneDistScaledSquared);
                    else scene.Add(m, null);

                    ProcessSurfaceSource(m);
                    nExtraMeshes++;
                }

                // The main mesh joins the surface count only if it was still open; an already
                // closed main mesh gets no start index and adds no surfaces.
                if (surfaceSources != null && !surfaceSources.IsClosed)
                {
                    surfaceSources.Close(scene.MaxFarSceneDistScaledSquared);
                    ProcessSurfaceSource(surfaceSources);
                }

                // A null result, from a mesh that fails to close or from having neither an
                // instance id nor a mesh, skips the material without advancing i.
                RevitMeshData revitMeshData = createMeshData(surfaceSources, matId, matName, firstMeshInstId, nExtraMeshes, totalSurfaces, scene);
                if (revitMeshData == null) continue;
                i++;
                yield return revitMeshData;
            }
            // Runs only when the caller enumerates to the end; the yielded per-material results
            // replace this object's mesh.
            mesh = null;
        }

        RevitMeshData createMeshData(vMesh mesh, Guid matId, string matName, int meshId, int _numExtraMeshes, int totalSurfaces, Scene scene)
        {
            // A null mesh counts as closed, so a material with only extra meshes still yields data
            // that uses their first instance id.
            bool isClosed = mesh == null || mesh.IsClosed || mesh.Close(scene.MaxFarSceneDistScaledSquared);

            if (!isClosed) return null;

            // Increments this object's counter, not the counter of the new data.
            numExtraMeshes++;
            if (meshId < 0)
            {
                if (mesh == null)
                {
                    Log.WarningOnce(3, "createMeshData: meshId < 0 && mesh == null");
                    return null;
                }
                meshId = scene.GetMeshId(mesh);
            }

            var data = new RevitMeshData
            {
                CurrentMaterialName = matName,
                mesh = mesh,
                meshId = meshId,
                FromMeshSources = true,
                numExtraMeshes = _numExtraMeshes
            };
            // matId is added once, then totalSurfaces − 1 more times: 5 surfaces give 5 entries,
            // and 0 surfaces still give one.
            data.skinMaterials.Add(matId);

            for (int i = 0; i < totalSurfaces - 1; i++)
            {
                data.skinMaterials.Add(matId);
            }

            // This object's offset is applied to each result through a local copy, since a
            // Nullable's Value cannot be passed by ref.
            if (vOffset.HasValue)
            {
                Vector3d offset = vOffset.Value;
                data.ApplyMeshOffset(ref offset);
            }

            return data;
        }

        public bool AddSurface(PolymeshTopology node, bool render_appearance)
        {
            // The current material is recorded only when a surface was actually added, which keeps
            // skinMaterials in step with the surfaces.
            bool added = Mesh.AddSurface(node, render_appearance);
            if (added) AddCurrentMaterial();
            return added;
        }

        internal void AddCurrentMaterial() => AddMaterial(ref CurrentMaterialId);

        internal void CheckMats()
        {
            // The check applies only to a plain single mesh; for example, start index 2 plus 3
            // surfaces requires 5 skin materials.
            if (numExtraMeshes > 0 || FromMeshSources || mesh.data.start_material_index + mesh.data.surfaces.Count == skinMaterials.Count) return;
            Log.WarningOnce(1, "mesh.data.surfaces.Count != skinMaterials.Count");
        }

        internal (int vCount, int vtCount) GetMeshInfo()
        {
            if (mesh == null) return (0, 0);
            int faceCount = 0, vertexCount = 0;
            // Triangle meshes report faces as indexes divided by 3 (12 indexes give 4); line
            // topologies report positions in the second value, and other topologies report (0, 0).
            if (mesh.data.topology == vimexp.MeshDesc.TopologyType.TRIANGLES)
                faceCount = (mesh.Indexes?.Count ?? 0) / 3;
            else if (mesh.data.topology == vimexp.MeshDesc.TopologyType.LINES || mesh.data.topology == vimexp.MeshDesc.TopologyType.LINESTRIP)
                vertexCount = mesh.Positions?.Count ?? 0;
            return (faceCount, vertexCount);
        }

        internal class MeshInfo
        {
            public readonly List<vMesh> extraMeshes = new();
            public vMesh mesh;
            public string matName;
        }
    }
}
