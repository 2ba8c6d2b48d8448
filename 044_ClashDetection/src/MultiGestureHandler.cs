/*
 * Fans gesture calls out to a list of handlers, the last one first, and stops at the first handler
 * that accepts. The handler that accepts a drag start receives the following Drag and FinishDrag
 * calls.
 */
using System.Collections.Generic;
using UnityEngine;

public class MultiGestureHandler : IGestureHandler
{
	private IGestureHandler lastDragHandler;
	private List<IGestureHandler> handlers = new List<IGestureHandler>();

	public MultiGestureHandler(List<IGestureHandler> handlers)
	{
		// Copies the given handlers, so later changes to the caller's list or array do not affect
		// this handler.
		this.handlers = new List<IGestureHandler>(handlers);
	}

	public MultiGestureHandler(params IGestureHandler[] handlers)
	{
		this.handlers = new List<IGestureHandler>(handlers);
	}

	/// <summary>
	/// Returns the index of the accepting handler, or -1 when none accepts. Null entries are
	/// skipped.
	/// </summary>
	private int ConsumeGesture(System.Func<IGestureHandler, bool> gesture)
	{
		for (int i = handlers.Count - 1; i >= 0; i--)
		{
			var h = handlers[i];
			if (h == null)
				continue;
			if (gesture(h)) return i;
		}
		return -1;
	}

	bool IGestureHandlerBase.BlockMouseDown(Vector2 mouse) => ConsumeGesture(h => h.BlockMouseDown(mouse)) >= 0;

	bool IGestureHandlerBase.Click(Vector2 mouse) => ConsumeGesture(h => h.Click(mouse)) >= 0;

	bool IGestureHandlerBase.DoubleClick(Vector2 mouse) => ConsumeGesture(h => h.DoubleClick(mouse)) >= 0;

	bool IGestureHandler.Press(Vector2 mouse) => ConsumeGesture(h => h.Press(mouse)) >= 0;

	bool IGestureHandlerBase.Hover(Vector2 mouse) => ConsumeGesture(h => h.Hover(mouse)) >= 0;

	bool IGestureHandlerBase.DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		var idx = ConsumeGesture(h => h.DragStart(mouseFrom, delta));
		if (idx >= 0)
		{
			lastDragHandler = handlers[idx];
			return true;
		}
		return false;
	}

	/// <summary>
	/// Goes only to the handler that accepted the last DragStart; before any accepted start it does
	/// nothing.
	/// </summary>
	void IGestureHandlerBase.Drag(Vector2 mouseFrom, Vector2 delta)
	{
		lastDragHandler?.Drag(mouseFrom, delta);
	}

	void IGestureHandler.FinishDrag()
	{
		lastDragHandler?.FinishDrag();
	}

	bool IGestureHandlerBase.Wheel(Vector2 center, float value) => ConsumeGesture(h => h.Wheel(center, value)) >= 0;
	bool IGestureHandlerBase.ZoomGesture(Vector2 center, float value) => ConsumeGesture(h => h.ZoomGesture(center, value)) >= 0;
}
