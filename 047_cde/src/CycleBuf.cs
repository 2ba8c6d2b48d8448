/*
 * Allocates and releases fragment and texture buffers through native calls under one shared lock,
 * and provides two ring-buffer queues. Each alloc or free wraps an args object in a handle and
 * passes its address to the native side, then frees the handle. On success, the arrays the callee
 * filled are copied onto the caller's Fragment.Buf or TextureMem. The generic CycleList leaves
 * default-valued holes when items are removed and skips them when dequeuing. CycleListStruct
 * compacts on removal and returns every slot as it is.
 */
using System;
using System.Runtime.InteropServices;

using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Concurrent;
using amazon.lib;

using Vector3 = UnityEngine.Vector3;
using Vector2 = UnityEngine.Vector2;
using Vector4 = UnityEngine.Vector4;
using vim;

public sealed partial class SceneBuilder
{

    private partial class CycleBuf
    {
        /// <summary>
        /// Single lock taken by all four alloc and free methods, so native buffer calls made
        /// through them never overlap across threads.
        /// </summary>
        static protected object loc = new object();

        private static byte[] byteArray = new byte[0];
        private static Vector2[] vector2Array = new Vector2[0];
        private static Vector3[] vector3Array = new Vector3[0];
        private static Vector4[] vector4Array = new Vector4[0];
        private static Color32[] color32Array = new Color32[0];
        private static int[] intArray = new int[0];
        private static int[][] int2Array = new int[0][];

        /// <summary>
        /// Returns false without touching buf when buffer is null or when the native allocation
        /// reports failure. Only a true result replaces buf's arrays and pointers. Sizes come from
        /// def: vertex count, index count and the exist bit mask.
        /// </summary>
        public static bool AllocFragmentBuf(Fragment.Buf buf, vim.Fragment3Def def)
        {
            if (buffer == null) return false;

            lock (loc)
            {
                CycleBuf_AllocFragmentArgs setSizeArgs =
                    new CycleBuf_AllocFragmentArgs()
                    {
                        verticesCount = def.verticesCount,
                        indexesCount = def.indicesCount,
                        exist = def.exist
                    };

                LoadFragmentArgs selectArgs = new LoadFragmentArgs();
                // Both argument objects are wrapped in handles whose addresses go to the native
                // call. The handles are released after the call whatever its result, in reverse
                // order of allocation.
                GCHandle hSetSizeArgs = GCHandleAlloc(setSizeArgs);
                GCHandle hSelectArgs = GCHandleAlloc(selectArgs);
                bool ret = SceneBuilder_CycleBuf_AllocFragmentBuf(
                    GCHandleAddr(hSetSizeArgs), GCHandleAddr(hSelectArgs));

                if (ret)
                {
                    // Results are read from the handle's Target, the object the callee received,
                    // not from the local created above.
                    selectArgs = (LoadFragmentArgs)hSelectArgs.Target;
                    buf.vertices = selectArgs.vertices;
                    buf.surface = selectArgs.indexes;
                    buf.colors = selectArgs.colors;
                    buf.uvs1 = selectArgs.uvs1;
                    buf.uvs2 = selectArgs.uvs2;
                    buf.normals = selectArgs.normals;
                    buf.tangents = selectArgs.tangents;
                    // pVertices and pNormals are copied here along with the managed arrays, but
                    // FreeFragmentBuf passes only the arrays back.
                    buf.pVertices = selectArgs.pVertices;
                    buf.pNormals = selectArgs.pNormals;
                }

                hSelectArgs.Free();
                hSetSizeArgs.Free();

                return ret;
            }
        }

        /// <summary>
        /// Clears buf's array fields before the native call, so buf no longer refers to them
        /// whatever the call does. When buffer is null, returns at once and leaves buf unchanged.
        /// </summary>
        public static void FreeFragmentBuf(Fragment.Buf buf)
        {
            if (buffer == null) return;

            lock (loc)
            {
                LoadFragmentArgs freeArgs = new LoadFragmentArgs()
                {
                    vertices = buf.vertices,
                    indexes = buf.surface,
                    colors = buf.colors,
                    uvs1 = buf.uvs1,
                    uvs2 = buf.uvs2,
                    normals = buf.normals,
                    tangents = buf.tangents,
                };

                buf.vertices = null;
                buf.surface = null;
                buf.colors = null;
                buf.uvs1 = null;
                buf.uvs2 = null;
                buf.normals = null;
                buf.tangents = null;

                GCHandle hFreeArgs = GCHandleAlloc(freeArgs);
                SceneBuilder_CycleBuf_FreeFragmentBuf(GCHandleAddr(hFreeArgs));
                hFreeArgs.Free();
            }
        }

        /// <summary>
        /// Requests a texture buffer of the given size. On success textureMem.buffer is set from
        /// the returned args; on failure, or when buffer is null, it keeps its old value.
        /// </summary>
        public static bool AllocTextureBuf(TextureMem textureMem, int size)
        {
            if (buffer == null) return false;

            lock (loc)
            {
                LoadTextureArgs selectArgs = new LoadTextureArgs();
                GCHandle hSelectArgs = GCHandleAlloc(selectArgs);
                bool ret = SceneBuilder_CycleBuf_AllocTextureBuf(size, GCHandleAddr(hSelectArgs));

                if (ret)
                {
                    selectArgs = (LoadTextureArgs)hSelectArgs.Target;
                    textureMem.buffer = selectArgs.buf;
                }

                hSelectArgs.Free();

                return ret;
            }
        }

        /// <summary>
        /// Clears textureMem.buffer before the native free, in the same order as FreeFragmentBuf.
        /// </summary>
        public static void FreeTextureBuf(TextureMem textureMem)
        {
            if (buffer == null) return;

            lock (loc)
            {
                LoadTextureArgs loadargs = new LoadTextureArgs()
                {
                    buf = textureMem.buffer
                };

                textureMem.buffer = null;

                GCHandle hLoadArgs = GCHandleAlloc(loadargs);
                SceneBuilder_CycleBuf_FreeTextureBuf(GCHandleAddr(hLoadArgs));
                hLoadArgs.Free();
            }
        }
    } // class CycleBuf


    /// <summary>
    /// Ring-buffer queue where removed items become default(T) holes instead of being shifted out.
    /// Count therefore includes holes, and a default value added on purpose is treated as a hole by
    /// First and Peek.
    /// </summary>
    private class CycleList<T>
    {
        public CycleList()
        {
            array = new T[16];
        }

        public CycleList(int capacity)
        {
            array = new T[capacity];
        }

        /// <summary>
        /// Dequeues from the front, discarding and clearing any holes it passes, and returns
        /// default(T) once empty. Example: slots [null, a] with first 0: null is dropped, then a is
        /// returned and count ends at 0.
        /// </summary>
        public T First()
        {
            while (count > 0)
            {
                T item = array[first];
                array[first] = default(T);
                first = (first + 1) % array.Length;
                count--;
                if (!object.Equals(item, default(T)))
                    return item;
            }
            return default(T);
        }

        /// <summary>
        /// Like First, but leaves the first real item in place. Leading holes are still consumed,
        /// so Count can drop after a Peek.
        /// </summary>
        public T Peek()
        {
            while (count > 0)
            {
                T item = array[first];
                if (!object.Equals(item, default(T)))
                    return item;
                first = (first + 1) % array.Length;
                count--;
            }
            return default(T);
        }
        /// <summary>
        /// Returns the raw slot at logical position indx, hole included. Indexes outside 0..count-1
        /// give default(T).
        /// </summary>
        public T Peek(int indx)
        {
            if (indx < 0 || indx >= count)
                return default(T);

            indx = (first + indx) % array.Length;

            return array[indx];
        }

        /// <summary>
        /// Steps first back one slot with wraparound. Example: capacity 16 and first 0, so first
        /// becomes 15 and the item lands in the last slot.
        /// </summary>
        public void AddFirst(T item)
        {
            if (count >= array.Length)
                expand();
            count++;
            first--;
            if (first < 0)
                first = array.Length - 1;
            array[first] = item;
        }

        /// <summary>
        /// Writes just past the current last item. Example: capacity 16, first 15, count now 2, so
        /// the index is (15 + 2 - 1) % 16 = 0.
        /// </summary>
        public void AddLast(T item)
        {
            if (count >= array.Length)
                expand();
            count++;
            int indx = (first + count - 1) % array.Length;
            array[indx] = item;
        }

        public bool Contains(T item)
        {
            for (int i = 0; i < count; i++)
            {
                int n = (first + i) % array.Length;
                if (object.Equals(item, array[n]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets every matching slot to default(T) in place without changing count or first. First
        /// and Peek drop these holes later.
        /// </summary>
        public void Remove(T item)
        {
            for (int i = 0; i < count; i++)
            {
                int n = (first + i) % array.Length;
                if (object.Equals(item, array[n]))
                    array[n] = default(T);
            }
        }

        public int Count => count;
        public int Capacity => array.Length;

        /// <summary>
        /// Resets only the indices; old references stay in the array until they are overwritten.
        /// </summary>
        public void Clear()
        {
            first = 0;
            count = 0;
        }

        /// <summary>
        /// Doubles capacity and copies the items in logical order starting at index 0. This resets
        /// first to 0 and makes wrapped items contiguous.
        /// </summary>
        private void expand()
        {
            T[] new_array = new T[array.Length * 2];
            for (int i = 0; i < count; i++)
            {
                int indx = (first + i) % array.Length;
                new_array[i] = array[indx];
            }
            array = new_array;
            first = 0;
        }

        private T[] array;
        private int first;
        private int count;
    } // class CycleList


    /// <summary>
    /// Ring-buffer queue with the same indexing as CycleList but without holes. First and Peek
    /// return the front slot as it is, so default values count as real items.
    /// </summary>
    internal class CycleListStruct<T>
    {
        public CycleListStruct()
        {
            array = new T[16];
        }

        public CycleListStruct(int capacity)
        {
            array = new T[capacity];
        }

        /// <summary>
        /// Dequeues without clearing the vacated slot, and returns default(T) when empty.
        /// </summary>
        public T First()
        {
            if (count > 0)
            {
                T item = array[first];
                first = (first + 1) % array.Length;
                count--;
                return item;
            }
            return default(T);
        }

        public T Peek()
        {
            if (count > 0)
            {
                return array[first];
            }
            return default(T);
        }

        public void AddFirst(T item)
        {
            if (count >= array.Length)
                expand();
            count++;
            first--;
            if (first < 0)
                first = array.Length - 1;
            array[first] = item;
        }

        public void AddLast(T item)
        {
            if (count >= array.Length)
                expand();

            count++;
            int indx = (first + count - 1) % array.Length;
            array[indx] = item;
        }

        /// <summary>
        /// Takes every item equal to item out, keeping the order of the rest (there are no holes here).
        /// </summary>
        public void Remove(T item)
        {
            // kept is the write position and never runs ahead of i, so each kept value only moves
            // toward the front. Example: a, b, a, c minus a leaves b, c with count 2.
            int kept = 0;
            for (int i = 0; i < count; i++)
            {
                T value = array[(first + i) % array.Length];
                if (!object.Equals(item, value))
                    array[(first + kept++) % array.Length] = value;
            }
            count = kept;
        }

        public int Count => count;
        public int Capacity => array.Length;

        public void Clear()
        {
            first = 0;
            count = 0;
        }

        /// <summary>
        /// Same doubling as CycleList.expand, copying items in logical order so first resets to 0.
        /// </summary>
        private void expand()
        {
            T[] new_array = new T[array.Length * 2];
            for (int i = 0; i < count; i++)
            {
                int indx = (first + i) % array.Length;
                new_array[i] = array[indx];
            }
            array = new_array;
            first = 0;
        }

        private T[] array;
        private int first;
        private int count;
    } // class CycleListStruct
}
