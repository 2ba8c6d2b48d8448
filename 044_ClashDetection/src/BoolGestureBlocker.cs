/*
 * Gesture handler whose blocking follows a shared boolean property. Each query method returns the
 * property's current value, so true consumes clicks, hovers, wheel, zoom, presses and drag or pan
 * starts, and false lets them pass. The value is read on every call, not cached. Continuation and
 * finish callbacks return nothing and do nothing.
 */
using ui6;
using UnityEngine;
#nullable enable
public class BoolGestureBlocker : IGestureHandler, IGestureHandlerBase, IGestureHandler2
{
	private IGetEventedProperty<bool> consumeProp;
	public BoolGestureBlocker(IGetEventedProperty<bool> consumeProp)
	{
		this.consumeProp = consumeProp;
	}
	/// <summary>
	/// Read live on every gesture, so a change to the property takes effect on the next event.
	/// </summary>
	private bool ConsumeGestures => consumeProp.Value;
	bool IGestureHandlerBase.BlockMouseDown(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	bool IGestureHandlerBase.Click(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	bool IGestureHandlerBase.DoubleClick(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	/// <summary>
	/// Returns no result, so ongoing drag updates are ignored. Blocking is decided only at the
	/// start calls.
	/// </summary>
	void IGestureHandlerBase.Drag(Vector2 mouseFrom, Vector2 delta)
	{
	}
	bool IGestureHandlerBase.DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		return ConsumeGestures;
	}
	void IGestureHandler.FinishDrag()
	{
	}
	bool IGestureHandlerBase.Hover(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	bool IGestureHandler.Press(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	bool IGestureHandlerBase.Wheel(Vector2 center, float value)
	{
		return ConsumeGestures;
	}
	bool IGestureHandlerBase.ZoomGesture(Vector2 center, float value)
	{
		return ConsumeGestures;
	}
	bool IGestureHandler2.RightClick(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	bool IGestureHandler2.PressPrimary(Vector2 mouse)
	{
		return ConsumeGestures;
	}
	void IGestureHandler2.PressUpPrimary()
	{
	}
	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
	{
		return ConsumeGestures;
	}
	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
	{
	}
	void IGestureHandler2.FinishPan()
	{
	}
	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
	{
		return ConsumeGestures;
	}
	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
	{
	}
	void IGestureHandler2.FinishDragSecondary(bool canceled)
	{
	}
	void IGestureHandler2.FinishDrag(bool canceled)
	{
	}
}
