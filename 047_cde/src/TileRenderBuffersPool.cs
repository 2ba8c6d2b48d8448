/*
 * Pool of byte buffers of one size, prefilled with poolSize buffers and guarded by a single lock.
 * Get never fails: when the pool is empty it allocates a new buffer, which is tracked and pooled
 * on Release too, so the pool can grow past poolSize. Release accepts only buffers handed out by
 * Get and not yet released, matched by reference; any other buffer is logged and ignored.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pool of byte buffers used for rendering tiles
/// </summary>
public sealed class TileRenderBuffersPool : ITileBufferPool<byte[]>
{
   private readonly Stack<byte[]> _availableBuffers;
   private readonly HashSet<byte[]> _usedBuffers;
   private int BufferSize { get; }
   private readonly object _syncObj = new object();

   public TileRenderBuffersPool(int bufferSize, int poolSize)
   {
      BufferSize = bufferSize;
      _availableBuffers = new Stack<byte[]>(poolSize);
      _usedBuffers = new HashSet<byte[]>(poolSize, ReferenceEqualityComparer<byte[]>.Instance);
      while (poolSize-- > 0)
         _availableBuffers.Push(new byte[BufferSize]);
   }

   public byte[] Get()
   {
      lock (_syncObj)
      {
         var buffer = _availableBuffers.Count > 0 ? _availableBuffers.Pop() : new byte[BufferSize];
         _usedBuffers.Add(buffer);
         return buffer;
      }
   }

   public void Release(byte[] item)
   {
      lock (_syncObj)
      {
         if (!_usedBuffers.Contains(item))
         {
            Debug.LogWarning("Unexpected pooled array!");
            return;
         }

         _usedBuffers.Remove(item);
         _availableBuffers.Push(item);
      }
   }

   public bool HasAvailable
   {
      get
      {
         lock (_syncObj)
         {
            return _availableBuffers.Count != 0;
         }
      }
   }
}
