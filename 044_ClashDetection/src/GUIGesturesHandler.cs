/*
 * Claims gestures whose pointer lies over a visible GUI block container, returning true from the
 * gesture methods in that case. Containers set in the inspector are copied into a runtime list on
 * Awake. Every check goes through IsMouseOver, which flips the screen y into GUI space and tests
 * each visible container's absolute unscaled rect. Drag, pan and finish callbacks do nothing, and
 * the second interface's members forward to the primary ones.
 */
using aux;
using iGUI;
using System.Collections.Generic;
using UnityEngine;


[ExecuteInEditMode]
public class GUIGesturesHandler : MonoBehaviour, IGestureHandler, IGestureHandlerBase, IGestureHandler2
{
	[SerializeField]
	protected List<iGUIElement> blockContainers;
	[SerializeField]
	List<string> savedNames; //for serialize
	[System.NonSerialized]
	public List<iGUIElement> runtimeblockContainers = new List<iGUIElement>();
	[System.NonSerialized]
	public bool IsEnabled = true;


	protected virtual void Awake()
	{
		if (blockContainers == null)
			blockContainers = new List<iGUIElement>();
		if (savedNames == null)
			savedNames = new List<string>();
		
		// Only the runtime list is tested, so containers added to runtimeblockContainers after
		// Awake count, while later edits to blockContainers do not.
		runtimeblockContainers.AddRange(blockContainers);
	}


	void Update()
	{
	}


	//IGestureHandler
	public bool ZoomGesture(Vector2 center, float value)
	{
		return Wheel(center, value);
	}
	public bool Wheel(Vector2 center, float value) { return IsMouseOver(center); }
	public bool BlockMouseDown(Vector2 mouse) { return IsMouseOver(mouse); }
	public bool Click(Vector2 mouse) { return IsMouseOver(mouse); }
	public bool DoubleClick(Vector2 mouse) { return IsMouseOver(mouse); }
	public bool Press(Vector2 mouse) { return IsMouseOver(mouse); }
	public bool Hover(Vector2 mouse) 
	{
		if (IsMouseOver(mouse))
		{
			CursorManager.SetCursor(CursorManager.CURSOR.DEFAULT);
			return true;
		}
		return false;
	}
	public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return IsMouseOver(mouseFrom); }
	public void Drag(Vector2 mouseFrom, Vector2 delta) { }
	public void FinishDrag() {  }


	bool IsMouseOver(Vector2 mouse)
	{
		// With IsEnabled false every gesture is reported as not over the GUI.
		if(!IsEnabled) return false;
		mouse = Screen2Gui(mouse);
		return runtimeblockContainers.Exists(c => iGUIHelper.IsVisible(c) && c.getAbsoluteRectNonScaled().Contains(mouse));
	}
	Vector2 Screen2Gui(Vector3 mousePos)
	{
		// Mirrors y against ui3ScreenHeight to turn bottom-up screen y into top-down GUI y: with a
		// value of 1000, y 100 becomes 900.
		mousePos.y = aux.UnityHelpersShared.ui3ScreenHeight - mousePos.y;
		return mousePos;
	}


	bool IGestureHandler2.RightClick(UnityEngine.Vector2 mouse) { return IsMouseOver(mouse); }
	bool IGestureHandler2.PressPrimary(Vector2 mouse) { return Press(mouse); }
	void IGestureHandler2.PressUpPrimary() {  }

	bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) { return DragStart(mouseFrom, delta); }
	void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { Drag(mouseFrom, delta); }
	void IGestureHandler2.FinishPan() { FinishDrag(false); }

	bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return DragStart(mouseFrom, delta); }
	void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { Drag(mouseFrom, delta); }
	void IGestureHandler2.FinishDragSecondary(bool canceled) { FinishDrag(canceled); }

	public void FinishDrag(bool canceled) { }
}
