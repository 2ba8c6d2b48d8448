/*
 * Handles gestures for editing the single viewport shape of a CreateSheetPortManager. It selects
 * the shape and shows its handles on creation, and Close undoes this. Drags go to a drag component
 * and hover to a cursor component, both built on the manager with a selected-shape click strategy.
 * Presses and hovers pass through a hover buffer to UpdateHoveringCursor. Pans, secondary drags,
 * right clicks and wheel input are never taken.
 */
using UnityEngine;
using markup;
using markup.create;

public class EditSheetPortMode : IGestureHandler2
{
	private CreateSheetPortManager manager;

	private MPViewPort selectedMarkup;
	private HandleData selectedHandle;
	private HoverBuffer hoverBuffer;

	private MarkupDragComponent<CreateSheetPortManager, IEditableMarkup> dragComponent;
	private HoverCursorComponent<CreateSheetPortManager, IEditableMarkup> hoverCursorComponent;

	public EditSheetPortMode(CreateSheetPortManager manager, MPViewPort markupToSelect)
	{
		this.manager = manager;

		selectedMarkup = markupToSelect;
		selectedMarkup.ShowSelection = true;
		selectedMarkup.ToggleHandlesVisible(true);

		// The buffer calls UpdateHoveringCursor for hover and press events.
		hoverBuffer = new HoverBuffer(UpdateHoveringCursor);

		ClickStrategy<IEditableMarkup> clickStrategy = new ClickStrategy<IEditableMarkup>(new SelectedClickStrategy());

		hoverCursorComponent = new HoverCursorComponent<CreateSheetPortManager, IEditableMarkup>(manager, clickStrategy, true);
		// The drag component uses the same selected-shape strategy as the hover cursor.
		dragComponent = new MarkupDragComponent<CreateSheetPortManager, IEditableMarkup>(manager, clickStrategy.selectedClickStrategy);
	}

	public void Enter()
	{
		
	}

	public void Close()
	{
		// A drag in progress is canceled before the selection and handles are hidden.
		FinishDrag(canceled: true);
		CursorManager.SetCursor(CursorManager.CURSOR.NORMAL);
		selectedMarkup.ToggleHandlesVisible(false);
		selectedMarkup.ShowSelection = false;
		hoverCursorComponent.Close();
	}

	public bool Click(Vector2 mouse)
	{
		// Pointer positions are changed into the manager's local space before the hit test.
		Vector2 localPos = manager.TransformPointToLocal(mouse);
		return selectedMarkup.IsClicked(localPos);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		Vector2 localPos = manager.TransformPointToLocal(mouse);
		return selectedMarkup.IsClicked(localPos);
	}

	public bool DragStart(Vector2 fromMouse, Vector2 delta)
	{
		return dragComponent.DragStart(selectedMarkup, fromMouse, delta);
	}

	public void Drag(Vector2 mousefromMouse, Vector2 delta)
	{
		dragComponent.Drag(selectedMarkup, mousefromMouse, delta);
	}

	public void FinishDrag(bool canceled)
	{
		dragComponent.FinishDrag(canceled);
	}

	protected bool UpdateHoveringCursor(Vector2 mouse)
	{
		var cursor = hoverCursorComponent.GetCursor(selectedMarkup, mouse);

		CursorManager.SetCursor(cursor);
		// Returns true only when the pointer is over something that sets a non-normal cursor, such
		// as a handle.
		return cursor != CursorManager.CURSOR.NORMAL;
	}

	public virtual bool BlockMouseDown(Vector2 mouse)
	{
		return false;
	}

	public virtual bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}

	public virtual bool Wheel(Vector2 center, float value)
	{
		return false;
	}

	public bool PressPrimary(Vector2 mouse)
	{
		return hoverBuffer.Press(mouse);
	}

	public void PressUpPrimary()
	{
		
	}

	public bool RightClick(Vector2 mouse)
	{
		return false;
	}

	public bool Hover(Vector2 mouse)
	{
		return hoverBuffer.Hover(mouse);
	}

	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return false;
	}

	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
	{
	}

	void IGestureHandler2.FinishPan()
	{
	}


	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		return false;
	}

	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
	}

	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
	}
}
