/*
 * Holds the shared view state of a document drawn into a UI texture (page, zoom, pixel position,
 * rotation, viewport size) and turns it into page rectangles and texture UV rectangles. Subclasses
 * supply per-page extents, page centres and page opening, and the static Create loads a document
 * asynchronously and builds either a single-page or a multipage view. Zoom and position changes go
 * through InnerChangeZoom and ChangePosition. These push the same zoom, and the position plus a
 * compare offset, to an optional linked view, which forwards them along its own link. Events are
 * raised only when a value really changed. After Close, IsValid is false, so InvalidateRender and
 * OpenPage stop early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using fts;
using UnityEngine;
using markup.create;

/// <summary>
/// Abstract class for mltipage and single page documents
/// </summary>
public abstract class DocumentViewBase : IDocumentView
{
   public Action OnPositionChanged;
   protected const float TextSizeToFitInViewPts = 12f; // pt size
   
   public IDocumentRenderer Renderer { get; }
   
   private int _pageIdx;
   /// <summary>
   /// Offset in PDF points, converted at the current zoom when the linked view is positioned. For
   /// example, an offset of (10,0) points at Zoom 2 puts the linked view at Position + (20,0), so
   /// alignment holds across zoom changes.
   /// </summary>
   private Vector2 _compareOffsetPoints = Vector2.zero;
   

   /// <summary>
   /// Only compare view can be linked, not the different tabs for
   ///  one sheet revision
   /// </summary>
   protected DocumentViewBase LinkedDoc { get; private set; }
   
   /// <summary>
   /// Upper clamp used by ChangeZoom. It is a field rather than a constant, so a subclass may
   /// change it.
   /// </summary>
   protected float maxZoom = DefaultMaxZoom;
   protected const float DefaultMaxZoom = 70f;
   /// <summary>
   /// Multiplier for the lower zoom clamp: half the zoom that fits the page into a square of the
   /// viewport's shorter side.
   /// </summary>
   protected const float MinZoom = 0.5f;
  
   private Vector2 _extents = Vector2.zero;
   /// <summary>
   /// Its hash code is the key passed when the target texture is acquired, both on construction and
   /// on every viewport resize.
   /// </summary>
   private readonly IVectorTexureView _uiView;

   protected abstract Vector2 GetPageCenter(int pageIdx);

   public abstract float WidthInPoints { get; }
   
   public abstract IEnumerable<Edge> GetPageSegments();

   public abstract IEnumerable<VectorDocumentProcessor.DocumentViewport> GetDocumentViewports();

   public abstract TextBlocks GetPageTextBlocks();

   protected abstract void OpenPageImpl(int pageIdx, int rotation, Action<VectorDocumentProcessor.OpenResultCode> onOpened);
   
   public abstract bool IsMultipage { get; }

   public abstract IReadOnlyList<IPageDesc> GetVisiblePages();
   protected abstract Vector2 GetExtents(int pageIdx);


   
   public float Zoom { get; private set; } = 1.0f;

   /// <summary>
   /// A null sheetUuid falls back to the document path as the renderer's id. The texture is
   /// acquired before the renderer is created because the factory receives it.
   /// </summary>
   protected DocumentViewBase(IDocumentRendererFactory documentRendererFactory,
                              VectorDocumentData documentDesc, IVectorTexureView uiView,
                              string sheetUuid, int sheetRevisionId, Vector2 viewportUiSize)
   {
      DocumentDesc = documentDesc ?? throw new ArgumentNullException("documentDesc", "Parameter should not be null");
      var nonNullUuid = sheetUuid ?? DocumentDesc.Path;
      _uiView = uiView;
      PagesCount = documentDesc.TotalPagesCount;
      Viewport = new Rect(Vector2.zero, viewportUiSize);
      var hashCode = _uiView.GetHashCode();

      Texture = VectorDocumentProcessor.Instance.AcquireDocumentTexture(hashCode, Viewport.size);
      Renderer = documentRendererFactory.CreateInstance(this, nonNullUuid, sheetRevisionId, Texture);
   }

   /// <summary>
   /// Returns true if pData is valid.
   /// </summary>
   public bool IsValid => DocumentDesc != null;

   public VectorDocumentData DocumentDesc { get; private set; }

   /// <summary>
   /// Close the document and release memory. No method should be called after this.
   /// Safe to call it more than once.
   /// </summary>
   public void Close()
   {
      if (DocumentDesc == null)
      {
         return;
      }
      
      // The renderer is closed before the document data is released. DocumentDesc is then nulled,
      // which turns IsValid false and makes later calls return early.
      Renderer.Close();
      DocumentDesc.Release(false);
      DocumentDesc = null;
   }

   /// <returns>true if size was actually changed, false otherwise</returns>
   public bool ChangeViewport(Vector2 viewportSize)
   {
      // Unity's Vector2 equality is approximate, so a tiny size change counts as unchanged and the
      // texture is not reacquired.
      if (Viewport.size == viewportSize)
      {
         return false;
      }

      RefreshViewportByUiSize(viewportSize);
      return true;
   }
   public string DocumentPath => DocumentDesc?.Path;
   
   

   public int PagesCount { get; }

   protected virtual void OnPageChanged()
   {
      // The Page setter calls this on every assignment, even when the value is the same.
      OnInvalidateView?.Invoke();
   }

   public int Page
   {
      get => _pageIdx;
      protected set
      {
         _pageIdx = value;
         OnPageChanged();
      }
   }

   public event Action<IDocumentView> OnLinkedDocumentChanged;
   public event Action<bool>          OnIsDependentLinkChanged;
   public event Action OnInvalidateView;

   /// <summary>
   /// Document size in PDF points. In unity units (scale==1)
   /// extent.x for width
   /// extent.y for height
   /// </summary>
   public Vector2 Extents
   {
      get
      {
         // Odd rotations (90 or 270 degrees) swap width and height. For example, stored extents
         // (600,800) with Rotation 1 read as (800,600). The setter stores the unrotated size.
         if ((Rotation & 1) == 1)
            return new Vector2(_extents.y, _extents.x);
         return _extents;
      }
      protected set
      {
         _extents = value;
      }
   }

   /// <summary>
   ///  0 - no rotation
   ///  1 - 90 deg clockwise 
   ///  2 - 180 deg clockwise
   ///  3 - 270 deg clockwise
   /// </summary>
   protected virtual void OnRotationChanged()
   {
   }

   public int Rotation { get; private set; } = 0;
   /// <summary>
   /// Only the value is stored; Extents reads Rotation on every access, so the rotated size follows
   /// at once.
   /// </summary>
   public void SetRotation(int rotation)
   {
      if (rotation == Rotation)
         return;

      Rotation = rotation;
   }
  
   /// <summary>
   /// Offset at the left-top corner from [0,0] in UI view coordinates (pixels) 
   /// </summary>
   public Vector2 Position { get; private set; }

   public void SetPosition(Vector2 value, bool finalizeBoundsCheck = false)
   {
      // Both events fire only when ChangePosition finds a difference beyond Mathf.Approximately on
      // either axis.
      if (ChangePosition(value, finalizeBoundsCheck))
      {
         OnPositionChanged?.Invoke();
         OnInvalidateView?.Invoke();
      }
   }

   public void AddDeltaPosition(Vector2 value, bool finalizeBoundsCheck = false)
   {
      // Routed through the virtual SetPositionDelta so a subclass can reinterpret the delta.
      SetPositionDelta(value, finalizeBoundsCheck);
   }

   public void SetCompareOffsetPoints(Vector2 valuePoints)
   {
      // The linked view is repositioned right away. While dragging, its extra invalidation is left
      // out, and StopDrag later invalidates the whole chain.
      _compareOffsetPoints = valuePoints;
      UpdateLinkedDocPos();
      if (!IsDragging)   //invalidate updates
         LinkedDoc?.InvalidateRender();
   }
   
   public bool IsAlignMode
   {
      get;
      private set;
   }
   public void SetAlignMode(bool alignMode)
   {
      IsAlignMode = alignMode;
      // Each linked view forwards the flag to its own link, so the whole chain switches mode.
      LinkedDoc?.SetAlignMode(alignMode);
   }


   protected virtual void SetPositionDelta(Vector2 value, bool finalizeBoundsCheck)
   {
      SetPosition(Position + value, finalizeBoundsCheck);
   }

   /// <summary>
   /// Zoom as a multiple of the fit-to-viewport zoom, where 1 means the page just fits. For
   /// example, extents (600,800) in a viewport (1200,800) give a fit zoom of min(2,1)=1, so Zoom 2
   /// reads as 2.
   /// </summary>
   public float RelativeZoom => Zoom / GetZoomToFit(Viewport.size);

   public float GetRelativeZoomAdjustedByMargins(RectOffset margins)
   {
      // Margins shrink the area the page is fitted into, so the same Zoom reads as a larger
      // relative value.
      var vectorInViewport = Viewport.size - new Vector2(margins.horizontal, margins.vertical);
      return Zoom / GetZoomToFit(vectorInViewport);
   }

   protected virtual float ComputeZoomMin()
   {
      return ComputeZoomMin(Extents);
   }

   /// <summary>
   /// The page is fitted into a square of the shorter viewport side, then scaled by MinZoom. For
   /// example, a viewport of 1000x500 and extents (500,1000) fit into 500x500 at min(1,0.5)=0.5, so
   /// the minimum zoom is 0.25.
   /// </summary>
   protected float ComputeZoomMin(Vector2 extents)
   {
      var minViewportDimension = Mathf.Min(Viewport.width, Viewport.height);
      return MinZoom * GetZoomToFit(new Vector2(minViewportDimension, minViewportDimension), extents);
   }

   public void SetRelativeZoomAdjustedByMargins(float value, RectOffset margins, bool finalizeBoundsCheck = false)
   {
      var vectorInViewport = Viewport.size - new Vector2(margins.horizontal, margins.vertical);
      InnerSetRelativeZoom(value, vectorInViewport, finalizeBoundsCheck);
   }

   public void SetRelativeZoom(float value, bool finalizeBoundsCheck = false)
   {
      InnerSetRelativeZoom(value, Viewport.size, finalizeBoundsCheck);
   }

   /// <summary>
   /// The relative value is turned into an absolute zoom by multiplying it with the fit zoom for
   /// the given size. Position is left as is.
   /// </summary>
   private void InnerSetRelativeZoom(float value, Vector2 viewportSize, bool finalizeBoundsCheck)
   {
      var zoomValue = value * GetZoomToFit(viewportSize);
      if (InnerChangeZoom(zoomValue, finalizeBoundsCheck))
      {
         OnPositionChanged?.Invoke();
         OnInvalidateView?.Invoke();
      }
   }

   /// <summary>
   /// Sets the zoom without clamping and without raising events; the callers raise them. The linked
   /// view gets the same absolute zoom through its own InnerChangeZoom, which continues down the
   /// chain.
   /// </summary>
   protected virtual bool InnerChangeZoom(float zoomValue, bool finalizeBoundsCheck)
   {
      if (Mathf.Approximately(zoomValue, Zoom))
         return false;

      Zoom = zoomValue;
      UpdateLinkedDocZoom();
      return true;
   }


   /// <summary>
   /// Returns whether the position changed, so callers decide whether to raise events.
   /// </summary>
   protected bool ChangePosition(Vector2 posValue, bool finalizeBoundsCheck)
   {
      if (Mathf.Approximately(posValue.x, Position.x) && Mathf.Approximately(posValue.y, Position.y))
      {
         return false;
      }

      InnerSetPosition(posValue, finalizeBoundsCheck);
      return true;
   }

   /// <summary>
   /// Virtual so a subclass can adjust the position. The linked view follows at Position plus the
   /// compare offset in pixels.
   /// </summary>
   protected virtual void InnerSetPosition(Vector2 newPosition, bool finalizeBoundsCheck)
   {
      Position = newPosition;
      UpdateLinkedDocPos();
   }


   /// <summary>
   /// dzoom is a factor. The resulting zoom is clamped to [ComputeZoomMin(), maxZoom], and dzoom is
   /// recomputed as the factor actually applied. Shifting Position by (anchor - Position) * (1 -
   /// dzoom) keeps the page point under the anchor in place. For example, Position (0,0), anchor
   /// (100,0) and factor 2 give a delta of (-100,0).
   /// </summary>
   public void ChangeZoom(float dzoom, Vector2 mouseOffsetFromUiViewportCenter, bool finalizeBoundsCheck = false)
   {
      dzoom = Mathf.Clamp(Zoom * dzoom, ComputeZoomMin(), maxZoom) / Zoom;
      var deltaPosition = (mouseOffsetFromUiViewportCenter - Position) * (1 - dzoom);

      ChangeZoomAndPosition(Zoom * dzoom, Position + deltaPosition, finalizeBoundsCheck);
   }

   /// <summary>
   /// Raises events once if either value changed. Unlike SetPosition, it calls InvalidateRender, so
   /// linked views are invalidated as well. The zoom part is always applied without
   /// finalizeBoundsCheck.
   /// </summary>
   private void ChangeZoomAndPosition(float newZoom, Vector2 newPosition, bool finalizeBoundsCheck)
   {
      var dirty = false;
      if (dirty | InnerChangeZoom(newZoom, false) | ChangePosition(newPosition, finalizeBoundsCheck)) // There is a side effect in invoking methods before '|'-operator. Keep it.
      {
         OnPositionChanged?.Invoke();
         InvalidateRender();
      }
   }

   public Rect Viewport { get; private set; }

   /// <summary>
   /// A texture is reacquired for the new size and the renderer is retargeted before invalidating.
   /// Zoom and position are then pushed again to the linked view.
   /// </summary>
   private void RefreshViewportByUiSize(Vector2 viewportUiSize)
   {
      Viewport = new Rect(Vector2.zero, viewportUiSize);
      var hashCode = _uiView.GetHashCode();
      Texture = VectorDocumentProcessor.Instance.AcquireDocumentTexture(hashCode, Viewport.size);
      Renderer.SetTargetTexture(Texture);
      InvalidateRender();
      UpdateLinkedDoc();
   }

   /// <returns>The max available zoom value to fit the document into viewport</returns>
   /// <param name="viewportSize">The viewport size</param>
   protected static float GetPageScaleToFitInto(Vector2 viewportSize, Vector2 extents)
   {
      // The smaller axis ratio is used so the whole page fits. For example, viewport (1000,500)
      // and extents (500,500) give min(2,1)=1. A zero extent gives infinity or NaN.
      return (float)Math.Min(viewportSize.x / extents.x, viewportSize.y / extents.y);
   }

   /// <returns>The max available zoom value to fit the document into viewport for a page</returns>
   /// <param name="pageIdx">The page index</param>
   /// <param name="viewportSize">The viewport size</param>
   public float GetPageScaleToFitInto(Vector2 viewportSize, int pageIdx)
   {
      return GetPageScaleToFitInto(viewportSize, GetExtents(pageIdx));
   }

   /// <summary>
   /// Size of page pageIdx scaled to fit the viewport. If the current Extents has a zero side, the
   /// viewport size is returned unchanged.
   /// </summary>
   public Vector2 InitialSize(Vector2? viewport = null, int pageIdx = 0)
   {
      viewport ??= Viewport.size;
      if (Extents.x == 0 || Extents.y == 0) //5333 avoiding NaN for NaN in ratio below
      {
         return viewport.Value;
      }
      var extents = GetExtents(pageIdx);
      var ratio = GetPageScaleToFitInto(viewport.Value, extents);
      return extents * ratio;
   }

   public void Fit(Rect fitRect, bool finalizeBoundsCheck = false)
   {
      // The zoom fits Extents into fitRect's size. Position becomes the offset of fitRect's centre
      // from the viewport centre; for example, viewport 800x600 and a fitRect centred at (500,300)
      // give Position (100,0).
      var newZoom = GetZoomToFit(fitRect.size);
      var newPosition = fitRect.center - Viewport.size / 2;
      ChangeZoomAndPosition(newZoom, newPosition, finalizeBoundsCheck);
   }

   public Texture2D Texture { get; set; }

   public Texture GetTextureOfLinkedDoc() => LinkedDoc?.Texture;

   public void Render()
   {
   }

   public virtual bool IsDragging { get; set; } = false;

   /// <summary>
   /// This walks the link chain. LinkUpdatesTo refuses links that would form a cycle, so the
   /// recursion ends.
   /// </summary>
   public void InvalidateRender()
   {
      if (!IsValid)
         return;

      OnInvalidateView?.Invoke();
      LinkedDoc?.InvalidateRender();
   }

   public void StartDrag()
   {
      IsDragging = true;
      LinkedDoc?.StartDrag();
   }

   public void StopDrag()
   {
      // IsDragging is cleared before invalidating, and the linked view is invalidated through
      // InvalidateRender before it stops its own drag.
      IsDragging = false;
      InvalidateRender();
      LinkedDoc?.StopDrag();
   }

   public IEnumerator WaitForRendered() => Renderer.WaitForRendered();

   /// <summary>
   /// Tells this view's listeners that another view now drives it, or no longer does (see
   /// ResetDependentLink).
   /// </summary>
   private void SetDependentLink()
   {
      OnIsDependentLinkChanged?.Invoke(true);
   }

   private void ResetDependentLink()
   {
      OnIsDependentLinkChanged?.Invoke(false);
   }

   /// <summary>
   /// Walks from otherDoc along LinkedDoc. If this view is reached, the link would form a cycle,
   /// and this view is unlinked (set to null) instead. The old target is told it is no longer
   /// dependent before the new one is told it is. Passing null simply unlinks. The new target is
   /// then synced to the current zoom and position.
   /// </summary>
   public void LinkUpdatesTo(DocumentViewBase otherDoc)
   {
      var firstDoc = otherDoc;
      for (var doc = firstDoc; doc != null; doc = doc.LinkedDoc)
      {
         if (doc == this)
         {
            Debug.LogError("recursive link");
            firstDoc = null;
            break;
         }
      }

      LinkedDoc?.ResetDependentLink();
      LinkedDoc = firstDoc;
      LinkedDoc?.SetDependentLink();
      OnLinkedDocumentChanged?.Invoke(LinkedDoc);

      UpdateLinkedDoc();
   }

   private void UpdateLinkedDoc()
   {
      UpdateLinkedDocZoom();
      UpdateLinkedDocPos();
   }

   private void UpdateLinkedDocZoom()
   {
      LinkedDoc?.InnerChangeZoom(Zoom, false);
   }

   private void UpdateLinkedDocPos()
   {
      // The linked view's SetPosition raises its own events, and its InnerSetPosition moves its
      // own linked view in turn.
      LinkedDoc?.SetPosition(Position + ConvertPointsToPixels(_compareOffsetPoints), false);
   }

   public Vector2 ConvertPixelsToPoints(Vector2 offsetPixels)
   {
      // Near-zero offsets return exactly zero, so a zero offset stays zero instead of becoming NaN
      // when Zoom is 0.
      if (Mathf.Abs(offsetPixels.x) < 0.00001 && Mathf.Abs(offsetPixels.y) < 0.00001)
      {
         return Vector2.zero;
      }

      return offsetPixels / Zoom;
   }

   public Vector2 ConvertPointsToPixels(Vector2 offsetPoints)
   {
      if (Mathf.Abs(offsetPoints.x) < 0.00001 && Mathf.Abs(offsetPoints.y) < 0.00001)
      {
         return Vector2.zero;
      }

      return offsetPoints * Zoom;
   }

   /// <summary>
   /// onOpened is answered on every path. An invalid view, an out-of-range index and an already
   /// current page are answered synchronously; only the remaining cases go to OpenPageImpl.
   /// </summary>
   public void OpenPage(int pageIdx, int rotation,
                        Action<VectorDocumentProcessor.OpenResultCode> onOpened = null)
   {
      if (!IsValid)
      {
         onOpened?.Invoke(VectorDocumentProcessor.OpenResultCode.ErrorWhileProcessing);
         return;
      }

      if (pageIdx < 0 || PagesCount <= pageIdx)
      {
         onOpened?.Invoke(VectorDocumentProcessor.OpenResultCode.PageIndexOutOfRange);
         return;
      }

      if (pageIdx == Page)
      {
         onOpened?.Invoke(VectorDocumentProcessor.OpenResultCode.Success);
         return;
      }

      OpenPageImpl(pageIdx, rotation, onOpened);
   }
   /// <summary>
   /// Helper for subclasses that maps a loaded page to a result code. An invalid view or page
   /// counts as a processing error.
   /// </summary>
   protected VectorDocumentProcessor.OpenResultCode OnPageOpened(VectorDocumentPageDesc pd)
   {
      if (!IsValid || pd == null || !pd.IsValid)
      {
         return VectorDocumentProcessor.OpenResultCode.ErrorWhileProcessing;
      }
      return VectorDocumentProcessor.OpenResultCode.Success;
   }
   /// <summary>
   /// Pixel rect of page pageIdx at the current zoom. The fitted size times Zoom/fit scale equals
   /// extents * Zoom; the rect is centred in the viewport, moved by Position and, for another page,
   /// by the difference of page centres, with the origin rounded. For example, viewport (1000,500),
   /// extents (500,500) and Zoom 2 give size (1000,1000) and offset (0,-250) plus Position.
   /// </summary>
   public Rect GetCurrentSheetRect(Vector2? viewport = null, int pageIdx = 0)
   {
      viewport ??= Viewport.size;
      var fitSizeScale = GetPageScaleToFitInto(viewport.Value, GetExtents(pageIdx));
      var visibleScale = Zoom / fitSizeScale;
      var viewportSize = InitialSize(viewport, pageIdx) * visibleScale;
      var shiftedDelta = pageIdx == Page ? Vector2.zero : (GetPageCenter(pageIdx) - GetPageCenter(Page));
      var offset = (viewport.Value - viewportSize) / 2 + Position + shiftedDelta;
      offset.x = Mathf.Round(offset.x);
      offset.y = Mathf.Round(offset.y);
      return new Rect(offset, viewportSize);
   }

   public Rect GetCurrentSheetRect(int pageIdx)
   {
      return GetCurrentSheetRect(null, pageIdx);
   }

   public Rect GetCurrentViewUV()
   {
      var uv = GetViewUVOnPage(Page);
      // Mirrors the rect vertically, since the computed rect runs top-down while texture UVs start
      // at the bottom.
      uv.y = 1 - uv.yMax;
      return uv;
   }

   /// <summary>
   /// Visible part of the page as a fraction of its size: width is viewport / (extents * Zoom),
   /// centred at 0.5 and moved against Position. For example, extents (500,500), Zoom 2 and
   /// viewport (500,500) give size 0.5 and origin 0.25 at Position zero.
   /// </summary>
   public Rect GetViewUVOnPage(int pageIdx)
   {
      var viewportSize = GetExtents(pageIdx) * Zoom;
      var shiftedViewportSize = Viewport.size / viewportSize;
      var shiftedDelta = pageIdx == Page ? Vector2.zero : (GetPageCenter(pageIdx) - GetPageCenter(Page));
      return new Rect((Vector2.one - shiftedViewportSize) / 2 - (Position + shiftedDelta) / viewportSize, shiftedViewportSize);
   }
   
   protected float GetZoomToFit(Vector2 fitRectSize)
   {
      return GetZoomToFit(fitRectSize, Extents);
   }

   protected static float GetZoomToFit(Vector2 fitRectSize, Vector2 extents)
   {
      return GetPageScaleToFitInto(fitRectSize, extents);
   }

   public static void Create(IVectorTexureView view, string path, int pageIdx, bool multiPageView,
                             int rotation,
                             Action<VectorDocumentProcessor.OpenResultCode, DocumentViewBase> callbackDV,
                             string sheetUuid, int sheetRevisionId,
                             Vector2 viewportUiSize)
   {
      // On failure the callback gets a null view along with the result. If the document loads but
      // the page is invalid, the document is released before the callback. Rotation and sheet ids
      // are passed only to the single-page view.
      VectorDocumentProcessor.Instance.AsyncGetDocument(path, pageIdx,
         (result, docDesc, pageDesc) =>
         {
            DocumentViewBase createdDocView = null;
            if (docDesc != null)
            {
               if (pageDesc != null && pageDesc.IsValid)
               {
                  DocumentViewBase documentView;
                  if (!multiPageView)
                  {
                     documentView = new DocumentView(docDesc, pageDesc, view,
                                                       sheetUuid, sheetRevisionId,
                                                       rotation, viewportUiSize);
                  }
                  else
                  {
                     documentView = new MultipageDocumentView(docDesc, pageDesc, view, viewportUiSize);
                  }
                  createdDocView = documentView;
               }
               else
               {
                  docDesc.Release(false);
               }
            }

            callbackDV(result, createdDocView);
         });
   }
}
