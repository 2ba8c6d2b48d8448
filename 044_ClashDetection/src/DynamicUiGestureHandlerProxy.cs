/*
 * Forwards every gesture callback to the uiBlockers of the TView singleton, but only while that
 * singleton exists and reports itself active. When it is missing or inactive, the bool callbacks
 * return false and the void ones do nothing. The check is repeated on each call, so the view may
 * be created or deactivated after the proxy is registered.
 */
using aux;
using input2;
using UnityEngine;

public sealed class DynamicUiGestureHandlerProxy<TView> : IGestureHandler2 where TView : MonoBehaviour, IGestureHandlerProvider
{
	private bool IsActive
	{
		get
		{
			// The && keeps Instance from being read before IsInstantiated confirms the singleton
			// exists.
			return Singleton<TView>.IsInstantiated() && Singleton<TView>.Instance.IsActive;
		}
	}

	/// <summary>
	/// Read from the singleton on every access and never stored.
	/// </summary>
	private TView view
	{
		get
		{
			return Singleton<TView>.Instance;
		}
	}

	public bool BlockMouseDown(Vector2 lastMouseDownPos)
	{
		// False here means the view did not take the input, either because it is inactive or
		// because its blockers declined.
		return IsActive && view.uiBlockers.BlockMouseDown(lastMouseDownPos);
	}

	public bool Click(Vector2 mouse)
	{
		return IsActive && view.uiBlockers.Click(mouse);
	}

	public bool RightClick(Vector2 mouse)
	{
		return IsActive && view.uiBlockers.RightClick(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		return IsActive && view.uiBlockers.DoubleClick(mouse);
	}

	public bool PressPrimary(Vector2 mouse)
	{
		return IsActive && view.uiBlockers.PressPrimary(mouse);
	}

	/// <summary>
	/// Release and finish calls are also dropped while inactive, so a gesture begun while the view
	/// was active is not finished on it if the view goes inactive mid-gesture.
	/// </summary>
	public void PressUpPrimary()
	{
		if (IsActive)
			view.uiBlockers.PressUpPrimary();
	}

	public bool Hover(Vector2 mouse)
	{
		return IsActive && view.uiBlockers.Hover(mouse);
	}

	public bool PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return IsActive && view.uiBlockers.PanStart(mouseFrom, delta);
	}

	public void Pan(Vector2 mouseFrom, Vector2 delta)
	{
		if (IsActive)
			view.uiBlockers.Pan(mouseFrom, delta);
	}

	public void FinishPan()
	{
		if (IsActive)
			view.uiBlockers.FinishPan();
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return IsActive && view.uiBlockers.DragStart(mouseFrom, delta);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (IsActive)
			view.uiBlockers.Drag(mouseFrom, delta);
	}

	public void FinishDrag(bool canceled)
	{
		if (IsActive)
			view.uiBlockers.FinishDrag(canceled);
	}

	public bool DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		return IsActive && view.uiBlockers.DragStartSecondary(mouseFrom, delta);
	}

	public void DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		if (IsActive)
			view.uiBlockers.DragSecondary(mouseFrom, delta);
	}

	public void FinishDragSecondary(bool canceled)
	{
		if (IsActive)
			view.uiBlockers.FinishDragSecondary(canceled);
	}

	public bool Wheel(Vector2 center, float value)
	{
		return IsActive && view.uiBlockers.Wheel(center, value);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		return IsActive && view.uiBlockers.ZoomGesture(center, value);
	}
}
