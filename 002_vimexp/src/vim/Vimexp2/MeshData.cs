/*
 * Gathers one exported object's geometry: a primary mesh, a count of extra meshes, a position
 * offset and the ordered list of material ids that the meshes index into. Meshes made through
 * CreateMesh point back here, and their material indices start at the current end of that list.
 * SplitMesh cuts an oversized polygon source into meshes with a bounded face count and builds them
 * in parallel. AddLineSurface appends polyline geometry together with a colored line material.
 */
using System;
using vim.Vimexp2;
using System.Collections.Generic;
using amazon.lib;
using vimexp;
using System.Threading.Tasks;
using System.Diagnostics;

namespace vim.Vimexp2 {
    public class MeshData {

        public int numExtraMeshes = 0;
        public virtual vMesh mesh { get; set; }

        public Vector3d? vOffset { get; private set; } = null;

        public readonly List<vimexp.Guid> skinMaterials = new List<vimexp.Guid>();

        /// <summary>
        /// Stays -1 until AddMesh takes the first mesh's InstanceId.
        /// </summary>
        public int meshId = -1;

        public bool HasMaterials => skinMaterials.Count != 0;

        public int MeshesCount => numExtraMeshes + (mesh != null ? 1 : 0);

        public T CreateMesh<T>() where T : vMesh, new() {
            var m = new T();
            m.MeshData = this;
            // This mesh's materials start after those already listed; for example, the index is 3
            // when three ids are present.
            m.data.start_material_index = skinMaterials.Count;
            return m;
        }

        public void ApplyMeshOffset(in Vector3d _vOffset) {
            // The first offset longer than 0.01 (squared length above 0.0001) is kept and later
            // ones are ignored; a near-zero offset can still be replaced.
            if(vOffset != null && vOffset.Value.LenghtSquared > 0.0001)
                return;
            vOffset = _vOffset;
        }

        public void AddMesh(vMesh _mesh) => AddMesh(_mesh, false); // 025 (FBX): a mesh of its own, not an extra
        /// <summary>
        /// Does not assign the mesh property; an extra mesh only raises numExtraMeshes.
        /// </summary>
        public void AddMesh(vMesh _mesh, bool extra) {
            if(meshId < 0) {
                meshId = _mesh.InstanceId;
            }
            if(extra) {
                //assert that meshId is allready set so extrame have expected material indexes
                numExtraMeshes += 1;
            }
            var newOffset = _mesh.vOffset;
            ApplyMeshOffset(in newOffset);
        }

        public static int maxFacesPerMesh => ralveto.Utils.GlobalConfig.SettingsInstance.MaxMeshFaces;

        public void SplitMesh<T>(int total_polys, object meshSource, bool render_appearance, double maxFarSceneDistSq,
                Action<vMesh> createObjectFunc,
                Func<string,bool> setProgressMsg) where T : vMesh, new() {

            int start_poly = 0;
            int num_polys = Math.Min(maxFacesPerMesh, total_polys);
   
            int num_meshes = (int)total_polys / maxFacesPerMesh + 1;
            Log.Write($"spliting mesh to {num_meshes} parts...");
            var showProgress = false;
            var progressTime = 30000; //ms
            var sw = Stopwatch.StartNew();
            var start_tm = sw.ElapsedMilliseconds;
            var last_progress_tm = start_tm;
            var msis = new List<MeshSplitInfo>();

            // Cuts the range into consecutive chunks of at most maxFacesPerMesh polygons, so 250
            // polygons with a limit of 100 give (0,100), (100,100) and (200,50). Each chunk gets
            // its own mesh and its own MeshData, whose materials are merged back after the
            // parallel loop.
            for(;;) {
                var msi = new MeshSplitInfo();
                msi.mesh = CreateMesh<T>();
                msi.num_polys = num_polys;
                msi.start_poly = start_poly;
                msi.meshData = new MeshData();
                msis.Add(msi);

                start_poly += num_polys;
                if(total_polys == start_poly)
                    break;

                var remaining_polys = total_polys - start_poly;
                if(remaining_polys < num_polys) {
                    num_polys = remaining_polys;
                }

            }

            int processed_polys = 0;
            // Chunks run concurrently with no limit on parallelism, so createObjectFunc may be
            // called from several threads at once. A failed CreateSplittedMesh stops further
            // chunks from starting, and empty meshes are not passed on.
            Parallel.ForEach(msis, new ParallelOptions { MaxDegreeOfParallelism = -1 },
                (msi, loopState) =>
                {
                    if(!msi.mesh.CreateSplittedMesh(this, meshSource, msi, 
                            render_appearance, true, 
                            maxFarSceneDistSq)){
                        loopState.Stop();
                    }
                    if(msi.mesh.NumPoints > 0) {
                        createObjectFunc(msi.mesh);
                    }
                    processed_polys += msi.num_polys;
                    // No progress is reported for the first 30 s; after that it is reported at
                    // most every 500 ms, and a true return from setProgressMsg stops the loop.
                    if(!showProgress) {
                        if(sw.ElapsedMilliseconds - start_tm > progressTime)
                            showProgress = true;

                    } else {
                        if(sw.ElapsedMilliseconds - last_progress_tm > 500) {
                            last_progress_tm = sw.ElapsedMilliseconds;
                            if(setProgressMsg($"splitting mesh : {+processed_polys / maxFacesPerMesh} of {num_meshes}")) {
                                    loopState.Stop();
                                }
                        }
                    }
                });

            // Materials are appended in chunk order, not in completion order.
            foreach(var msi in msis) {
                skinMaterials.AddRange(msi.meshData.skinMaterials);
            }
        }

        public void AddLineSurface<TM, TP>(Scene scene, IList<TP> points,
            in Vector3 color,
            Func<TP,Vector3d> toVector3dFunc) where TM : vMesh, new() {
            // A new mesh starts as a line strip; an existing mesh must already use line topology,
            // otherwise InvalidOperationException is thrown.
            if(mesh == null) {
                mesh = CreateMesh<TM>();
                mesh.data.topology = MeshDesc.TopologyType.LineStrip;
            } else         {
                var topology = mesh.data.topology;
                if(topology != MeshDesc.TopologyType.LineList 
                    && topology != MeshDesc.TopologyType.LineStrip)
                    throw new InvalidOperationException("Mixed topology not supported");
            }

            mesh.AddLineSurface<TP>(points, toVector3dFunc);

            // Each call records one more "line" material in the given color, after the points are
            // added.
            var material = scene.CreateMaterial("line", 0, color);
            var matId = material.Id;
            this.AddMaterial(in matId);
        }

        public void AddMaterial(in vimexp.Guid materialId) {
            skinMaterials.Add(materialId);
        }
    }
}
