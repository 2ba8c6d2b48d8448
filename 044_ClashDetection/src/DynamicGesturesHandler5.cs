/*
 * Swallows pointer input that falls on UI panels, which it asks a callback for on every event. It
 * never consumes anything while inactive or with no getter set.
 */
using System.Collections.Generic;
using UnityEngine;

public class DynamicGesturesHandler5 : IGestureHandler
{
	public delegate void BlockersGetter(List<RectTransform> list);

	/// <summary>
	/// Reused on each check, so it is cleared before the getter fills it.
	/// </summary>
	private readonly List<RectTransform> blockers = new List<RectTransform>();
	private BlockersGetter blockersGetter;
	private bool isActive;

	public DynamicGesturesHandler5 Init(BlockersGetter blockersGetter)
	{
		this.blockersGetter = blockersGetter;
		return this;
	}

	public DynamicGesturesHandler5 SetActive(bool isActive)
	{
		this.isActive = isActive;
		return this;
	}

	private bool IsConsumed(Vector2 mouse)
	{
		if (!isActive || blockersGetter == null)
		{
			return false;
		}

		blockers.Clear();
		blockersGetter?.Invoke(blockers);
		// The point is turned into screen space before the rectangle test.
		mouse = aux.UnityHelpersShared.AdoptUIToScreen(mouse);
		foreach (var blocker in blockers)
		{
			// Only blockers that are active in the hierarchy can consume input.
			if (blocker.gameObject.activeInHierarchy && aux.UnityHelpersShared.RectangleContainsScreenPoint(blocker, mouse))
			{
				return true;
			}
		}

		return false;
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}

	public bool Wheel(Vector2 center, float value)
	{
		return IsConsumed(center);
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		return IsConsumed(mouse);
	}

	public bool Hover(Vector2 mouse)
	{
		// Resets the cursor to normal when the pointer is over a blocker.
		if (IsConsumed(mouse))
		{
			CursorManager.SetCursor(CursorManager.CURSOR.NORMAL);
			return true;
		}

		return false;
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return IsConsumed(mouseFrom);
	}

	/// <summary>
	/// Only DragStart checks blockers; Drag and FinishDrag take no action.
	/// </summary>
	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}

	public void FinishDrag()
	{
	}
}
