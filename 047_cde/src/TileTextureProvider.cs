/*
 * Takes a sorted list of tile requests for one sheet revision and asks the shared
 * TilesTextureCache for each, attaching a render delegate for tiles not yet loaded. Loaded tiles
 * are requested at once. Tiles the cache has stored and tiles it lacks wait in two queues, which
 * drain, stored tiles first, only while the cache's buffer pool has a free buffer. Whenever the
 * cache reports loaded textures, the queues drain again and OnTexturesLoaded is raised. Clear ends
 * this by emptying the queues and unsubscribing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using aux;
using Overlay;
using UnityEngine;

/// <summary>
/// Requests tile textures of a sheet from the tiles cache, rendering the missing ones
/// </summary>
public class TileTextureProvider
{
   private readonly ITileBufferPool<byte[]> _buffersPool;
   private bool _disposed;
   /// <summary>
   /// Static and shared by every provider. The first constructor acquires it, and each render
   /// delegate captures it.
   /// </summary>
   private static IntPtr RenderBufferHandle { get; set; }
   private int Rotation { get; }
   private string SheetGuid { get; }
   private int SheetRevisionId { get; }
   private int TileSize { get; }

   public event Action OnTexturesLoaded;

   private readonly Queue<ITileTextureRequest> _storedTilesQueue = new Queue<ITileTextureRequest>();
   private readonly Queue<ITileTextureRequest> _noCacheTilesQueue = new Queue<ITileTextureRequest>();

   public TileTextureProvider(int rotation, string sheetGuid, int sheetRevisionId, int tileSize)
   {
      if (RenderBufferHandle == IntPtr.Zero)
         RenderBufferHandle = VectorDocumentProcessor.Instance.AcquireDocRenderBuffer();

      _buffersPool = LSingleton<TilesTextureCache>.Instance.BuffersPool;
      Rotation = rotation;
      SheetGuid = sheetGuid;
      SheetRevisionId = sheetRevisionId;
      TileSize = tileSize;
      LSingleton<TilesTextureCache>.Instance.OnTexturesLoaded += TexturesLoaded;
   }

   public void Clear()
   {
      _storedTilesQueue.Clear();
      _noCacheTilesQueue.Clear();
      _disposed = true;
      LSingleton<TilesTextureCache>.Instance.OnTexturesLoaded -= TexturesLoaded;
   }

   private void TexturesLoaded()
   {
      if (_disposed)
         return;

      EnqueueTiles();
      OnTexturesLoaded?.Invoke();
   }

   /// <summary>
   /// Pending requests from an earlier call are dropped. Statuses other than the three listed are
   /// not requested at all.
   /// </summary>
   public void Request(IReadOnlyList<ITileTextureRequest> sortedTilesData)
   {
      _storedTilesQueue.Clear();
      _noCacheTilesQueue.Clear();

      foreach (var request in sortedTilesData)
      {
         switch (LSingleton<TilesTextureCache>.Instance.GetStatus(SheetGuid, SheetRevisionId, request.TileId))
         {
            case TilesTextureCache.CacheItemStatus.Loaded:
               RequestTileTextureFromCache(request, true);
               break;
            case TilesTextureCache.CacheItemStatus.Stored:
               _storedTilesQueue.Enqueue(request);
               break;
            case TilesTextureCache.CacheItemStatus.NoCache:
               _noCacheTilesQueue.Enqueue(request);
               break;
         }
      }

      EnqueueTiles();
   }

   private void EnqueueTiles()
   {
      // Each request reserves pool capacity, so the loops stop as soon as no buffer is free. The
      // rest stay queued until the next TexturesLoaded.
      while (_buffersPool.HasAvailable && _storedTilesQueue.TryDequeue(out var storedRequest))
         RequestTileTextureFromCache(storedRequest, false);

      while (_buffersPool.HasAvailable && _noCacheTilesQueue.TryDequeue(out var noCacheRequest))
         RequestTileTextureFromCache(noCacheRequest, false);
   }

   private void RequestTileTextureFromCache(ITileTextureRequest request, bool textureIsReady)
   {
      // A loaded texture needs no render delegate; the others get one so the cache can render or
      // restore the tile.
      var renderMethod = textureIsReady ? null : CreateRenderTask(request.PageDesc, request.RenderRect, Rotation);
      LSingleton<TilesTextureCache>.Instance.GetCacheItem(SheetGuid, SheetRevisionId, request.TileId, renderMethod, request);
   }

   /// <summary>
   /// The page region in sheetRect, truncated to whole numbers, is rendered into a TileSize square.
   /// The delegate returns false for an invalid page, reads the page handle only when it runs, and
   /// copies buffer.Length bytes from the shared render buffer into the pool buffer.
   /// </summary>
   private TilesTextureCache.TileRenderFuncDelegate CreateRenderTask(IPageDesc pageDesc, Rect sheetRect, int rotation)
   {
      var bufferParams = new VectorDocumentProcessor.ImageBufferParams
      {
         left = (int)sheetRect.xMin,
         top = (int)sheetRect.yMin,
         width = (int)sheetRect.width,
         height = (int)sheetRect.height,
         rotation = rotation,
         textureWidth = TileSize,
         textureHeight = TileSize,
         texturePointer = IntPtr.Zero,
         flags = VectorDocumentProcessor.ERenderFlags.ForceRedraw | VectorDocumentProcessor.ERenderFlags.Clear,
         destX = 0,
         destY = 0,
         destWidth = TileSize,
         destHeight = TileSize
      };
      var renderBufferHandle = RenderBufferHandle;

      return buffer =>
      {
         if (!pageDesc.IsValid)
            return false;

         var renderWasSuccessful = true;
         bufferParams.pageHandle = pageDesc.Handle;
         VectorDocumentProcessor.Instance.DoRender(renderBufferHandle, bufferParams, ref renderWasSuccessful);
         Marshal.Copy(VectorDocumentProcessor.GetRenderBufferPixels(renderBufferHandle), buffer, 0, buffer.Length);
         return renderWasSuccessful;
      };
   }
}
