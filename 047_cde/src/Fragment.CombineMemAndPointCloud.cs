/*
 * Loads fragment geometry into buffers, turns the buffers into Unity meshes, and manages the load
 * and unload cycle of three fragment kinds: plain mesh fragments, combined fragments that merge
 * several mesh fragments, and point-cloud fragments. A worker step calls Load to fill a Buf with
 * vertex data. A later Update call sees the LoadingMain state, builds the Mesh from the Buf, frees
 * the Buf, and then waits for the material's textures. If the loading is broken off, or the
 * fragment has become unused, Update instead rolls back the MemInc and MemRealInc memory
 * accounting and resets the state to None. FragmentMem also passes ray, nearest-point and triangle
 * queries to native code that reads the memory-mapped fragment file directly.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using amazon.lib;
using UnityEngine;
using vim;
using Vector3 = UnityEngine.Vector3;
using ralveto.ProjectExtensions.CadParts;

public sealed partial class SceneBuilder {
    public partial class Fragment {
        public partial class Buf {
            /// <summary>
            /// Fills vertices and colors for one point-cloud node. The node's AABB minimum is the
            /// origin for the integer point offsets. Any exception, including an unknown format or
            /// attribute, is logged and turns into a false return.
            /// </summary>
            public bool load(CadPartPointCloud cadPartPointCloud, FragmentPointCloud3Def def) {
                double scale = cadPartPointCloud.tree.scale;
                var node = new PointCloudTree.Node(def.node_address);
                Vector3 aabb_min;
                Vector3 aabb_max;
                cadPartPointCloud.tree.getNodeAABB(node, out aabb_min, out aabb_max);

                var attribs = cadPartPointCloud.sceneDef.point_cloud_js.pointAttributes;
                // When PointCloudTree.convertX is set, the X coordinate of every decoded point is
                // mirrored.
                var x_sign = PointCloudTree.convertX ? -1f : 1f;

                try {
                    // Only the Gzip storage format is handled; any other format value throws and
                    // the method returns false.
                    if (def.storage.format == (int)Storage3Def.Format.Gzip) {
                        var full_fn =  cadPartPointCloud.getEntryFullFileName(def.storage.blob_index);
                        // A mapped file lets native code decode the fragment in place. When no
                        // mapping is available, the code falls back to reading the stored entry
                        // through a BinaryReader.
                        var fileMap = THIS.fileMapManager.Use(full_fn);
                        if (fileMap != null) {
                            try {
                                var _args = new Load_PC_FragmentArgs() {
                                    vertices = vertices,
                                    colors = colors,
                                    vertices_count = def.verticesCount,
                                    aabb_min_x = aabb_min.x,
                                    aabb_min_y = aabb_min.y,
                                    aabb_min_z = aabb_min.z,
                                    scale = cadPartPointCloud.tree.scale,
                                    attribs = attribs.ConvertAll<byte>(attr => (byte)attr).ToArray()
                                };
                                // The argument block goes through a handle and its address is
                                // passed to native code. The handle is released right after the
                                // call, before the result is checked.
                                var args = GCHandleAlloc(_args);
                                // The point data begins tree_len bytes after the fragment's
                                // storage offset, because the node's tree data comes first.
                                var res = SceneBuilder_LoadPointCloudFragment(fileMap.basePtr, fileMap.baseOffset + def.storage.offset + def.tree_len, GCHandleAddr(args));
                                args.Free();
                                if (!res)
                                    throw new Exception("Error reading fragment from file " + full_fn);
                            }
                            finally {
                                // The mapping is released in the finally block, so it is given
                                // back even when the native read fails and throws.
                                THIS.fileMapManager.UnUse(fileMap);
                            }
                        }
                        else {
                            using (var stream = ((Storage) cadPartPointCloud.storage).OpenEntry(
                                       cadPartPointCloud.getBlobPath(def.storage.blob_index))) {
                                var reader = new BinaryReader(stream);
                                // This uses the same start position as the native path: the
                                // storage offset plus tree_len.
                                stream.Position = def.storage.offset + def.tree_len;
                                var verticesCount = def.verticesCount;
                                for (var i = 0; i < verticesCount; i++) {
                                    // Each point is stored as one record with its attributes in
                                    // the order of pointAttributes, so every attribute is read for
                                    // point i before point i+1 starts. For example, with scale
                                    // 0.001, raw position ints (1000, 2000, 3000), aabb_min (10,
                                    // 0, 0) and no X mirroring, the point becomes (11, 2, 3).
                                    foreach (var attr in attribs) {
                                        if (attr == PointCloudJS.PointAttribute.POSITION_CARTESIAN)
                                            vertices[i] = (float) scale * new Vector3(
                                                              x_sign * reader.ReadInt32(), reader.ReadInt32(),
                                                              reader.ReadInt32()) + aabb_min;
                                        else if (attr == PointCloudJS.PointAttribute.COLOR_PACKED)
                                            colors[i] = new Color32(
                                                reader.ReadByte(), reader.ReadByte(), reader.ReadByte(),
                                                reader.ReadByte());
                                        else if (attr == PointCloudJS.PointAttribute.INTENSITY) {
                                            // An intensity value replaces the color with a grey
                                            // level whose alpha is always 255.
                                            var intensity = reader.ReadUInt16();
                                            var color = (byte) (256 * intensity / MEMORY_ALL);
                                            colors[i] = new Color32(color, color, color, 0xff);
                                        }
                                        else {
                                            // An attribute without a handler throws here. Because
                                            // the stream is positional, the bytes of the remaining
                                            // attributes could not be interpreted anyway.
                                            throw new Exception(string.Format("Unknown fragment PointAttribute {0}",
                                                attr));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    else
                        throw new Exception(string.Format("Unknown fragment format: {0}", def.storage.format));
                    // Reached only after one of the two read paths has finished without an
                    // exception.
                    return true;
                }
                catch (Exception ex) {
                    Log.Write("SceneBuilder thread: {0}", ex.ToString());
                    return false;
                }
                finally {
                }
            }

            /// <summary>
            /// Builds a Unity Mesh from the buffer's arrays and then clears the buffer. When items
            /// are passed, they must be the fragments that were concatenated into this buffer, in
            /// the same order, so that vertex counts can be matched to the combined vertex range.
            /// </summary>
            public Mesh Update(bool isUploadMeshData = true, List<FragmentCombineItem> items = null) {
                var meshTopology = MeshTopology.Triangles; // 0
                // The stored topology code is mapped to a Unity MeshTopology. Any value not listed
                // keeps the Triangles default.
                switch ((Scene3Fragment3Def.Topology)this.topology) {
                    case Scene3Fragment3Def.Topology.Lines:
                        meshTopology = MeshTopology.Lines;
                        break;
                    case Scene3Fragment3Def.Topology.LineStrip:
                        meshTopology = MeshTopology.LineStrip;
                        break;
                    case Scene3Fragment3Def.Topology.Points:
                        meshTopology = MeshTopology.Points;
                        break;
                    case Scene3Fragment3Def.Topology.TriangleStrip:
                        meshTopology = MeshTopology.Quads;
                        break;
                }

                // Drawing several concatenated line strips as a single strip would connect the
                // last vertex of one item to the first vertex of the next. Such strips are
                // therefore rewritten below as an independent line list.
                var useConvertToTriangles =
                    meshTopology == MeshTopology.LineStrip &&
                    items?.Count > 1;
                
                // Optional channels are assigned only when present; a channel that is left null is
                // simply not set on the mesh.
                var mesh = new Mesh() {
                    vertices = vertices,
                }
                ;
                if(colors != null)
                    mesh.colors32 = colors;
                if(normals != null)
                    mesh.normals = normals;
                if(tangents != null)
                    mesh.tangents = tangents;
                if(uvs1 != null)
                    mesh.uv = uvs1;
                if(uvs2 != null)
                    mesh.uv2 = uvs2;

                mesh.subMeshCount = 1;
                // When the buffer's surface array has at most one entry, index lists are generated
                // here. Otherwise surface is used directly as the index list.
                if (surface.Length <= 1) {
                    var surface_count = 0;
                    int[] indices_array = null;
                    // Each strip of n vertices becomes n-1 segments, which is 2(n-1) = n + (n-2)
                    // indices. Strips with fewer than two vertices add nothing to the count.
                    if (useConvertToTriangles) {
                        meshTopology = MeshTopology.Lines;
                        
                        foreach (var item in items) {
                            // This first pass only sizes the index array, so that the rented array
                            // is large enough before any index is written.
                            THIS.GetObjRegularAccess(item.objId, out var obj);
                            var fragment = obj.instanceCadPart.cadPart.fragments[obj.Const.fragment_index + item.fragment_offset];
                            var verticesCount = ((FragmentMem) fragment).def.verticesCount;
                            if (verticesCount > 1)
                                surface_count += verticesCount + (verticesCount - 2);
                        }
                        
                        if (surface_count > 0) {
                            // ArrayPool may hand back an array longer than requested. SetIndices
                            // is given an explicit length, so any extra tail of the array is
                            // ignored.
                            indices_array = System.Buffers.ArrayPool<int>.Shared.Rent(surface_count);
                            var indices_pos = 0;
                            var local_vert_idx = 0;

                            // Indices are written per item with a running vertex counter. For an
                            // item with 3 vertices starting at index 0, the output is 0,1,1,2, and
                            // the next item starts at index 3.
                            foreach (var item in items) {
                                THIS.GetObjRegularAccess(item.objId, out var obj);
                                var fragment = obj.instanceCadPart.cadPart.fragments[obj.Const.fragment_index + item.fragment_offset];
                                var verticesCount = ((FragmentMem) fragment).def.verticesCount;
                                var count_minus_1 = verticesCount - 2;
                                // Every vertex between the first and the last is emitted twice:
                                // once as the end of one segment and once as the start of the
                                // next.
                                if (count_minus_1 >= 0) {
                                    indices_array[indices_pos++] = local_vert_idx++;
                                    while(count_minus_1-- > 0) {
                                        indices_array[indices_pos++] = local_vert_idx;
                                        indices_array[indices_pos++] = local_vert_idx++;
                                    }
                                    indices_array[indices_pos++] = local_vert_idx++;
                                }
                            }
                        }
                    }
                    else {
                        // Any other case gets an identity index list 0..Length-1, one index per
                        // vertex.
                        surface_count = vertices.Length;
                        indices_array = System.Buffers.ArrayPool<int>.Shared.Rent(surface_count);
                        for (var i = 0; i < surface_count; i++) {
                            indices_array[i] = i;
                        }
                    }

                    if (surface_count > 0)
                    {
                        // The final argument asks Unity to recalculate the mesh bounds from the
                        // indexed vertices.
                        mesh.SetIndices(
                            indices_array, 
                            0, 
                            surface_count, 
                            meshTopology, 
                            0, 
                            true);
                        
                        // Unity copies the index data into the mesh, so the pooled array can be
                        // returned as soon as SetIndices completes.
                        System.Buffers.ArrayPool<int>.Shared.Return(indices_array);
                    }
                }
                else {
                    mesh.SetIndices(surface, meshTopology, 0);
                }

                // UploadMeshData(true) sends the data to the GPU and drops the CPU-side copy, so
                // the mesh is no longer readable from script after this call.
                if (isUploadMeshData)
                    mesh.UploadMeshData(true);
                // The buffer's arrays are cleared after the mesh has taken its data, which makes
                // the Buf reusable.
                clear();
                return mesh;
            }

            /// <summary>
            /// The Conditional attribute removes calls to these timing hooks unless SB_TIMING_LOG
            /// is defined.
            /// </summary>
            [Conditional("SB_TIMING_LOG")]
            internal static void DevResetStat() {
                return;
            }

            [Conditional("SB_TIMING_LOG")]
            internal static void DevPrintStat() {
                return;
            }
            
            [Conditional("SB_TIMING_LOG")]
            static void StartTiming() {
            }

            [Conditional("SB_TIMING_LOG")]
            static void StopTiming(int numPoints) {
            }
        }

        /// <summary>
        /// Refers to one source fragment by its object and by an offset added to that object's
        /// fragment_index in its CadPart's fragment array.
        /// </summary>
        public struct FragmentCombineItem {
            public ObjID objId;
            public int fragment_offset;
        }

        /// <summary>
        /// Update moves a fragment from LoadingMain to Loaded, or back to LoadingThread when data
        /// or textures are not yet ready. From LoadingMainBreak it returns the fragment to None.
        /// </summary>
        public enum LoadState {
            None, // 0
            LoadingThread, // 1
            LoadingTexture, // 2
            LoadingMain, // 3
            LoadingMainBreak, // 4
            Loaded, // 5
        }
    }

    /// <summary>
    /// Merges the mesh fragments listed in items into one mesh with world-space vertices. The
    /// merged mesh uses a single MaterialMem instead of looking up per-part materials.
    /// </summary>
    private class FragmentCombine: Fragment {
        public FragmentCombine next;
        public List<FragmentCombineItem> items = new List<FragmentCombineItem>();
        public int visible_color;
        public MaterialMem materialMem;
        public int render_tick;

        /// <summary>
        /// An unused fragment counts as unloadable when it is Loaded. When it is in None, it counts
        /// only if its material is also unused and still holds textures that are assigned or known
        /// to the texture GC. Any in-between load state reports false so that a load in progress is
        /// not disturbed.
        /// </summary>
        public override bool IsUnloadingMeshOrMaterial(CadPart cadPart) {
            if (useCounter != 0)
                return false;
            if (LoadState.Loaded == loadState)
                return true;
            if (loadState != LoadState.None)
                return false;

            var mat = materialMem;
            return null != mat && mat.useCounter == 0 && (mat.texturesAssigned || mat.ExistTextureGC(cadPart));
        }

        /// <summary>
        /// The strategy tick guard adds this fragment's driver memory at most once per tick, even
        /// when several objects reach the same fragment.
        /// </summary>
        public override void MemCheckFrustum(CadPart cadPart) {
            if (strategy_tick != THIS.strategy.cur_tick) {
                strategy_tick = THIS.strategy.cur_tick;
                THIS.strategy.cur_check_frustum_mem += memUsage.driver;
                materialMem.MemCheckFrustum(cadPart);
            }
        }

        /// <summary>
        /// Unlike MemCheckFrustum, this has no tick guard, so every call adds the memory again.
        /// </summary>
        public override void MemCheckGC(CadPart cadPart) {
            THIS.strategy.cur_check_frustum_mem += memUsage.driver;
            materialMem.MemCheckGC(cadPart);
        }

        public override void ClearStrategyTick(CadPart cadPart) {
            strategy_tick = 0;
            materialMem.ClearStrategyTick(cadPart);
        }

        /// <summary>
        /// The shared material is released only when the last user goes, as the counter drops from
        /// 1 to 0.
        /// </summary>
        public override void UnUse(CadPart cadPart) {
            if (useCounter == 1)
                materialMem.UnUse(cadPart);
            --useCounter;
        }

        public override bool ExistTextureNativeCreating(CadPart cadPart) {
            return materialMem.ExistNativeCreating(cadPart);
        }

        public override bool ExistTextureNativeCreated(CadPart cadPart) {
            return materialMem.ExistNativeCreated(cadPart);
        }
        /// <summary>
        /// Builds the combined vertex buffer in two passes over items: first it adds up the sizes,
        /// then it loads each part at its offset and moves it into world space. It returns false if
        /// the buffer cannot be created or the worker thread is stopping.
        /// </summary>
        public override bool Load(CadPart cadPart, bool worksIsEmpty) {
            if (!meshCreated) {
                // mesh not created
                if (null == buf || !buf.loaded) {
                    // mesh data not loaded
                    // ACHTUNG: topology зависит от порядка items в списке
                    var def = new Fragment3Def();
                    // The summed counts size the combined buffer. exist and topology are
                    // overwritten on each step, so the last item decides them.
                    foreach (var item in items) {
                        THIS.GetObjRegularAccess(item.objId, out var obj);
                        
                        var fragment = obj.instanceCadPart.cadPart.fragments[obj.Const.fragment_index + item.fragment_offset];
                        var _def = ((FragmentMem) fragment).def;
                        def.exist = _def.exist; // for normales
                        def.topology = _def.topology;
                        def.verticesCount += _def.verticesCount;
                        def.indicesCount += _def.indicesCount;
                    }
                    if (null == buf)
                        buf = THIS.fragmentBuf_New();
                    if (!buf.create(def))
                        return false;
                    var vertices_offset = 0;
                    var indices_offset = 0;
                    // vertices_offset and indices_offset give the slice in which each item's data
                    // is written inside the combined arrays.
                    for (var i = 0; i < items.Count; ++i) {
                        var item = items[i];
                        THIS.GetObjRegularAccess(item.objId, out var obj);
                        
                        var cp = obj.instanceCadPart.cadPart;
                        var fragment = (FragmentMem) cp.fragments[obj.Const.fragment_index + item.fragment_offset];
                        var verticesCount = fragment.def.verticesCount;
                        var indicesCount = fragment.def.indicesCount;
                        // When an item fails to load while the thread is still running, its slice
                        // is left untransformed. The offsets still advance, so later items stay in
                        // their own slots.
                        if (buf.load(cp, fragment.def, vertices_offset, indices_offset)) {
                            var op = cp.getObject(obj.indxObj);
                            // The instance matrix is applied after the object's own matrix, which
                            // takes fragment-local vertices into world space.
                            var matrix = obj.instanceCadPart.matrix * op.matrix;

                            for (var j = 0; j < verticesCount; j++) {
                                var jj = j + vertices_offset;
                                buf.vertices[jj] = matrix.MultiplyPoint3x4(buf.vertices[jj]);
                            }

                            if (def.exist_normals) {
                                // Normals are transformed with the inverse transpose, which keeps
                                // them perpendicular to surfaces under non-uniform scale.
                                matrix = matrix.inverse.transpose;
                                for (var j = 0; j < verticesCount; j++) {
                                    var jj = j + vertices_offset;
                                    buf.normals[jj] = matrix.MultiplyVector(buf.normals[jj]);
                                }
                            }
                        }
                        else if (!THIS.thread.Run) {
                            // A stopped worker thread aborts the load and leaves buf.loaded false,
                            // so a later Load call starts again.
                            return false;
                        }

                        vertices_offset += verticesCount;
                        indices_offset += indicesCount;
                    }

                    buf.loaded = true;
                    // MemInc(true) records the loaded buffer. Update and UnloadLoaded undo it with
                    // MemInc(false).
                    MemInc(true);
                }
            }

            var res = materialMem.Load(cadPart);
            // The non-short-circuit & evaluates both sides. When the work queue is empty, a
            // material that fails to load is skipped and the fragment is still treated as loaded.
            if (!res & worksIsEmpty) {
                materialMem.SkipLoad(cadPart, true);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Runs the main-thread half of loading. Mesh creation needs buf to be loaded; otherwise
        /// the state goes back to LoadingThread so the worker is scheduled again.
        /// </summary>
        public override void Update(CadPart cadPart) {
            if (IsLoadingMain) {
                if (!meshCreated) {
                    if (null == buf || !buf.loaded) {
                        loadState = LoadState.LoadingThread;
                        return;
                    }
                    // The items list is passed so Buf.Update can split concatenated line strips
                    // per item.
                    mesh = buf.Update(items: items);
                    THIS.fragmentBuf_Free(buf);
                    buf = null;
                    MemRealInc(true);
                }
                // Textures that are not ready send the fragment back to LoadingThread, even though
                // the mesh has already been built.
                if (!materialMem.UpdateTextures(cadPart)) {
                    loadState = LoadState.LoadingThread;
                    return;
                }
                materialMem.Update(cadPart, true);
                loadState = LoadState.Loaded;
            }
            else if (IsLoadingMainBreak || IsUnloadingMeshOrMaterial(cadPart)) {
                if (meshCreated) {
                    MemRealInc(false);
                    mesh = null;
                }
                if (loadState == LoadState.Loaded)
                    MemInc(false);
                else if (buf?.loaded ?? false) {
                    buf.clear();
                    THIS.fragmentBuf_Free(buf);
                    buf = null;
                    MemInc(false);
                }
                materialMem.SkipLoad(cadPart, false);
                materialMem.Update(cadPart, false);
                loadState = LoadState.None;
            }
        }

        /// <summary>
        /// Drops only a fully loaded fragment's mesh and memory counts. Other states are left
        /// alone.
        /// </summary>
        public override void UnloadLoaded(CadPart cadPart) {
            if (loadState == LoadState.Loaded) {
                if (meshCreated) {
                    MemRealInc(false);
                    mesh = null;
                }
                MemInc(false);
                loadState = LoadState.None;
            }
        }

        /// <summary>
        /// Releases the mesh, the buffer and the textures without touching the memory counters.
        /// </summary>
        public override void delete(CadPart cadPart) {
            loadState = LoadState.None;
            mesh = null;
            if (buf != null) {
                buf.clear();
                THIS.fragmentBuf_Free(buf);
                buf = null;
            }
            materialMem.deleteTextures(cadPart);
        }
    }

    /// <summary>
    /// A single mesh fragment read from the part's fragment table. Its material is looked up
    /// through def.material_index in the owning CadPart.
    /// </summary>
    private class FragmentMem : Fragment {
        public Fragment3Def def;

        public override bool IsUnloadingMeshOrMaterial(CadPart cadPart) {
            if (useCounter != 0)
                return false;
            if (LoadState.Loaded == loadState)
                return true;
            if (loadState != LoadState.None)
                return false;

            // Same rule as in FragmentCombine, except that the material comes from the CadPart's
            // materials array.
            var mat = cadPart.materials[MaterialIndex];
            return mat.useCounter == 0 && (mat.texturesAssigned || mat.ExistTextureGC(cadPart));
        }

        private static int _SIZEOF;

        /// <summary>
        /// Computed once as the base Fragment size plus the native definition struct; zero marks
        /// the value as not yet computed.
        /// </summary>
        public static unsafe int SIZEOF {
            get {
                if (0 == _SIZEOF) 
                    _SIZEOF = Fragment.SIZEOF + sizeof(vim.Fragment3Def);
                return _SIZEOF;
            }
        }

        public int MaterialIndex {
            get { return def.material_index; }
        }

        public override void MemCheckFrustum(CadPart cadPart) {
            if (strategy_tick != THIS.strategy.cur_tick) {
                strategy_tick = THIS.strategy.cur_tick;
                THIS.strategy.cur_check_frustum_mem += memUsage.driver;
                cadPart.materials[MaterialIndex].MemCheckFrustum(cadPart);
            }
        }

        public override void MemCheckGC(CadPart cadPart) {
            THIS.strategy.cur_check_frustum_mem += memUsage.driver;
            cadPart.materials[MaterialIndex].MemCheckGC(cadPart);
        }

        public override void ClearStrategyTick(CadPart cadPart) {
            strategy_tick = 0;
            cadPart.materials[MaterialIndex].ClearStrategyTick(cadPart);
        }

        /// <summary>
        /// The material's use count is released on every call, matching Use, which adds one to it
        /// every time.
        /// </summary>
        public override void UnUse(CadPart cadPart) {
            cadPart.materials[MaterialIndex].UnUse(cadPart);
            --useCounter;
        }

        public void Use(CadPart cadPart) {
            ++useCounter;
            cadPart.materials[MaterialIndex].Use(cadPart);
        }

        public override bool ExistTextureNativeCreating(CadPart cadPart) {
            return cadPart.materials[MaterialIndex].ExistNativeCreating(cadPart);
        }

        public override bool ExistTextureNativeCreated(CadPart cadPart) {
            return cadPart.materials[MaterialIndex].ExistNativeCreated(cadPart);
        }

        public override bool Load(CadPart cadPart, bool worksIsEmpty) {
            if (!meshCreated) {
                // mesh not created
                if (null == buf || !buf.loaded) {
                    // mesh data not loaded
                    if (null == buf)
                        buf = THIS.fragmentBuf_New();
                    if (!buf.create(def))
                        return false;
                    // The load result is not checked, and the buffer is marked loaded either way.
                    // Zero offsets place the data at the start of the buffer.
                    buf.load(cadPart, def, 0, 0);
                    buf.loaded = true;
                    MemInc(true);
                }
            }

            var res = cadPart.materials[MaterialIndex].Load(cadPart);
            if (!res & worksIsEmpty) {
                cadPart.materials[MaterialIndex].SkipLoad(cadPart, true);
                res = true;
            }
            return res;
        }

        /// <summary>
        /// Same state handling as the combined fragment, except that Buf.Update gets no items, so a
        /// line strip stays a single strip.
        /// </summary>
        public override void Update(CadPart cadPart) {
            if (IsLoadingMain) {
                if (!meshCreated) {
                    if (null == buf || !buf.loaded) {
                        loadState = LoadState.LoadingThread;
                        return;
                    }
                    mesh = buf.Update();
                    THIS.fragmentBuf_Free(buf);
                    buf = null;
                    MemRealInc(true);
                }
                var mat = cadPart.materials[MaterialIndex];
                if (!mat.UpdateTextures(cadPart)) {
                    loadState = LoadState.LoadingThread;
                    return;
                }
                mat.Update(cadPart, true);
                loadState = LoadState.Loaded;
            }
            else if (IsLoadingMainBreak || IsUnloadingMeshOrMaterial(cadPart)) {
                if (meshCreated) {
                    MemRealInc(false);
                    mesh = null;
                }
                if (loadState == LoadState.Loaded)
                    MemInc(false);
                else if (buf?.loaded ?? false) {
                    buf.clear();
                    THIS.fragmentBuf_Free(buf);
                    buf = null;
                    MemInc(false);
                }
                var mat = cadPart.materials[MaterialIndex];
                mat.SkipLoad(cadPart, false);
                mat.Update(cadPart, false);
                loadState = LoadState.None;
            }
        }

        public override void UnloadLoaded(CadPart cadPart) {
            if (loadState == LoadState.Loaded) {
                if (meshCreated) {
                    MemRealInc(false);
                    mesh = null;
                }
                MemInc(false);
                loadState = LoadState.None;
            }
        }

        public override void delete(CadPart cadPart) {
            loadState = LoadState.None;
            mesh = null;
            if (buf != null) {
                buf.clear();
                THIS.fragmentBuf_Free(buf);
                buf = null;
            }
            cadPart.materials[MaterialIndex].deleteTextures(cadPart);
        }

        private static float _linesCoPlanerThreshold = 0.007f;

        /// <summary>
        /// Passes the ray from raySource to rayTarget to native code, which reads the mapped
        /// fragment file. The same argument struct carries inputs and outputs: after the call,
        /// f0..f2 hold the hit normal, f3 the backface flag and f4..f12 the three triangle
        /// vertices. A negative result means no hit, and -1 is also returned when the file cannot
        /// be mapped.
        /// </summary>
        public override unsafe float Intersect(CadPart cadPart, ref IntersectData data) {
            var full_fn = cadPart.getEntryFullFileName(def.storage.blob_index);
            var fileMap = THIS.fileMapManager.Use(full_fn);
            if (fileMap != null) {
                var _args = new IntersectFragmentArgs() {
                    mem = fileMap.basePtr,
                    offset = fileMap.baseOffset + def.storage.offset,
                    tree_len = def.tree_len,
                    verticesCount = def.verticesCount,
                    indicesCount = def.indicesCount,
                    format = def.storage.format,
                    topology = def.topology,
                    lenght = (int) def.storage.lenght,
                    f0 = data.raySource.x,
                    f1 = data.raySource.y,
                    f2 = data.raySource.z,
                    f3 = data.rayTarget.x,
                    f4 = data.rayTarget.y,
                    f5 = data.rayTarget.z,
                    f6 = _linesCoPlanerThreshold
                };
                // The struct lives on the stack, and its address stays valid for the whole
                // synchronous native call.
                var res = SceneBuilder_IntersectFragment(new IntPtr(&_args));
                if (res >= 0) {
                    data.normal.x = _args.f0;
                    data.normal.y = _args.f1;
                    data.normal.z = _args.f2;
                    data.backface = _args.f3 > 0;
                    data.vert0.x = _args.f4;
                    data.vert0.y = _args.f5;
                    data.vert0.z = _args.f6;
                    data.vert1.x = _args.f7;
                    data.vert1.y = _args.f8;
                    data.vert1.z = _args.f9;
                    data.vert2.x = _args.f10;
                    data.vert2.y = _args.f11;
                    data.vert2.z = _args.f12;
                }
                // Released only on the mapped path, since no mapping is held otherwise.
                fileMap.UnUse();
                return res;
            }
            return -1;
        }

        /// <summary>
        /// Reads triangle faceIdx from a mapping the caller already holds and does not release it.
        /// Only Triangles topology is accepted. A true return means only that the query ran; the
        /// vertices are filled in only when the native result is non-negative.
        /// </summary>
        internal unsafe bool GetTriangle(int faceIdx, FileMapManager.FileMap fileMap, ref IntersectData data) {
            if (def.topology != (int)Scene3Fragment3Def.Topology.Triangles)
                return false;
            if (fileMap != null) {
                var _args = new IntersectFragmentArgs() {
                    mem = fileMap.basePtr,
                    offset = fileMap.baseOffset + def.storage.offset,
                    tree_len = def.tree_len,
                    verticesCount = def.verticesCount,
                    indicesCount = def.indicesCount,
                    format = def.storage.format,
                    lenght = (int) def.storage.lenght,
                    f0 = faceIdx,
                };
                var res = SceneBuilder_GetFragmentTriangle(new IntPtr(&_args));
                if (res >= 0f) {
                    data.vert0.x = _args.f4;
                    data.vert0.y = _args.f5;
                    data.vert0.z = _args.f6;
                    data.vert1.x = _args.f7;
                    data.vert1.y = _args.f8;
                    data.vert1.z = _args.f9;
                    data.vert2.x = _args.f10;
                    data.vert2.y = _args.f11;
                    data.vert2.z = _args.f12;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the triangles of the fragment against the segment from pUp to pDown with radius
        /// r. On success the native code returns the nearest point in f0..f2 and the closest point
        /// in f3..f5.
        /// </summary>
        public override unsafe bool Nearest(CadPart cadPart, Vector3 pUp, Vector3 pDown, float r,
            ref Vector3 nearest, ref Vector3 closest) {
            if (def.topology != (int) Scene3Fragment3Def.Topology.Triangles)
                return false;
            var full_fn = cadPart.getEntryFullFileName(def.storage.blob_index);
            var fileMap = THIS.fileMapManager.Use(full_fn);
            if (fileMap != null) {
                var _args = new IntersectFragmentArgs() {
                    mem = fileMap.basePtr,
                    offset = fileMap.baseOffset + def.storage.offset,
                    tree_len = def.tree_len,
                    verticesCount = def.verticesCount,
                    indicesCount = def.indicesCount,
                    format = def.storage.format,
                    topology = def.topology,
                    lenght = (int) def.storage.lenght,
                    f0 = pUp.x,
                    f1 = pUp.y,
                    f2 = pUp.z,
                    f3 = pDown.x,
                    f4 = pDown.y,
                    f5 = pDown.z,
                    f6 = r
                };
                var res = SceneBuilder_NearestFragment(new IntPtr(&_args));
                if (res) {
                    nearest.x = _args.f0;
                    nearest.y = _args.f1;
                    nearest.z = _args.f2;
                    closest.x = _args.f3;
                    closest.y = _args.f4;
                    closest.z = _args.f5;
                }
                fileMap.UnUse();
                return res; 
            }
            return false;
        }

        public FragmentMem(Fragment3Def def) {
            this.def = def;
            memUsage = new MemUsage(def);
        }

        /// <summary>
        /// Reads fixed-size Fragment3Def records from each storage entry in turn and creates one
        /// FragmentMem per record. pos runs across all entries, so array order follows storage
        /// order, which is the order that fragment_index plus fragment_offset refers to.
        /// </summary>
        public static unsafe FragmentMem[] CreateAll(CadPart cadPart) {
            var storage = cadPart.sceneDef.fragments;
            var num = cadPart.getStorageItemsCount(storage);
            var fragments = new FragmentMem[num];
            if (0 < num) {
                var pos = 0;
                bool hasLines = false;
                foreach (var stor in storage) {
                    var full_fn = cadPart.getEntryFullFileName(stor.blob_index);
                    var fileMap = THIS.fileMapManager.Use(full_fn);
                    var def = new Fragment3Def();
                    var def_size = Marshal.SizeOf(typeof(Fragment3Def));
                    for (var i = 0; i < stor.items_count; ++i) {
                        // Record i of an entry starts at offset + i * def_size and is copied into
                        // the stack struct def. The FragmentMem constructor then takes its own
                        // copy, so def can be reused for the next record.
                        fileMap.Read(
                            stor.offset + i * def_size,
                            new IntPtr(&def),
                            def_size);
                        fragments[pos] = new FragmentMem(def);
                        var topology = def.topology;
                        if (topology == (int) Scene3Fragment3Def.Topology.Lines ||
                            topology == (int) Scene3Fragment3Def.Topology.LineStrip)
                            hasLines = true;
                        ++pos;
                    }
                    fileMap.UnUse();
                }

                // Logged once per part when any Lines or LineStrip fragment was seen.
                if (hasLines)
                    Log.Write("hasLines");
            }

            return fragments;
        }
    }

    private partial class FragmentPointCloud : Fragment {
        /// <summary>
        /// Point-cloud fragments have no material, so their checks and use counting cover the
        /// fragment alone.
        /// </summary>
        public FragmentPointCloud3Def def;
        private static int _SIZEOF;

        public static unsafe int SIZEOF {
            get {
                if (0 == _SIZEOF)
                    _SIZEOF = Fragment.SIZEOF + sizeof(vim.FragmentPointCloud3Def);
                return _SIZEOF;
            }
        }

        public override void MemCheckFrustum(CadPart cadPart) {
            if (strategy_tick != THIS.strategy.cur_tick) {
                strategy_tick = THIS.strategy.cur_tick;
                THIS.strategy.cur_check_frustum_mem += memUsage.driver;
            }
        }

        public override void MemCheckGC(CadPart cadPart) {
            THIS.strategy.cur_check_frustum_mem += memUsage.driver;
        }

        public override void ClearStrategyTick(CadPart cadPart) {
            strategy_tick = 0;
        }

        public override void UnUse(CadPart cadPart) {
            --useCounter;
        }

        public void Use(CadPart cadPart) {
            ++useCounter;
        }

        /// <summary>
        /// After the buffer is filled it always reports success. The outcome of buf.load is not
        /// checked, and worksIsEmpty is not used.
        /// </summary>
        public override bool Load(CadPart cadPart, bool worksIsEmpty) {
            if (!meshCreated) {
                // mesh not created
                if (null == buf || !buf.loaded) {
                    // mesh data not loaded
                    var cloudPoint = (CadPartPointCloud) cadPart;
                    if (null == buf)
                        buf = THIS.fragmentBuf_New();
                    if (!buf.create(cloudPoint, def))
                        return false;
                    buf.load(cloudPoint, def);
                    buf.loaded = true;
                    MemInc(true);
                }
            }

            return true;
        }

        public override void Update(CadPart cadPart) {
            if (IsLoadingMain) {
                if (!meshCreated) {
                    if (null == buf || !buf.loaded) {
                        loadState = LoadState.LoadingThread;
                        return;
                    }
                    mesh = buf.Update();
                    THIS.fragmentBuf_Free(buf);
                    buf = null;
                    MemRealInc(true);
                }
                loadState = LoadState.Loaded;
            }
            else if (IsLoadingMainBreak || IsUnloading) {
                if (meshCreated) {
                    MemRealInc(false);
                    mesh = null;
                }
                if (loadState == LoadState.Loaded)
                    MemInc(false);
                else if (buf?.loaded ?? false) {
                    buf.clear();
                    THIS.fragmentBuf_Free(buf);
                    buf = null;
                    MemInc(false);
                }
                loadState = LoadState.None;
            }
        }

        public override void UnloadLoaded(CadPart cadPart) {
            if (loadState == LoadState.Loaded) {
                if (meshCreated) {
                    MemRealInc(false);
                    mesh = null;
                }
                MemInc(false);
                loadState = LoadState.None;
            }
        }

        public override void delete(CadPart cadPart) {
            loadState = LoadState.None;
            mesh = null;
            if (buf != null) {
                buf.clear();
                THIS.fragmentBuf_Free(buf);
                buf = null;
            }
        }


        public FragmentPointCloud(CadPartPointCloud cadPart, FragmentPointCloud3Def def) {
            this.def = def;
            memUsage = new MemUsage(cadPart, def);
        }

        /// <summary>
        /// Works the same way as FragmentMem.CreateAll, but reads FragmentPointCloud3Def records,
        /// and each fragment's memory usage also takes the point-cloud part into account.
        /// </summary>
        public static unsafe FragmentPointCloud[] CreateAll(CadPartPointCloud cadPart) {
            var storage = cadPart.sceneDef.fragments;
            var num = cadPart.getStorageItemsCount(storage);
            var fragments = new FragmentPointCloud[num];
            if (0 < num) {
                var pos = 0;
                foreach (var stor in storage) {
                    var full_fn = cadPart.getEntryFullFileName(stor.blob_index);
                    var fileMap = THIS.fileMapManager.Use(full_fn);
                    var def = new vim.FragmentPointCloud3Def();
                    var def_size = Marshal.SizeOf(typeof(vim.FragmentPointCloud3Def));
                    for (var i = 0; i < stor.items_count; ++i) {
                        fileMap.Read(
                            stor.offset + i * def_size,
                            new IntPtr(&def),
                            def_size);
                        fragments[pos] = new FragmentPointCloud(cadPart, def);
                        ++pos;
                    }
                    fileMap.UnUse();
                }
            }
            return fragments;
        }
    }
}
