/*
 * Overlay shown while queued operations run. While activeProp is true, the holder area is enabled
 * and every gesture query returns true, so the overlay takes all gestures; Consume swallows any
 * input data routed to it. The message body follows messageVisibleProp, and Cancel cancels the
 * current operation in the queue. activeProp, messageVisibleProp and queue come from the base
 * class.
 */
using input2;
using UnityEngine;
using ui.common;
using iGUI;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

public class WindowWaitingForOperationsEnd : WindowWaitingForOperationsEndBase, IGestureHandler, IToggleConsumer
{
	[SerializeField] private Area holder;
	[SerializeField] private Element CancelBtn;
	[SerializeField] private iGUIElement popupBody;

	private bool blockerEnabled => activeProp.Value;
	bool IToggleConsumer.IsActive => blockerEnabled;

	private void Awake() {
		// The holder gets a no-op click handler, so clicks on it do nothing.
		holder.clickCallback += delegate{};

		activeProp.OnChanged += CanvasProp_OnChanged;
		messageVisibleProp.SetHandlerAndCall(MessageVisibilityChanged);
		
		CancelBtn.clickCallback += Cancel_ClickHandler;
		
		iGUIHelper.RegisterIGUIMsg(activeProp, false, this);
	}

	private void CanvasProp_OnChanged(bool value)
	{
		holder.setEnabled(value);
	}
	
	private void MessageVisibilityChanged(bool value)
	{
		popupBody.setEnabled(value);
	}

	private void Cancel_ClickHandler()
	{
		queue.CancelCurrentOp();
	}


	#region IGestureHandler
	
	/// <summary>
	/// Each gesture query returns blockerEnabled, claiming the gesture only while the overlay is
	/// active; Drag and FinishDrag do nothing.
	/// </summary>
	public bool BlockMouseDown(Vector2 mouse) => blockerEnabled;
	public bool Click(Vector2 mouse) => blockerEnabled;
	
	public bool DoubleClick(Vector2 mouse) => blockerEnabled;
	public bool Press(Vector2 mouse) => blockerEnabled;

	public bool Hover(Vector2 mouse) => blockerEnabled;
	
	public bool DragStart(Vector2 mouseFrom, Vector2 delta) => blockerEnabled;
	public void Drag(Vector2 mouseFrom, Vector2 delta) { }
	public void FinishDrag() { }
	public bool Wheel(Vector2 center, float value) => blockerEnabled;
	public bool ZoomGesture(Vector2 center, float value) => blockerEnabled;

	public void Consume(IReusableData inputData)
	{
		// Drops all input data, whether or not the overlay is active.
		inputData.ConsumeAllData();
	}

	public void Fill(Input2Log log) { }
	
	#endregion
}
