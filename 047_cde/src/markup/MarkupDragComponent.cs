/*
 * Runs a drag session over one or several markups. A start call hit-tests a handle (or the group
 * rect), records each markup's initial position, and performs a first drag from the handle's own
 * screen position that fixes the pointer offset. Later Drag calls map screen points to local space
 * through the PROVIDER and either move one handle or translate markups. FinishDrag ends the
 * session, restoring saved positions if canceled, and clears all session state. Starting while
 * dragging first finishes the old drag uncanceled.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;
using static UnityEngine.EventSystems.PointerEventData;

namespace markup
{

/// <summary>
/// Handles drag and resize logic.
/// </summary>
/// PROVIDER - anything that can transform mouse pos into sheet's screen delta
public partial class MarkupDragComponent<PROVIDER, MP> where PROVIDER : IMarkupMouseTransformer where MP : class, IDraggableMarkup
{
    protected PROVIDER manager;    
    /// <summary>
    /// Null when no drag is active. A normal index means one handle is dragged; otherwise the whole
    /// markup or group is moved.
    /// </summary>
    private HandleData? currentHandle;
    private List<MP> draggingMarkups;
    /// <summary>
    /// Parallel to draggingMarkups, index for index, so a cancel can restore each markup.
    /// </summary>
    private List<IPositionData> markupsInitialPositions;
    private SelectedClickStrategy selectedClickStrategy;
    /// <summary>
    /// Position in draggingMarkups of the markup whose handle is dragged; only used for normal
    /// handles.
    /// </summary>
    private int draggedHandleIndex;
    /// <summary>
    /// Screen offset between the pointer and the dragged handle, taken when a drag anchors the
    /// handle under the pointer (raised by the finger offset on touch screens).
    /// </summary>
    private Vector2 dragOffset;
    public bool isDragging => draggingMarkups.Count > 0;
    public bool controlHandlesVisible = true;
    public MarkupDragComponent(PROVIDER manager, SelectedClickStrategy selectedClickStrategy)
    {
      this.manager = manager;      
      this.selectedClickStrategy = selectedClickStrategy;
      draggingMarkups = new List<MP>();
      markupsInitialPositions = new List<IPositionData>();
    }

    /// <summary>
    /// Starts only when the strategy finds a handle under the mouse; returns whether a drag is now
    /// active.
    /// </summary>
    public bool DragStart(MP markup, Vector2 fromMouse, Vector2 delta)
    {
      if (isDragging)
      {
        FinishCurrentDrag(false);
        Debug.LogWarning("unexpected DragStart call");
      }
      
      if (markup != null)
      {
        var mouseTransformed = manager.TransformPointToLocal(fromMouse);
        HandleData? h = HasHandleUnderMouse(markup, mouseTransformed, out var handleOffset);
        if (h != null)
        { StartDragInternal(markup, h.Value, delta + handleOffset);}
      }
      return isDragging;
    }

    public bool DragStart(IEnumerable<MP> markups, Vector2 fromMouse, Vector2 delta, Rect markupsRect)
    {
      // Stops enumerating at the second item so long sequences are not walked fully.
      bool moreThanOneMarkups()
      {
        int countMarkups = 0;
        foreach (var markup in markups) 
        {
          countMarkups++;
          if(countMarkups >= 2)
          { break; }
        }
        return countMarkups > 1;
      }
      if (isDragging)
      {
        FinishCurrentDrag(false);
        Debug.LogWarning("unexpected DragStart call");
      }

      if (markups != null)
      {
        var mouseTransformed = manager.TransformPointToLocal(fromMouse);
        var handleOffset = Vector2.zero;
        HandleData? h = null;
        int indx = 0;
        // A group has no per-markup handles: a press inside markupsRect starts a move with handle
        // index -1, and a press outside starts nothing.
        if (moreThanOneMarkups())
        {
          if(markupsRect.Contains(mouseTransformed))
          {
            h = new HandleData(new HandleIndex(-1), CursorManager.CURSOR.eDRAG, Vector2.zero);
          }
        }
        else
        {
          // With a single markup (or none) its own handles are hit-tested; indx counts markups
          // before the one hit.
          foreach (var markup in markups)
          {
              h = HasHandleUnderMouse(markup, mouseTransformed, out handleOffset);
              if (h != null)
              { break; }
            indx++;
          }
        }

        if (h != null)
        { StartDragInternal(markups, h.Value, indx, delta + handleOffset); }
      }
      return isDragging;
    }

    /// <summary>
    /// Starts a drag with a handle the caller supplies, without hit-testing.
    /// </summary>
    public bool InjectDragStarted (MP markup, HandleData handle, Vector2 delta)
    {
      if (isDragging)
      {
        FinishCurrentDrag(false);
        Debug.LogWarning("unexpected DragStart call");
      }

      StartDragInternal(markup, handle, delta);
      return isDragging;
    }

    /// <summary>
    /// Changes current MShape
    /// </summary>
    /// <param name="mouse">Mouse posic</param>
    /// <param name="delta">Move delta</param>
    public void Drag(MP markup, Vector2 mouse, Vector2 delta)
    {
      Drag(markup, mouse, delta, true);
    }

    /// <summary>
    /// A handle drag only ever changes the markup that owns the handle, whatever sequence is
    /// passed; a move applies the same delta to each markup given.
    /// </summary>
    public void Drag(IEnumerable<MP> markups, Vector2 mouse, Vector2 delta, bool addFingerOffset=true)
    {
      if (currentHandle != null)
      {
        HandleData handleData = currentHandle.Value;
        if (handleData.index.isNormal)
        {
          Drag(draggingMarkups[draggedHandleIndex], mouse, delta, addFingerOffset);
          return;
        }
      }

      foreach (var markup in markups)
      {
        Drag(markup, mouse, delta, addFingerOffset);
      }
    }

    /// <summary>
    /// Does nothing outside a drag. p1 is the pointer plus offset and p2 the same point moved by
    /// delta, both in local space.
    /// </summary>
    private void Drag(MP markup, Vector2 mouse, Vector2 delta, bool addFingerOffset)
    {
      if (currentHandle == null) { return; }
      HandleIndex index = currentHandle.Value.index;
      Vector2 from = mouse;
      if (addFingerOffset)
      { from += dragOffset; }
      else
      { dragOffset = index.isNormal && InputHelper.IsCurrentFingerTouch ? InputHelper.fingerOffsetV2 : Vector2.zero; }
      Vector2 p1 = manager.TransformPointToLocal(from);
      Vector2 p2 = manager.TransformPointToLocal(mouse + delta + dragOffset);
      if (index.isNormal)
      { markup.DragHandle(p1, p2, index.val); }
      else
      { markup.Move(p2 - p1); }
    }

    /// <summary>
    /// The handle of the markup under the (local) mouse; handleOffset is the screen distance from
    /// a grabbed corner handle to the mouse, so the first drag brings the handle under the pointer.
    /// </summary>
    private HandleData? HasHandleUnderMouse(MP markup, Vector2 mouseTransformed, out Vector2 handleOffset)
    {
      handleOffset = Vector2.zero;
      // The offset is measured only for normal handles; moves keep zero.
      HandleData? h = selectedClickStrategy.GetHandleData(markup, mouseTransformed);
      if (h != null && h.Value.index.isNormal)
      { handleOffset = manager.TransformLocalDeltaToScreen(mouseTransformed - h.Value.pos); }
      return h;
    }

    private void StartDragInternal(MP markup, HandleData handle, Vector2 delta)
    {
      currentHandle = handle;
      draggingMarkups.Clear();
      draggingMarkups.Add(markup);
      markupsInitialPositions.Clear();
      markupsInitialPositions.Add(markup.GetCurrentPositionData());
      markup.OnStartDrag();
      draggedHandleIndex = 0;
      StartingDrag(markup);
      // The start drag runs from the handle's screen position with delta including handleOffset,
      // so p2 lands under the pointer and the handle jumps there.
      var pos = manager.TransformLocalPointToScreen(handle.pos);

      // set drag offset by setting initial mouse to zero + distance from mouse to handle "pos"
      Drag(markup, pos, delta, addFingerOffset:false);
      
      CursorManager.SetCursor(handle.cursor);
      // Passes the grabbed handle's index and position to the markup, which may show a rotation
      // handle.
      markup.ShowIfRotationHandler(handle.index.val, handle.pos);
    }

    private void StartDragInternal(IEnumerable<MP> markups, HandleData handle, int handleIndex, Vector2 delta)
    {
      currentHandle = handle;
      draggingMarkups.Clear();
      markupsInitialPositions.Clear();
      foreach (var markup in markups)
      {
        draggingMarkups.Add(markup);
        markupsInitialPositions.Add(markup.GetCurrentPositionData());
        markup.OnStartDrag();
      }

      // Index from the hit-test loop, so a later handle drag targets the markup whose handle was
      // hit.
      draggedHandleIndex = handleIndex;
      StartingDrag(markups);
      
      var pos = manager.TransformLocalPointToScreen(handle.pos);

      // set drag offset by setting initial mouse to zero + distance from mouse to handle "pos"
      Drag(markups, pos, delta, addFingerOffset: false);

      
      CursorManager.SetCursor(handle.cursor);
    }

    protected virtual void StartingDrag(MP markup)
    {
    }
    protected virtual void StartingDrag(IEnumerable<MP> markups)
    {
    }

    /// <summary>
    /// Returns the index of the handle we are currently dragging
    /// </summary>
    public HandleIndex? DraggingHandleIndex() => currentHandle?.index;
    public void FinishDrag(bool canceled)
    {
      if (!isDragging) { return; }

      FinishCurrentDrag(canceled);
    }

    /// <summary>
    /// On cancel, positions are restored before OnMouseUp. Handles are shown again only if exactly
    /// one markup was dragged. State is cleared even when nothing was dragging.
    /// </summary>
    private void FinishCurrentDrag(bool canceled)
    {
      if (isDragging && draggingMarkups.Count > 0)
      {
        if(canceled)
        {
          RestoreMarkupsPosition();
        }
        foreach (var markup in draggingMarkups)
        {
          markup.UpdateRenderShape = true;
          markup.OnMouseUp();
          ToggleHandlesVisible(markup, draggingMarkups.Count == 1);
        }
        MarkupFinishedDrag(draggingMarkups, canceled);
      }

      draggingMarkups.Clear();
      markupsInitialPositions.Clear();
      currentHandle = null;
    }

    private void RestoreMarkupsPosition()
    {
      for (int indx = 0; indx < draggingMarkups.Count; indx++)
      {
        draggingMarkups[indx].SetPositionFromData(markupsInitialPositions[indx]);
      }
    }

    protected virtual void MarkupFinishedDrag(List<MP> markups, bool canceled)
    {
    }

    /// <summary>
    /// When controlHandlesVisible is false, markup handle visibility is left as it is.
    /// </summary>
    private void ToggleHandlesVisible(MP markup, bool visible)
    {
      if (controlHandlesVisible)
      { markup.ToggleHandlesVisible(visible); }
    }
  }
}
