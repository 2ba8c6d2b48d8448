/*
 * Turns clicks, double clicks, hovers and presses on a sheet into hits on issue markers when
 * IsActive is set. Both markup views are tested on each event, the opaque one first, so an opaque
 * marker wins where both overlap. A click on a marker raises OnMarkerMarkupClicked and reports the
 * gesture as handled; hover and press go through a HoverBuffer whose callback sets the selectable
 * cursor over a marker.
 */
using System;
using UnityEngine;
using markup.create;

public class MarkupsSheetClickHandler : EmptyGestureHandler2
{
    public event Action<MarkerComponent, UnityEngine.Vector2> OnMarkerMarkupClicked;

    public bool IsActive;
    HoverBuffer hoverBuffer;
    markup.IHasClickableIssueMarkups markupsOpaqueView;
    markup.IHasClickableIssueMarkups markupsTransparentView;

    public MarkupsSheetClickHandler(markup.IHasClickableIssueMarkups markupsOpaqueView, markup.IHasClickableIssueMarkups markupsTransparentView)
    {
        this.markupsOpaqueView = markupsOpaqueView;
        this.markupsTransparentView = markupsTransparentView;
        hoverBuffer = new HoverBuffer(UpdateHoveringCursor);
    }

    /// <summary>
    /// Returns false when inactive or when no marker is under the mouse, leaving the gesture to
    /// other handlers.
    /// </summary>
    public override bool Click(UnityEngine.Vector2 mouse)
    {
        if (IsActive)
        {
            var marker = IsMouseOverIssueMarkup(mouse);

            if (marker != null)
            {
                OnMarkerMarkupClicked?.Invoke(marker, mouse);
                return true;
            }
        }

        return false;
    }

    MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
    {
        var markupOpaque = this.markupsOpaqueView.IsMouseOverIssueMarkup(mouse);
        if(markupOpaque != null)
            return markupOpaque;

        var markupTransparent = this.markupsTransparentView.IsMouseOverIssueMarkup(mouse);
        if(markupTransparent != null)
            return markupTransparent;
        
        return null;
    }

    /// <summary>
    /// A double click is handled exactly like a single click.
    /// </summary>
    public override bool DoubleClick(UnityEngine.Vector2 mouse)
    {
        return Click(mouse);
    }

    public override bool Hover(UnityEngine.Vector2 mouse)
    {
        return IsActive && hoverBuffer.Hover(mouse);
    }

    public override bool Press(Vector2 mouse)
    {
        return IsActive && hoverBuffer.Press(mouse);
    }

    /// <summary>
    /// Does not change the cursor when nothing is under the mouse; it only reports false.
    /// </summary>
    bool UpdateHoveringCursor(UnityEngine.Vector2 mouse)
    {
        var isMouseOver = IsMouseOverIssueMarkup(mouse);
        
        if (isMouseOver != null)
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eCAN_SELECT);
            return true;
        }
        return false;
    }
}
