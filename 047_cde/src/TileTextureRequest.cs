/*
 * Tile request data plus a callback that can be cancelled. Cancel marks the request and drops the
 * callback, so the texture can no longer be delivered through this request.
 */
using System;
using aux;
using UnityEngine;

/// <summary>
/// Request of a tile texture with the callback receiving it
/// </summary>
public sealed class TileTextureRequest : ITileTextureRequest, IRequestWithCallback<ITextureObject>
{
   public IPageDesc PageDesc { get; }
   public string TileId { get; }
   public Rect RenderRect { get; }
   public bool IsCancelled { get; private set; }
   public Action<ITextureObject> Callback { get; private set; }

   public TileTextureRequest(IPageDesc pageDesc, string tileId, Rect renderRect, Action<ITextureObject> callback)
   {
      PageDesc = pageDesc;
      TileId = tileId;
      RenderRect = renderRect;
      Callback = callback;
   }

   public void Cancel()
   {
      IsCancelled = true;
      Callback = null;
   }
}
