/*
 * Keeps the markups of one native markup page keyed by part id and renders them asynchronously
 * into a Unity texture. Edits are made under a lock on the markups list and set a dirty flag.
 * Removals and layer changes are only marked, and UpdateMarkups applies them; the render task runs
 * it when the view was dirty at Render time. Native render buffers are shared per texture type by
 * every instance through a static dictionary.
 */
using System;
using System.Collections.Generic;
using aux;
using markup;
using UnityEngine;

/// <summary>
/// Represents the structure related to markups view
/// </summary>
public class VectorDocumentMarkupsView
{
   private static readonly Dictionary<MarkupsViewDecorator.TextureType, IntPtr> renderBufferHandles = new Dictionary<MarkupsViewDecorator.TextureType, IntPtr>();
   public IntPtr PageHandle { get { return _pageHandle; }}
   private readonly IntPtr _pageHandle;
   private readonly IntPtr _renderBufferHandle;

   private readonly SortedList<int, VectorDocumentMarkup> markups =
      new SortedList<int, VectorDocumentMarkup>(); //!< key is unique id of markup

   private readonly List<int> markupIdsToDelete = new List<int>();
   private readonly List<VectorDocumentMarkup> markupsToReorder = new List<VectorDocumentMarkup>();

   private bool renderInvalidated = false;

   public VectorDocumentMarkupsView(MarkupsViewDecorator.TextureType textureType)
   {
      _pageHandle = VectorDocumentProcessor.Instance.CreateMarkupPage();
      // The first instance for a texture type acquires the buffer, and later instances reuse it.
      if (!renderBufferHandles.TryGetValue(textureType, out _renderBufferHandle))
      {
         _renderBufferHandle = VectorDocumentProcessor.Instance.AcquireMarkupsRenderBuffer();
         renderBufferHandles[textureType] = _renderBufferHandle;
      }
   }
   
   public void Open()
   {
      InvalidateRender();
   }

   /// <summary>
   /// Each markup updates itself first. Deletions and layer changes are collected and applied after
   /// the loop, since the SortedList cannot change while it is enumerated. Reordered markups are
   /// sorted before UpdateLayer so layers are applied in that order.
   /// </summary>
   public void UpdateMarkups()
   {
      lock (markups)
      {
         foreach (var pair in markups)
         {
            pair.Value.Update();
            if (pair.Value.IsDeleted)
               markupIdsToDelete.Add(pair.Key);
            else if (pair.Value.IsLayerChanged)
               markupsToReorder.Add(pair.Value);
         }

         markupsToReorder.Sort();
         foreach (var markup in markupsToReorder)
            markup.UpdateLayer();
         markupsToReorder.Clear();

         // When every markup is deleted, one Clear replaces removing them one by one; the result
         // is the same.
         if (markupIdsToDelete.Count == markups.Count)
            markups.Clear();
         else
         {
            foreach (var id in markupIdsToDelete)
               markups.Remove(id);
         }

         markupIdsToDelete.Clear();
      }
   }

   public void UpdateMarkup(IVectorMarkupDrawablePart part)
   {
      lock (markups)
      {
         if (!markups.TryGetValue(part.Id, out var markup))
         {
            // The first update for a part id creates its markup on this view's native page.
            markup = new VectorDocumentMarkup(_pageHandle);
            markups.Add(part.Id, markup);
         }

         markup.UpdateOwnData(part);
      }

      InvalidateRender();
   }

   public void ChangeMarkupLayer(IVectorMarkupDrawablePart part, int layer)
   {
      lock (markups)
      {
         if (markups.TryGetValue(part.Id, out var markup))
            markup.Layer = layer;
      }

      InvalidateRender();
   }

   public void RemoveMarkup(IVectorMarkupDrawablePart part)
   {
      lock (markups)
      {
         if (markups.TryGetValue(part.Id, out var markup))
            markup.SetDeleted();
      }

      InvalidateRender();
   }

   public void ClearMarkups()
   {
      lock (markups)
      {
         foreach (var markup in markups)
            markup.Value.SetDeleted();
      }

      InvalidateRender();
   }

   public void InvalidateRender() => renderInvalidated = true;

   /// <summary>
   /// Scales the rect by UiViewportScale, makes it a square of the rect's width, and moves the
   /// origin down by height minus width. For example, a rect (0,0,100,150) at scale 1 gives offset
   /// (0,50) and size (100,100).
   /// </summary>
   private static void FixRect(Rect rect, out Vector2 offset, out Vector2 size)
   {
      rect.min *= VectorDocumentProcessor.Instance.UiViewportScale;
      rect.max *= VectorDocumentProcessor.Instance.UiViewportScale;
      // gui -> unity coordinate system
      var side_offset = rect.size.y - rect.size.x;
      offset = new Vector2(rect.xMin, rect.yMin + side_offset);
      size = new Vector2(rect.size.x, rect.size.x);
   }

   private System.Action<VectorDocumentProcessor.RenderToken>
      CreateRenderTask(Rect rect, Vector2Int textureSize, IntPtr nativeTexturePtr, bool needUpdateMarkups)
   {
      // The rect is converted now, when the task is created; the task itself runs later from the
      // async render queue.
      FixRect(rect, out var offsetMup, out var sizeMup);
      return
         (RenderToken) =>
         {
            if (needUpdateMarkups)
               UpdateMarkups();

            VectorDocumentProcessor.Instance.DoRenderMarkups(_pageHandle, offsetMup, sizeMup, nativeTexturePtr, textureSize.x, textureSize.y, _renderBufferHandle);
         } ;
   }

   public void Render(Rect rect, Texture2D targetTexture, bool renderOnContentChangeOnly)
   {
      // Rects of one pixel or less are skipped without clearing the dirty flag, so the content is
      // rendered on a later call.
      if (renderOnContentChangeOnly && !renderInvalidated) return;
      if (rect.size.x <= 1 || rect.size.y <= 1) return;

      var textureSize = new Vector2Int(targetTexture.width, targetTexture.height);
      var nativeTexturePtr = targetTexture.GetNativeTexturePtr();
      // The dirty flag tells the task to apply pending deletions and layer changes before drawing.
      // It is cleared after queuing, so edits made later are picked up by the next Render.
      var renderTask = CreateRenderTask(rect, textureSize, nativeTexturePtr, renderInvalidated);

      VectorDocumentProcessor.Instance.AsyncRenderMarkups(renderTask, targetTexture);

      renderInvalidated = false;
   }

   public void GetTextExtents(IVectorMarkupDrawablePart part, Action<float, float> callback)
   {
      VectorDocumentProcessor.Instance.AsyncGetTextExtents(_pageHandle, part, callback);
   }

   public void GetTextLineExtents(string text, float fontSize, Action<float, float> callback)
   {
      VectorDocumentProcessor.Instance.AsyncGetTextLineExtents(_pageHandle, text, fontSize, callback);
   }

}
