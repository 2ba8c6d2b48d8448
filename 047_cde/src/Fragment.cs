/*
 * Base type for loadable scene fragments and their geometry buffers. Buf.create estimates memory,
 * gets arrays from CycleBuf and adds the estimate to a shared strategy counter. Buf.load then
 * fills those arrays from the part's blob: through a native decoder over a memory-mapped file when
 * FileMapManager can map it, otherwise by decoding format 1 or 2 with a BinaryReader. Buf.clear
 * returns the arrays and subtracts the estimate. MemUsage is a separate per-fragment estimate that
 * MemInc and MemRealInc add to or remove from shared totals. Fragment holds load state and mesh,
 * with virtual members whose defaults do nothing or report no result.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Linq;

using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Concurrent;

using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Vector4 = UnityEngine.Vector4;

using amazon.lib;


using vim;
using ralveto.ProjectExtensions.CadParts;


public sealed partial class SceneBuilder
{
    public partial class Fragment
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MemUsage
        {
   
            public int sys;
            public int driver;
            public void Inc(MemUsage other)
            {
                sys += other.sys;
                driver += other.driver;
            }
            public void clear()
            {
                sys = 0;
                driver = 0;
            }
            public MemUsage(MemUsage other)
            {
                sys = other.sys;
                driver = other.driver;
            }           
            /// <summary>
            /// Point clouds cost 12 bytes of position plus 4 bytes of color per vertex, the same in
            /// both pools. Example: 1000 vertices gives 16000.
            /// </summary>
            public MemUsage(CadPartPointCloud cadPartPointCloud, FragmentPointCloud3Def def)
            {
                driver = 0;
                int v = def.verticesCount;
                driver += v * 3 * 4;
                driver += v * 4;

                sys = driver;            
            }           
            /// <summary>
            /// Per vertex: 12 bytes of position, plus 12 for normals, 16 for tangents, 8 per UV set
            /// and 4 for colors when present; each index costs 2 bytes. driver gets a further 2048
            /// after sys is copied. Example: 100 vertices with normals and 300 indices give sys
            /// 3000 and driver 5048.
            /// </summary>
            public MemUsage(Fragment3Def def)
            {
                driver = 0;
                int v = def.verticesCount;
                driver += v * 3 * 4;
                if (def.exist_normals)
                    driver += v * 3 * 4;
                if (def.exist_tangents)
                    driver += v * 4 * 4;
                if (def.exist_uv1)
                    driver += v * 2 * 4;
                if (def.exist_uv2)
                    driver += v * 2 * 4;
                if (def.exist_colors)
                    driver += v * 4;
                driver += def.indicesCount * 2;
                sys = driver;

                driver += 2048 ;
            }

        }

        public int useCounter;

        public MemUsage memUsage;
        /// <summary>
        /// Computed once on first read: three ints, a MemUsage of two ints (8 bytes) and four more
        /// ints, giving 36.
        /// </summary>
        public static unsafe int SIZEOF
        {
            get
            {
                if (_SIZEOF == 0)
                    _SIZEOF = 4 * 3
                            + sizeof(MemUsage)
                            + 4 * 4;
                return _SIZEOF;
            }
        }
        private static int _SIZEOF = 0;

        protected Buf buf;
        public partial class Buf
        {
            public Buf next;

            public int topology;

            public UnityEngine.Vector3[] vertices;
            public UnityEngine.Color32[] colors;
            public UnityEngine.Vector2[] uvs1;
            public UnityEngine.Vector2[] uvs2;
            public UnityEngine.Vector3[] normals;
            public UnityEngine.Vector4[] tangents;
            public int[] surface;

            public IntPtr pVertices;
            public IntPtr pNormals;
            /// <summary>
            /// The estimate added to strategy.cur_mem_buf. Zero means nothing is allocated, and
            /// clear then does nothing.
            /// </summary>
            public Int32 memBuf;
  
            public bool loaded;

            /// <summary>
            /// Lookup tables for 256 equal steps over a full turn, where index i stands for i * 2π
            /// / 256. They are shared by all Buf instances and built on the first normal or tangent
            /// decode.
            /// </summary>
            static float[] sin256 = null, cos256 = null;
            private void initSinCos256()
            {
                if (sin256 != null)
                    return;

                sin256 = new float[256];
                cos256 = new float[256];

                for (int i = 0;i < 256; i++)
                {
                    double a = (double)i * Math.PI * 2 / 256;
                    sin256[i] = (float)Math.Sin(a);
                    cos256[i] = (float)Math.Cos(a);
                }
            }

            /// <summary>
            /// Returns the arrays through CycleBuf, subtracts exactly what create added, and zeroes
            /// memBuf so a second call does nothing.
            /// </summary>
            public void clear()
            {
                if (memBuf == 0) return;

                CycleBuf.FreeFragmentBuf(this);

                loaded = false;
                vertices = null;
                colors = null;
                uvs1 = null;
                uvs2 = null;
                normals = null;
                tangents = null;
                surface = null;

                lock (SceneBuilder.THIS.strategy.lock_mem)
                    SceneBuilder.THIS.strategy.cur_mem_buf -= memBuf;
                memBuf = 0;
            }

            /// <summary>
            /// The estimate allows 64 bytes of overhead per stream and 4 bytes per component,
            /// indices included. Example: 100 vertices, 300 indices and normals only give
            /// (64+1200)+(64+1200)+(64+1200) = 3792. It is counted only if CycleBuf allocated;
            /// otherwise memBuf is zeroed so clear does nothing.
            /// </summary>
            public bool create(Fragment3Def def)
            {
                topology = def.topology;

                int verticesCount = def.verticesCount;
                int over = 4 * 16;

                memBuf = over + 4 * 3 * verticesCount;

                memBuf += over + 4 * def.indicesCount;
          
                if (def.exist_colors)
                    memBuf += over + 4 * verticesCount;
                if (def.exist_uv1)
                    memBuf += over + 4 * 2 * verticesCount;
                if (def.exist_uv2)
                    memBuf += over + 4 * 2 * verticesCount;
                if (def.exist_normals)
                    memBuf += over + 4 * 3 * verticesCount;
                if (def.exist_tangents)
                    memBuf += over + 4 * 4 * verticesCount;

                bool ret = CycleBuf.AllocFragmentBuf(this, def);
                if (ret)
                {
                    lock (SceneBuilder.THIS.strategy.lock_mem)
                        SceneBuilder.THIS.strategy.cur_mem_buf += memBuf;
                }
                else
                    memBuf = 0;

                return ret;
            }

            /// <summary>
            /// Point clouds get topology 1 and only position and color streams. The Fragment3Def
            /// built here sets just the colors flag and leaves indicesCount at its default.
            /// </summary>
            public bool create(CadPartPointCloud cadPartPointCloud, FragmentPointCloud3Def def)
            {
                topology = 1; 
                
                int verticesCount = def.verticesCount;
                int over = 4 * 16;

                memBuf = over + 4 * 3 * verticesCount;
                memBuf += over + 4 * verticesCount;

                vim.Fragment3Def fragment3Def = new Fragment3Def()
                {
                    verticesCount = def.verticesCount,
                    exist = (int)Fragment3Def.Exist.Colors
                };

                bool ret = CycleBuf.AllocFragmentBuf(this, fragment3Def);
                if (ret)
                {
                    lock (SceneBuilder.THIS.strategy.lock_mem)
                        SceneBuilder.THIS.strategy.cur_mem_buf += memBuf;
                }
                else
                    memBuf = 0;

                return ret;
            }


            /// <summary>
            /// vertices_offset and indexes_offset place this fragment inside arrays that may hold
            /// more than one fragment, and every index read is rebased by vertices_offset. Any
            /// exception, including an unknown format, is logged and becomes false.
            /// </summary>
            public bool load(CadPart cadPart, Fragment3Def def, int vertices_offset, int indexes_offset)
            {
                try
                {
                    var fullFileName = cadPart.getEntryFullFileName(def.storage.blob_index);
                    var fileMap = THIS.fileMapManager.Use(fullFileName);
                    if (fileMap != null)
                    {
                        try
                        {
                            GCHandle h = GCHandleAlloc(new LoadFragmentArgs()
                            {
                                vertices = vertices,
                                indexes = surface,
                                colors = colors,
                                uvs1 = uvs1,
                                uvs2 = uvs2,
                                normals = normals,
                                tangents = tangents,
                                vertices_offset = vertices_offset,
                                vertices_count = def.verticesCount,
                                indexes_offset = indexes_offset,
                                indexes_count = def.indicesCount
                            });
                            // The native decoder receives the mapped base, the entry's byte offset
                            // past tree_len inside the view, the remaining length and the format.
                            bool r = SceneBuilder_LoadFragment(
                                       fileMap.basePtr,
                                       fileMap.baseOffset + def.storage.offset + def.tree_len,
                                       (int)(def.storage.lenght - def.tree_len),
                                       GCHandleAddr(h),
                                       def.storage.format);
                            // h is freed before the result check, so a false result does not leave
                            // it allocated.
                            h.Free();
                            if (!r)
                                throw new Exception(
                                    string.Format("Error reading fragment from file {0}", fullFileName));
                        }
                        finally
                        {
                            // Releases the use taken above; the mapping stays cached for later
                            // loads.
                            THIS.fileMapManager.UnUse(fileMap);
                        }
                    }
                    else
                    {

                        // Fallback when the file cannot be mapped: the same bytes are read through
                        // the storage stream.
                        using (var reader = cadPart.storage.OpenEntry(cadPart.getBlobPath(def.storage.blob_index)))
                        {

                            BinaryReader r = new BinaryReader(reader);
                            reader.Position = def.storage.offset + def.tree_len;
                            int i, count = def.verticesCount;
                            // Format 1 stores float positions, 16-bit indices, RGB color bytes
                            // (alpha set to 255) and float UVs, then 16-bit packed normals and
                            // tangents. Each stream is read in full before the next begins.
                            if (def.storage.format == 1)
                            {
                                for (i = 0; i < count; i++)
                                    vertices[vertices_offset + i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                // Indices are stored as 16-bit values, so one fragment addresses
                                // at most 65536 vertices before the vertices_offset rebase.
                                for (i = 0; i < def.indicesCount; i++)
                                    surface[indexes_offset + i] = vertices_offset + r.ReadUInt16();
                                if (def.exist_colors)
                                    for (i = 0; i < count; i++)
                                        colors[vertices_offset + i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
                                if (def.exist_uv1)
                                    for (i = 0; i < count; i++)
                                        uvs1[vertices_offset + i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                                if (def.exist_uv2)
                                    for (i = 0; i < count; i++)
                                        uvs2[vertices_offset + i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                                if (def.exist_normals)
                                {
                                    initSinCos256();
                                    for (i = 0; i < count; i++)
                                    {
                                        // The low byte indexes the polar angle θ and the high byte
                                        // the azimuth φ, giving (sinθ cosφ, sinθ sinφ, cosθ).
                                        // Example: n = 0x4000 gives b1 0 and b2 64, so (0, 0, 1).
                                        var n = r.ReadUInt16();
                                        var b1 = n & 255;
                                        var b2 = (n >> 8) & 255;
                                        normals[vertices_offset + i] = new Vector3(sin256[b1] * cos256[b2], sin256[b1] * sin256[b2], cos256[b1]);
                                    }
                                }

                                if (def.exist_tangents)
                                {
                                    initSinCos256();
                                    for (i = 0; i < count; i++)
                                    {
                                        var n = r.ReadUInt16();
                                        var b1 = n & 255;
                                        // Only 7 bits go to the azimuth, doubled to span the 256
                                        // steps, and the top bit sets w to -1, otherwise 1.
                                        // Example: n = 0x8040 gives b1 64, b2 0, w -1, so about
                                        // (1, 0, 0, -1).
                                        var b2 = (n >> 8) & 127;
                                        tangents[vertices_offset + i] = new Vector4(sin256[b1] * cos256[b2 * 2], sin256[b1] * sin256[b2 * 2], cos256[b1], ((n & 32768) != 0) ? -1 : 1);
                                    }
                                }
                            }
                            else
                                if (def.storage.format == 2)
                            {
                                // Format 2 starts with a per-axis scale and offset, and each
                                // position is offset + scale * its 16-bit value.
                                Vector3 scale = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                Vector3 offset = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                for (i = 0; i < count; i++)
                                    vertices[vertices_offset + i] = new Vector3(offset.x + scale.x * r.ReadUInt16(), offset.y + scale.y * r.ReadUInt16(), offset.z + scale.z * r.ReadUInt16());
                                for (i = 0; i < def.indicesCount; i++)
                                    surface[indexes_offset + i] = vertices_offset + r.ReadUInt16();
                                if (def.exist_colors)
                                    for (i = 0; i < count; i++)
                                        colors[vertices_offset + i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
                                if (def.exist_uv1)
                                    for (i = 0; i < count; i++)
                                        uvs1[vertices_offset + i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                                if (def.exist_uv2)
                                {
                                    // uv2 is stored as 16-bit values on a 0..4095 scale, so 4095
                                    // reads as 1.0 and 2048 as about 0.5.
                                    float scale4095 = 1.0f / 4095;
                                    for (i = 0; i < count; i++)
                                        uvs2[vertices_offset + i] = new Vector2(scale4095 * r.ReadUInt16(), scale4095 * r.ReadUInt16());
                                }
                                if (def.exist_normals)
                                {
                                    initSinCos256();
                                    for (i = 0; i < count; i++)
                                    {
                                        var n = r.ReadUInt16();
                                        var b1 = n & 255;
                                        var b2 = (n >> 8) & 255;
                                        normals[vertices_offset + i] = new Vector3(sin256[b1] * cos256[b2], sin256[b1] * sin256[b2], cos256[b1]);
                                    }
                                }
                                if (def.exist_tangents)
                                {
                                    initSinCos256();
                                    for (i = 0; i < count; i++)
                                    {
                                        var n = r.ReadUInt16();
                                        var b1 = n & 255;
                                        var b2 = (n >> 8) & 127;
                                        tangents[vertices_offset + i] = new Vector4(sin256[b1] * cos256[b2 * 2], sin256[b1] * sin256[b2 * 2], cos256[b1], ((n & 32768) != 0) ? -1 : 1);
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception(string.Format("Unknown fragment format {0}", def.storage.format));
                            }
                        }
                    }

                    return true;
                }
                catch (Exception exc)
                {
                    Log.Write("SceneBuilder thread: {0}", exc.ToString());
                    return false;
                }

            }
        }

        public Fragment()
        {
        }

        /// <summary>
        /// Adds memUsage.sys to both the fragment and total counters, or subtracts it when bInc is
        /// false. memUsage must stay the same between the matching add and subtract, or the totals
        /// drift.
        /// </summary>
        protected void MemInc(bool bInc)
        {
            lock (THIS.strategy.lock_mem)
            {
                long n = memUsage.sys;
                if (!bInc) n = -n;
                THIS.strategy.cur_mem_fragments += n;
                THIS.strategy.cur_mem += n;
            }
        }

        /// <summary>
        /// Same add-or-subtract pattern, applied only to cur_mem_real.
        /// </summary>
        protected void MemRealInc(bool bInc)
        {
            lock (THIS.strategy.lock_mem)
            {
                long n = memUsage.sys;
                if (!bInc) n = -n;
                THIS.strategy.cur_mem_real += n;
            }
        }

        public int strategy_tick;

        /// <summary>
        /// volatile so a state written on a loading thread is seen by readers on other threads
        /// without taking a lock.
        /// </summary>
        public volatile LoadState loadState;


        public bool IsNotLoaded => loadState == LoadState.None;
        public bool IsLoadingThread => loadState == LoadState.LoadingThread;
        public bool IsLoadingTexture => loadState == LoadState.LoadingTexture;
        public bool IsLoadingMain => loadState == LoadState.LoadingMain;
        public bool IsLoadingMainBreak => loadState == LoadState.LoadingMainBreak;
        public bool IsLoaded => loadState == LoadState.Loaded;
        /// <summary>
        /// Counts as unloadable only when fully loaded and no user holds it.
        /// </summary>
        public bool IsUnloading =>  loadState == LoadState.Loaded && useCounter == 0;
        /// <summary>
        /// GC is allowed only in the two stable states, never during any loading state.
        /// </summary>
        public bool IsEnableGC => loadState == LoadState.None || loadState == LoadState.Loaded;
        public virtual bool IsUnloadingMeshOrMaterial(CadPart cadPart) => IsUnloading;
        protected Mesh _mesh;
        public Mesh mesh
        {
            get { return _mesh; }
            // Destroys the replaced mesh: immediately in the editor, deferred otherwise. Assigning
            // the current mesh again returns early so it is not destroyed.
            protected set
            {
                if (_mesh == value) return;
                if (_mesh != null)
                {
                    if (Application.isEditor)
                        GameObject.DestroyImmediate(_mesh, true);
                    else
                        GameObject.Destroy(_mesh);
                }
                _mesh = value;
                meshCreated = (_mesh != null) ? true : false;
            }
        }
        public bool meshCreated { get; private set; } = false;
        public virtual void MemCheckFrustum(CadPart cadPart) { }
        public virtual void MemCheckGC(CadPart cadPart) { }
        public virtual void ClearStrategyTick(CadPart cadPart) { }
        public virtual void UnUse(CadPart cadPart)
        {
        }
        public virtual bool ExistTextureNativeCreating(CadPart cadPart) => false;
        public virtual bool ExistTextureNativeCreated(CadPart cadPart) => false;
        /// <summary>
        /// The base Load reports that nothing was loaded.
        /// </summary>
        public virtual bool Load(CadPart cadPart, bool worksIsEmpty)
        {
            return false;
        }
        public virtual void Update(CadPart cadPart)
        {
        }
        public virtual void UnloadLoaded(CadPart cadPart)
        {
        }
        public virtual void delete(CadPart cadPart)
        {
        }

        /// <summary>
        /// The base implementation returns -1, meaning no hit.
        /// </summary>
        public virtual float Intersect(CadPart cadPart, ref IntersectData data)
        {
            return -1.0f;
        }

        public virtual bool Nearest(CadPart cadPart, Vector3 pUp, Vector3 pDown, float r, ref Vector3 nearest, ref Vector3 closest)
        {
            return false;
        }
    } // class Fragment

    /// <summary>
    /// Equality compares cadPart and fragment with ==, so two loads match when they name the same
    /// pair.
    /// </summary>
    private struct FragmentLoad : IEquatable<FragmentLoad>
    {
        public bool Equals(FragmentLoad other)
        {
            return other.cadPart == cadPart && other.fragment == fragment;
        }

        public CadPart cadPart;
        public Fragment fragment;

    }

}
