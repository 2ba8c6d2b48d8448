/*
 * Turns one touch or pointer per frame into click, double-click, long-press and Alt-teleport
 * events with a small state machine. Tick must be called every frame: it samples the position,
 * finds press and release edges against the previous frame, and ticks the current mode, whose
 * events drive switches between modes. A disabled mode stays in place while activeFunc returns
 * false. A touch that lands on focused or hovered UI goes to an ignore mode until release. Other
 * touches go to TouchDownMode, which decides between click, drag and long press.
 */
using System;
using aux;
using UnityEngine;

public class TouchClicks3D
{
    readonly DisabledMode disabledMode;
    readonly NoTouchMode noTouchMode;
    readonly TouchDownMode touchDownMode;
    readonly LongPressingMode longPressingMode;
    readonly TouchDownSimpleMode ignoreTouchMode;
    readonly float longPressSeconds = 0.5f;
    /// <summary>
    /// 18 UI units, squared, passed to TouchDownMode for drag detection.
    /// </summary>
    readonly float dragThresholdSqr = 18 * 18;
    /// <summary>
    /// Two touch-downs less than 0.4 seconds apart count as a double click.
    /// </summary>
    public const float doubleClickInterval = 0.4f;

    private IMode currentMode;
    private float lastTouchDownTime;
    private bool waitingForDoubleClick;
    private Func<bool> activeFunc;
    private bool wasTouchLastFrame = false;
    private Vector2? currentTouch = null;
    private bool IsChangingState;
    public event Action<Vector2> OnClick;
    public event Action<Vector2> OnLongPress;
    public event Action<Vector2> OnSecondClick;
    public event Action<Vector2> OnTeleportClick;

    public TouchClicks3D(Func<bool> activeFunc)
    {
        this.activeFunc = activeFunc;

        disabledMode = new DisabledMode();
        noTouchMode = new NoTouchMode(IsTouchDown);
        noTouchMode.OnTouchDown += NoTouchMode_OnTouchDown;
        touchDownMode = new TouchDownMode(longPressSeconds, dragThresholdSqr);
        touchDownMode.OnLongPress += TouchDownMode_OnLongPress;
        touchDownMode.OnTouchUpStatic += TouchDownMode_OnTouchUpStatic;
        touchDownMode.OnTouchUpAfterDrag += TouchDownMode_OnTouchUpAfterDrag;
        ignoreTouchMode = new TouchDownSimpleMode();
        ignoreTouchMode.OnTouchUp += IgnoreTouchMode_OnTouchUp;
        longPressingMode = new LongPressingMode();
        longPressingMode.OnTouchUp += LongPressingMode_OnTouchUp;

        ChangeCurrentMode(disabledMode, null);
    }

    /// <summary>
    /// Gives a position only on the frame a touch appears, that is when the previous frame had
    /// none.
    /// </summary>
    private Vector2? IsTouchDown()
    {
        return !wasTouchLastFrame && currentTouch != null ? (Vector2?)currentTouch.Value : null;
    }

    private bool IsTouchUp()
    {
        return wasTouchLastFrame && currentTouch == null;
    }

    /// <summary>
    /// currentTouch is set before the modes run so they see this frame, and wasTouchLastFrame is
    /// set afterwards so edge checks compare with the previous frame.
    /// </summary>
    public void Tick()
    {
        currentTouch = TouchPosUI();
        InnerTick();
        wasTouchLastFrame = currentTouch.HasValue;
    }

    private void InnerTick()
    {
        // Active state comes from the current mode. Becoming active starts in noTouchMode, and
        // becoming inactive drops any touch in progress without raising events.
        bool wasActive = currentMode != disabledMode;
        bool isActive = activeFunc();
        if (wasActive != isActive)
        {
            if (isActive)
            {
                ChangeCurrentMode(noTouchMode, (mode) => { mode.Activate(); });
            }
            else
            {
                ChangeCurrentMode(disabledMode, null);
            }
        }
        if (isActive)
        {
            currentMode.Tick();
        }
    }

    private void NoTouchMode_OnTouchDown(Vector2 posUI)
    {
        // A touch on UI is ignored until release and cancels any pending double click.
        if (UIHelper.IsAnyElementFocusedOrHovered)
        {
            waitingForDoubleClick = false;
            ChangeCurrentMode(ignoreTouchMode, (mode) => { mode.Activate(); });
        }
        else if (waitingForDoubleClick && Time.time - lastTouchDownTime < doubleClickInterval)
        {
            waitingForDoubleClick = false;
            ChangeCurrentMode(ignoreTouchMode, (mode) => { mode.Activate(); });
            OnSecondClick?.Invoke(posUI);
        }
        else
        {
            waitingForDoubleClick = true;
            ChangeCurrentMode(touchDownMode, (mode) => { mode.Activate(posUI); });
        }
        // Set on every down, including ignored ones.
        lastTouchDownTime = Time.time;
    }

    private void IgnoreTouchMode_OnTouchUp()
    {
        ChangeCurrentMode(noTouchMode, (mode) => { mode.Activate(); });
    }

    private void TouchDownMode_OnTouchUpStatic(Vector2 posUI)
    {
        if (AnyAltPressed())
        {
            // Alt with a static tap teleports instead of clicking and cancels the pending double
            // click.
            waitingForDoubleClick = false;
            OnTeleportClick?.Invoke(posUI);
        }
        else
        {
            // waitingForDoubleClick stays true from the down, so a quick next down becomes a
            // second click.
            OnClick?.Invoke(posUI);
        }
        ChangeCurrentMode(noTouchMode, (mode) => { mode.Activate(); });
    }
    private void TouchDownMode_OnTouchUpAfterDrag()
    {
        waitingForDoubleClick = false;
        ChangeCurrentMode(noTouchMode, (mode) => { mode.Activate(); });
    }

    private void TouchDownMode_OnLongPress(Vector2 posUI)
    {
        waitingForDoubleClick = false;
        OnLongPress?.Invoke(posUI);
        ChangeCurrentMode(longPressingMode, (mode) => { mode.Activate(); });
    }

    private void LongPressingMode_OnTouchUp()
    {
        ChangeCurrentMode(noTouchMode, (mode) => { mode.Activate(); });
    }

    bool AnyAltPressed()
    {
        return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
    }

    /// <summary>
    /// Closes the old mode and swaps it before the activator runs. Activate can tick at once and
    /// raise events that call back in here, so the flag is cleared first. A re-entry during Close
    /// is only logged.
    /// </summary>
    private void ChangeCurrentMode<T>(T mode, Action<T> ModeActivator) where T : IMode
    {
        if (IsChangingState)
        {
            Debug.LogError($"Exception Change TouchClicks3D recursive");
        }
        IsChangingState = true;
        currentMode?.Close();
        currentMode = mode;
        IsChangingState = false;
        ModeActivator?.Invoke(mode);
    }

    /// <summary>
    /// Null when there is no touch; otherwise the screen position converted to UI space.
    /// </summary>
    public static Vector2? TouchPosUI()
    {
        Vector2? touchPos = TouchPos;
        return touchPos.HasValue ? (Vector2?)UnityHelpersShared.AdoptScreenToUI(touchPos.Value) : null;
    }

    static Vector2? TouchPos => UnityHelpersShared.GetTouchPos();
    /// <summary>
    /// Close runs when a mode is left, and Tick runs on every frame while the owner is active.
    /// </summary>
    public interface IMode
    {
        void Close();
        void Tick();
    }

    public class DisabledMode : IMode
    {
        public void Close()
        {
        }

        public void Tick()
        {
        }
    }
}
