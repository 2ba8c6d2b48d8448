/*
 * Turns per-frame mouse polling into click, second-click, right-click, hover and Alt-teleport
 * events through a small state machine. Tick must be called every frame. While activeFunc returns
 * false the disabled mode is current; otherwise the hover mode waits for a button press and hands
 * control to a button-down mode, whose release events raise the public events and return to hover.
 * ChangeCurrentMode is the only place the current mode changes, and it keeps the hover flag
 * consistent on every switch.
 */
using aux;
using System;
using UnityEngine;

public class MouseClicks3D
{
	public const float doubleClickInterval = 0.3f;

	public event Action<Vector2> OnHoverStart;
	public event Action OnHoverEnd;
	public event Action OnTeleportCursorShow;
	public event Action OnTeleportCursorHide;
	public event Action<Vector2> OnTeleportClick;
	public event Action<Vector2> OnClick;
	public event Action<Vector2> OnSecondClick;
	public event Action<Vector2> OnRightClick;

	public class DisabledMode : IMode
	{
		public void Close()
		{
		}

		public void Activate()
		{
		}

		public void Tick()
		{
		}

		public void HandleUserMovedCameraWithKeys()
		{
		}
	}

	private readonly float hoverDelay = 0.5f;
	private readonly int rightMouseIndex = 1;

	/// <summary>
	/// Thresholds are squared distances in UI units: 25 allows a 5-unit wobble on a left press, and
	/// 4 allows 2 units for hover and right presses.
	/// </summary>
	private readonly float leftMouseDragThresholdSqr = 25;
	private readonly float hoverDragThresholdSqr = 4;
	private readonly float rightMouseDragThresholdSqr = 4;

	private readonly MouseClicks3D.DisabledMode disabledMode;
	private readonly MouseHoverMode mouseHoverMode;
	private readonly MouseDownMode leftMouseDownMode;
	private readonly MouseDownMode rightMouseDownMode;
	private readonly MouseDownSimpleMode ignoreLeftMouseClickMode;

	private readonly int leftMouseIndx;
	private IMode currentMode;
	private bool lastIsTeleportation;
	private bool isHovering;
	private float lastLeftMouseDownTime;
	/// <summary>
	/// Set after a left press that could start a double click. Any mouse move, drag, right press,
	/// teleport click or camera-key movement clears it.
	/// </summary>
	private bool waitingForDoubleClick;

	private readonly Func<bool> activeFunc;

	public MouseClicks3D(Func<bool> activeFunc)
	{
		this.activeFunc = activeFunc;
		disabledMode = new DisabledMode();

		mouseHoverMode = new MouseHoverMode(leftMouseIndx, rightMouseIndex, hoverDragThresholdSqr);
		mouseHoverMode.OnLeftMouseDown += MouseHoverMode_OnLeftMouseDown;
		mouseHoverMode.OnRightMouseDown += MouseHoverMode_OnRightMouseDown;
		mouseHoverMode.OnMouseStaticDuration += MouseHoverMode_OnMouseStaticDuration;
		mouseHoverMode.OnMouseMoved += MouseHoverMode_OnMouseMoved;

		leftMouseDownMode = new MouseDownMode(leftMouseIndx, leftMouseDragThresholdSqr);
		leftMouseDownMode.OnMouseUpAfterDrag += LeftMouseDownMode_OnMouseUpAfterDrag;
		leftMouseDownMode.OnMouseUpStatic += LeftMouseDownMode_OnMouseUpStatic;

		ignoreLeftMouseClickMode = new MouseDownSimpleMode(leftMouseIndx);
		ignoreLeftMouseClickMode.OnMouseUp += IgnoreLeftMouseClickMode_OnMouseUp;

		rightMouseDownMode = new MouseDownMode(rightMouseIndex, rightMouseDragThresholdSqr);
		rightMouseDownMode.OnMouseUpAfterDrag += RightMouseDownMode_OnMouseUpAfterDrag;
		rightMouseDownMode.OnMouseUpStatic += RightMouseDownMode_OnMouseUpStatic;

		ChangeCurrentMode(disabledMode);
	}
	public void HandleUserMovedCameraWithKeys()
	{
		currentMode.HandleUserMovedCameraWithKeys();
	}

	public void Tick()
	{
		// Compares the wanted state with the current one, so the mode switches only on the frame
		// activeFunc changes. Re-enabling always starts from hover mode.
		var currentFlow = currentMode != disabledMode;
		var flow = activeFunc();
		var modeChanged = flow != currentFlow;

		if (modeChanged)
		{
			if (flow)
				ChangeCurrentMode(mouseHoverMode);
			else
				ChangeCurrentMode(disabledMode);
		}

		if (flow)
			currentMode.Tick();
		// Runs even while disabled, so the teleport cursor is hidden once the disabled mode takes
		// over.
		CheckTeleportChange();
	}

	private void CheckTeleportChange()
	{
		// Teleport applies only while Alt is held in hover mode or during a left press. Show or
		// hide fires once per change, not every frame.
		var isTeleportation = AnyAltPressed() && (currentMode == mouseHoverMode || currentMode == leftMouseDownMode);
		if (lastIsTeleportation != isTeleportation)
		{
			lastIsTeleportation = isTeleportation;
			if (isTeleportation)
				OnTeleportCursorShow?.Invoke();
			else
				OnTeleportCursorHide?.Invoke();
		}
	}

	private void RightMouseDownMode_OnMouseUpAfterDrag(bool userMovedCameraWithKeys)
	{
		ChangeCurrentMode(mouseHoverMode);
	}

	bool AnyAltPressed() => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

	private void RightMouseDownMode_OnMouseUpStatic(bool userMovedCameraWithKeys)
	{
		// A right click is reported only when the camera was not moved with keys during the press.
		// A right drag returns to hover with no event.
		if (!userMovedCameraWithKeys)
			OnRightClick?.Invoke(GetMousePosUI());
		ChangeCurrentMode(mouseHoverMode);
	}

	private void LeftMouseDownMode_OnMouseUpStatic(bool userMovedCameraWithKeys)
	{
		if (!userMovedCameraWithKeys)
		{
			if (AnyAltPressed())
			{
				waitingForDoubleClick = false;
				OnTeleportClick?.Invoke(GetMousePosUI());
			}
			else
			{
				// waitingForDoubleClick stays set here, so a quick next press can count as the
				// second click.
				OnClick?.Invoke(GetMousePosUI());
			}
		}
		else
		{
			waitingForDoubleClick = false;
		}
		ChangeCurrentMode(mouseHoverMode);
	}

	private void LeftMouseDownMode_OnMouseUpAfterDrag(bool userMovedCameraWithKeys)
	{
		waitingForDoubleClick = false;
		ChangeCurrentMode(mouseHoverMode);
	}

	private void IgnoreLeftMouseClickMode_OnMouseUp()
	{
		ChangeCurrentMode(mouseHoverMode);
	}

	private void MouseHoverMode_OnLeftMouseDown()
	{
		// A press over focused or hovered UI switches to the ignore mode, so neither the press nor
		// its release produces a 3D event. Example: a press at t=1.00 waits in leftMouseDownMode
		// and a static release raises OnClick. A new press at t=1.20 is 0.20 after the last, under
		// 0.3, so OnSecondClick fires at press time and that release is ignored.
		if (UIHelper.IsAnyElementFocusedOrHovered)
		{
			waitingForDoubleClick = false;
			ChangeCurrentMode(ignoreLeftMouseClickMode);
		}
		else
		if (waitingForDoubleClick && Time.time - lastLeftMouseDownTime < doubleClickInterval)
		{
			waitingForDoubleClick = false;
			ChangeCurrentMode(ignoreLeftMouseClickMode);
			OnSecondClick?.Invoke(GetMousePosUI());
		}
		else
		{
			waitingForDoubleClick = true;
			ChangeCurrentMode(leftMouseDownMode);
		}
		lastLeftMouseDownTime = Time.time;
	}

	private void MouseHoverMode_OnMouseMoved()
	{
		waitingForDoubleClick = false;
		SetHoveringAndFireEventIfChanged(false);
	}

	private void MouseHoverMode_OnMouseStaticDuration(float duration)
	{
		// Hover starts once the mouse has stayed within 2 units for more than 0.5 s. OnHoverStart
		// fires a single time until the mouse moves again.
		if (duration > hoverDelay)
			SetHoveringAndFireEventIfChanged(true);
	}

	private void MouseHoverMode_OnRightMouseDown()
	{
		waitingForDoubleClick = false;
		ChangeCurrentMode(rightMouseDownMode);
	}

	private void SetHoveringAndFireEventIfChanged(bool value)
	{
		if (isHovering != value)
		{
			isHovering = value;
			if (isHovering)
				OnHoverStart?.Invoke(GetMousePosUI());
			else
				OnHoverEnd?.Invoke();
		}
	}

	private bool IsChangingState;

	/// <summary>
	/// Leaving hover mode always ends an active hover first. The flag is cleared before Activate,
	/// because a down mode's Activate runs Tick and may raise a mouse-up that re-enters this method
	/// on the same frame.
	/// </summary>
	private void ChangeCurrentMode(IMode mode)
	{
		if (IsChangingState)
			Debug.LogError("Exception Change MouseClicks3D recursive");
		IsChangingState = true;
		if (currentMode != null)
		{
			currentMode.Close();
			if (currentMode == mouseHoverMode)
				SetHoveringAndFireEventIfChanged(false);
		}
		currentMode = mode;
		IsChangingState = false;
		currentMode.Activate();
	}

	public static Vector2 GetMousePosUI()
	{
		return UnityHelpersShared.AdoptScreenToUI(Input.mousePosition);
	}

	public static bool IsMouseUp(int indx) => Input.GetMouseButtonUp(indx);

	public static bool IsMouseDown(int indx) => Input.GetMouseButtonDown(indx);

	/// <summary>
	/// The test is strict: an offset of (3,4) has a squared length of 25, which is not a drag at
	/// threshold 25 but is one at threshold 4.
	/// </summary>
	public static bool DetectDrag(Vector2 mouseOriginal, Vector2 mouseCurrent, float sqrDragThreshold)
	{
		return (mouseCurrent - mouseOriginal).sqrMagnitude > sqrDragThreshold;
	}

	/// <summary>
	/// Activate runs when a mode becomes current, Tick once per frame while it is current and
	/// active, and Close when it is replaced.
	/// </summary>
	public interface IMode
	{
		void Close();
		void Activate();
		void Tick();
		void HandleUserMovedCameraWithKeys();
	}
}
