/*
 * Keeps an ordered list of drawable markups over an image rect and, each frame, pushes changed
 * markups into a shared MarkupsViewDecorator, then asks it to render while visible. List order is
 * draw order: later entries get higher layer numbers and win hit tests. Reordering only raises
 * flags that the next UpdateMarkups pass consumes. Screen positions are mapped to markup-local
 * space through currentImageRect and a cached mouse offset, which has to be recalculated whenever
 * the rect or the custom viewport changes. Init must run before anything touches mupView; Refresh
 * then clears, sets viewport and rect, runs the caller's populate callback and renders once.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;

/*

  Class implements displaying of markups in 3 steps:
    1. Create textMarkups using info you got from server 
      (See IMarkupProvider for step 1 implementation example)
    2. on every Update call decide: if .SaveShapeProps was called -
                                      then do temporary shape. 
                                    else -
                                      do we Update.
    3. on every Update call decide: if Evaluating && there is temporary shape -
                                      then temporary shape.Draw 
                                    else -
                                      Draw all created Update Shapes

  */

namespace markup
{
  public abstract partial class InnerMarkupsDrawer<MP> : MonoBehaviour, IMarkupTextureHolder, IGetFrontMarkup<MP>, IHoverable
    where MP : class, IDrawbleMarkup
  {
    /// <summary>
    /// Shared view chosen by texture type in Init; it is null until then, and Initialized reports
    /// exactly that.
    /// </summary>
    [System.NonSerialized]
    protected MarkupsViewDecorator mupView;

    /// <summary>
    /// Index is draw order: UpdateMarkups hands out layer numbers in list order, so the last entry
    /// is drawn on top.
    /// </summary>
    [System.NonSerialized]
    protected List<MP> markups = new List<MP>();
    
    /// <summary>
    /// Image rect in screen space; its width is the scale unit for local coordinates and its size
    /// is pushed into every markup.
    /// </summary>
    [System.NonSerialized]
    public Rect currentImageRect = new Rect(0, 0, 1, 1);
    /// <summary>
    /// Cached screen offset of the sheet origin, rebuilt by RecalculateMouseOffset after the rect
    /// or the custom viewport changes.
    /// </summary>
    [System.NonSerialized]
    protected Vector2 mouseOffset = new Vector2(0,0);
    [System.NonSerialized]
    private bool updateLayers; // can't do it in UpdateMarkups, because I'm drawing not via GameObjects
    
    protected abstract void SetTexture(Texture2D texture);

    /// <summary>
    /// When null, Refresh sizes the viewport from the UI screen size instead.
    /// </summary>
    [System.NonSerialized]
    protected Rect? customVectorDocumentViewportUIRect;

    [System.NonSerialized]
    private bool _visible;
    /// <summary>
    /// Only a false-to-true change links this drawer to the view and force-refreshes every markup;
    /// setting false just stores the flag.
    /// </summary>
    public virtual bool Visible
    {
      get => _visible;
      set
      {
        var visibleChanged = _visible != value;
        _visible = value;

        if (visibleChanged && _visible)
        {
          mupView.Link(this);

          UpdateMarkupsAndTryRender(true);
        }
      }
    }

    /// <summary>
    /// True once Init has fetched a view; Start logs an error if this is still false.
    /// </summary>
    public bool Initialized => mupView != null;

    public void ChangeViewport(Vector2 viewportUiSize)
    {
      mupView.ChangeViewport(this, viewportUiSize);
    }

    protected virtual void Awake()
    {

    }

    /// <summary>
    /// A None texture type is logged as an error, but the lookup still runs with it.
    /// </summary>
    public virtual void Init(MarkupsViewDecorator.TextureType textureType)
    {
      if (textureType == MarkupsViewDecorator.TextureType.None)
      {
        Debug.LogError("Invalid TextureType!");
      }

      mupView = MarkupsViewDecorator.Get(textureType);
    }

    /// <summary>
    /// Order matters: Clear drops old markups, the viewport and rect are set before populate, so
    /// markups added there get the current image size, and only then does one render happen.
    /// </summary>
    public virtual void Refresh(System.Action populate, IVectorTexureView sheetDrawer, Rect? rect, Rect? customVectorDocumentViewportUIRect)
    {      
      Clear();

      this.customVectorDocumentViewportUIRect = customVectorDocumentViewportUIRect;

      // Example: with a custom viewport rect of size 800x600 the view uses 800x600; with none, the
      // UI screen size.
      var viewPortUISize = customVectorDocumentViewportUIRect != null ? customVectorDocumentViewportUIRect.Value.size
        : aux.UnityHelpersShared.ui3ScreenSize;

      this.ChangeViewport(viewPortUISize);
      
      var rendered = false;
      if (rect != null)
      {
        // Passes false so the rect change does not render before populate has added the markups.
        this.ChangeRect(rect.Value, rendered);
      }

      RecalculateMouseOffset();

      if (populate != null)
      {
        populate();
      }

      // rendered is never set to true before this check, so this final update and render always
      // runs.
      if (!rendered)
      { UpdateMarkupsAndTryRender(false); }
    }

    /// <summary>
    /// Removing markups clears their view parts too; the custom viewport is reset so a later
    /// Refresh starts from the screen size.
    /// </summary>
    public virtual void Clear()
    {
      DeleteAllMarkups();
      this.customVectorDocumentViewportUIRect = null;
    }

    protected virtual void Start()
    {
      if(!Initialized)
      { Debug.LogError("InnerMarkupsDrawer: Forgot to call Init! "+gameObject.name); }
    }

    protected virtual void Update()
    {
      // Runs every frame but asks the view to render only when content changed.
      UpdateMarkupsAndTryRender(false, true);
    }
    /// <summary>
    /// Updates markups first so the render sees their latest shapes; when not visible, markups are
    /// still updated but nothing is rendered.
    /// </summary>
    private void UpdateMarkupsAndTryRender(bool forceRefreshAllMarkups, bool renderOnContentChangeOnly = false)
    {
      this.UpdateMarkups(forceRefreshAllMarkups);

      if(Visible)
      {
        mupView.Render(this, this.currentImageRect, renderOnContentChangeOnly);
      }
    }

    public int GetMarkupsCount()
    {
      return markups.Count;
    }

    public void RemoveMarkup(MP markup)
    {
      var indx = markups.IndexOf(markup);
      if (indx >= 0)
        RemoveMarkupAt(indx);
    }

    public void SetImageRect(Rect rect)
    {
      this.ChangeRect(rect, true);

      RecalculateMouseOffset();
    }

    public void SetVectorDocumentViewportUIRect(Rect rect)
    {
      customVectorDocumentViewportUIRect = rect;

      RecalculateMouseOffset();
    }

    /// <summary>
    /// Called after both the rect and the custom viewport change, since the offset depends on both.
    /// </summary>
    private void RecalculateMouseOffset()
    {
      mouseOffset = SheetsHelper.GetMouseOffsetToSheet(currentImageRect, customVectorDocumentViewportUIRect);
    }
    public float rectWidth => currentImageRect.width;
    /// <summary>
    /// Local space divides both axes by the width, keeping aspect. Example: offset (100, 50), width
    /// 200, mouse (300, 150) gives (1, 0.5).
    /// </summary>
    public Vector2 TransformPointToLocal(Vector2 mouse)
    {
      mouse -= mouseOffset;
      mouse /= rectWidth;
      return mouse;
    }

    /// <summary>
    /// Inverse of TransformPointToLocal: (1, 0.5) with width 200 and offset (100, 50) returns (300,
    /// 150).
    /// </summary>
    public Vector2 TransformLocalPointToScreen(Vector2 pos)
    {
      pos *= rectWidth;
      pos += mouseOffset;
      return pos;
    }

    /// <summary>
    /// Deltas are scaled only, with no offset, because an offset cancels out between two points.
    /// </summary>
    public Vector2 TransformLocalDeltaToScreen(Vector2 pos)
    {
      pos *= rectWidth;
      return pos;
    }

    /// <summary>
    /// Unlike local space, each axis is divided by its own extent, so with the rect (100, 50, 200,
    /// 100) the mouse (300, 150) maps to UV (1, 1).
    /// </summary>
    public Vector2 TransformPointToSheetUV(Vector2 mouse)
    {
      mouse -= mouseOffset;
      mouse = new Vector2(mouse.x / currentImageRect.width, mouse.y / currentImageRect.height);
      return mouse;
    }

    /// <summary>
    /// Takes a screen position and returns the front markup under it, or null when none is hit.
    /// </summary>
    public MP IsMouseOverMarkup(Vector2 mouse)
    {
      var mouseTransformed = TransformPointToLocal(mouse);

      return GetMarkupOverTransformedMouse(mouseTransformed);
    }

    public MP GetMarkupOverTransformedMouse(Vector2 mouseTransformed)
    {
      return GetFrontMarkupByCondition(m => m.IsClicked(mouseTransformed));
    }

    public bool IsMouseTrasformedOverMarkup(Vector2 mouseTransformed)
    {
      return GetMarkupOverTransformedMouse(mouseTransformed) != null;
    }

    /// <summary>
    /// FindLast searches from the end of the list, so the topmost matching markup wins.
    /// </summary>
    public virtual MP GetFrontMarkupByCondition(System.Predicate<MP> condition)
    {
      return markups.FindLast(condition);
    }

    public int GetMarkupIndex(MP shape)
    {
      if (shape == null)
        return -1;
      return markups.FindIndex(s => s == shape);
    }

    public MP GetShape(int indx)
    {
      return indx < 0 || indx >= markups.Count ? null : markups[indx];
    }

    /// <summary>
    /// A markup already in the list is rejected with an error. The new markup is flagged changed
    /// and given the current image size so its first update draws it correctly.
    /// </summary>
    public virtual void AddMarkup(MP markup, int index = -1)
    {
      if (markups.Contains(markup))
      { Debug.LogError("why add same markup, not supported"); return; }

      markup.renderShapeChanged = true;
      markup.ChangeImageSize(currentImageRect.size);
      if (index >= 0)
      {
        // An index past the end is logged and the markup is appended instead of inserted; only a
        // real insert marks layers for renumbering.
        if (index > markups.Count)
        {
          Debug.LogError("Add markup: count -" + markups.Count + " index -" + index);
          markups.Add(markup);
        }
        else
        {
          markups.Insert(index, markup);
          UpdateMarkupDrawLayer(markup);
        }
      }
      else
      {
        markups.Add(markup);
      }
    }

    /// <summary>
    /// Turns an order operation into a target index and returns false when the markup is missing or
    /// would not move; oldIndex is -1 unless the markup was found.
    /// </summary>
    public bool ChangeOrder(eDrawOrederOperation operation, MP selected, out int oldIndex)
    {
      oldIndex = -1;
      if (selected == null)
        return false;
      var condition = markups.FindIndex(m => m == selected);

      if (condition >= 0)
      {
        oldIndex = condition;
        int newIndex ;
        switch (operation)
        {
          // Clamped at both ends. Example: with 4 markups and the selection at index 3,
          // BRING_FORWARD gives 3, and ChangeMarkupDrawOrder returns false.
          case eDrawOrederOperation.BRING_FORWARD: newIndex = Mathf.Min(condition + 1, markups.Count - 1); break;
          case eDrawOrederOperation.SEND_BACKWARD: newIndex = Mathf.Max(condition - 1, 0); break;
          case eDrawOrederOperation.BRING_TO_FRONT: newIndex = markups.Count - 1; break;
          case eDrawOrederOperation.SEND_TO_BACK: newIndex = 0; break;
          default: newIndex = condition; break;
        }

        return ChangeMarkupDrawOrder(oldIndex, newIndex);
      }

      return false;
    }

    /// <summary>
    /// Both indices must be inside the list and differ. Removing then inserting at IndexTo leaves
    /// the moved markup exactly at IndexTo.
    /// </summary>
    public bool ChangeMarkupDrawOrder(int indexFrom, int IndexTo)
    {
      bool isValid = 0 <= indexFrom && indexFrom < markups.Count 
        && 0 <= IndexTo && IndexTo < markups.Count
        && indexFrom != IndexTo;

      if(isValid)
      {
        MP c = markups[indexFrom];
        markups.RemoveAt(indexFrom);
        markups.Insert(IndexTo, c);

        UpdateMarkupDrawLayer(c);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Ignores markups not in the list; otherwise it forces a redraw of that markup and renumbering
    /// of all layers on the next update.
    /// </summary>
    private void UpdateMarkupDrawLayer(MP shape)
    {
      if (markups.Contains(shape))
      {
        shape.renderShapeChanged = true;
        updateLayers = true;
      }
    }
    
    /// <summary>
    /// A text markup's box follows its text: the view measures the text part and hands the extents
    /// back to the markup (which only grows).
    /// </summary>
    private void UpdateMarkupTextExtents(MP markup)
    {
      var part = markup.TextExtentsPart_ToUpdate();
      if (part != null)
      { mupView.GetTextExtents(part, markup.RefreshWithTextExtents); }
    }

    /// <summary>
    /// Redraws markups that are forced or flagged changed, then, if layers are dirty, renumbers
    /// every markup's parts in list order.
    /// </summary>
    private void UpdateMarkups(bool forceRefreshAllMarkups)
    {
      bool allRendered = true;
      int order = 0; // layer order

      

      bool updateLayerCorrect = true;
      for (int i = 0; i < markups.Count; ++i)
      {
        var markup = markups[i];
        if (forceRefreshAllMarkups
          || (markup.UpdateRenderShape && markup.renderShapeChanged))
        {
          // draw Marks without textures at first
          markup.OnBeforeRender();
          // The non-short-circuit & always calls UpdateIn. The changed flag is cleared only when
          // UpdateIn succeeds, so a failed update is retried next frame.
          if (allRendered & markup.UpdateIn(this, mupView) )
          { markup.renderShapeChanged = false; }

          UpdateMarkupTextExtents(markup);
        }
        // Every markup is renumbered, changed or not, because an insert or move shifts the layer
        // numbers of all later markups.
        if (updateLayers)
        { updateLayerCorrect &= markup.ChangeMarkupLayerIn(this, mupView, order); }

        // Each markup takes as many layer slots as it has parts. Example: part counts 2 and 3 give
        // start orders 0 and 2.
        order += markup.partsCount;
      }
      // The layers flag stays raised if any markup failed to take its layer, so the whole pass
      // repeats next frame.
      if (updateLayerCorrect)
      { updateLayers = false; }
    }

    /// <summary>
    /// Returns true if any markup had refreshRect set, clearing each flag on the way; an empty list
    /// returns false.
    /// </summary>
    public static bool ConsumeMarkupsRefreshRect<M>(List<M> markupsList) 
      where M : IEditableMarkup
    {
      var refreshRect = false;
      for (int i = 0; i < markupsList.Count; i++)
      {
        var m = markupsList[i];
        refreshRect |= m.refreshRect;
        m.refreshRect = false;
        // Writes the element back so the cleared flag sticks even when M is a value type.
        markupsList[i] = m;
      }
      return refreshRect;
    }

    /// <summary>
    /// Draw Markup's selection marking and Handlers (draggable points)
    /// </summary>
    public static void DrawSelection<M>(List<M> markupsList) 
      where M : ISelectableMarkup
    {
      // Draw selection + handlers
      for (int i = 0; i < markupsList.Count; ++i)
      {
        var shape = markupsList[i];
        if (shape.selectionChanged 
          && shape.ShowSelection)
        { shape.DrawSelection(); }
      }
    }

    /// <summary>
    /// Rects with zero or negative width or height are ignored. Nothing happens unless position or
    /// size differs beyond the approximate tolerance.
    /// </summary>
    private void ChangeRect(Rect rect, bool rerender)
    {
      if (rect.width <= 0 || rect.height <= 0)
      { return; }

      var positionChanged = false;
      var sizeChanged = false;
      Vector2 otherPos = rect.position ;// only used for trigger
      // Position and size are checked separately so HandleRectChanged can tell a move from a
      // resize.
      positionChanged = !MarkupHelper.Math2d.ApproximatelySame(currentImageRect.position, otherPos);
      sizeChanged = !MarkupHelper.Math2d.ApproximatelySame(currentImageRect.size, rect.size);

      if(positionChanged || sizeChanged)
      {
        currentImageRect = rect;
        SetMarkupsImageSize(rect.size);
        HandleRectChanged(positionChanged, sizeChanged);
        if (rerender)
        { this.UpdateMarkupsAndTryRender(false); }
        
      }
    }

    private void SetMarkupsImageSize(Vector2 size)
    {
      for (int i = 0; i < markups.Count; i++)
      {
        markups[i].ChangeImageSize(size);
      }
    }

    protected virtual void HandleRectChanged(bool changedPosition, bool changedSize)
    {
    }

    /// <summary>
    /// Iterates backwards so each RemoveAt leaves the indices still to visit unchanged.
    /// </summary>
    private void DeleteAllMarkups()
    {
      for (int i = markups.Count - 1; i >= 0; --i)
      {
        RemoveMarkupAt(i);
      }
    }

    /// <summary>
    /// Takes the markup out of the list before clearing its view and removing its parts from the
    /// shared view.
    /// </summary>
    protected virtual void RemoveMarkupAt(int index)
    {
      var st = markups[index];
      markups.RemoveAt(index);
      st.ClearView();
      st.RemoveMarkupPartsIn(this, mupView);
    }

    /// <summary>
    /// Explicit interface entry point that forwards the view's texture to the subclass's
    /// SetTexture.
    /// </summary>
    void IMarkupTextureHolder.SetTexture(Texture2D texture)
    {
      SetTexture(texture);
    }
  }
}
