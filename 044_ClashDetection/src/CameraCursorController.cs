/*
 * Changes the system mouse cursor to match the current scene navigation sub-mode. Navigation-mode
 * events call UpdateCursor, which maps the mode to a CursorStateEnum. The CursorState setter
 * raises OnCursorStateWasChanged only when the value really changes, and this class's own Refresh
 * handler adjusts lock and visibility before applying a texture. Update tracks whether a held
 * mouse button has moved past a small threshold, and the Rotate mapping reads that flag. Screen
 * changes from FeaturesController enable or disable the component, and disabling also frees and
 * shows the cursor.
 */
using aux;
using settings;
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class CameraCursorController : MonoBehaviour
{
    public enum CursorStateEnum
    {
        None,
        Default,
        Move,
        Rotate,
        Walk
    }

    public Texture2D cursorMove;
    public Texture2D cursorRotate;
    public Texture2D cursorWalk;

    /// <summary>
    /// Starts at Default, so a first request for Default raises no event.
    /// </summary>
    private CursorStateEnum _cursorState = CursorStateEnum.Default;
    public CursorStateEnum CursorState
    {
        get => _cursorState;

        private set
        {
            // Identical assignments return here, so Refresh and other listeners run only on a real
            // transition.
            if (_cursorState == value)
            {
                return;
            }

            var previousState = _cursorState;
            _cursorState = value;
            OnCursorStateWasChanged?.Invoke(previousState, _cursorState);
        }
    }

    public event System.Action<CursorStateEnum, CursorStateEnum> OnCursorStateWasChanged;

    /// <summary>
    /// Squared so it can be compared with sqrMagnitude without a square root: a move of (3, 4)
    /// gives 25, which is not greater than 25, so it is not yet a drag.
    /// </summary>
    private float mouseDragOffsetSqr = 5 * 5;
    private bool mouseDragStarted;
    private Vector2 mouseDownPos;

    /// <summary>
    /// Disabled on Android and iPhone players; a later screen change in UpdateCursorController can
    /// still set enabled again.
    /// </summary>
    private void Awake() => enabled = Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.IPhonePlayer;

    private void Start()
    {
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += UpdateCursorController;
        NavigationManager.OnSceneNavigationModeWasChanged += UpdateCursor;
        NavigationManager.OnIsThisNavigationModeWasChanged += UpdateCursor;
        // Routing every change through Refresh keeps cursor lock, visibility and texture in step
        // with CursorState.
        OnCursorStateWasChanged += Refresh;
    }

    private void OnDestroy()
    {
        NavigationManager.OnSceneNavigationModeWasChanged -= UpdateCursor;
        NavigationManager.OnIsThisNavigationModeWasChanged -= UpdateCursor;
    }

    private void Update()
    {
        // Recording the press position for any of the three buttons gives the drag test a fresh
        // origin on each new press.
        if (Input.GetMouseButtonDown(0) | Input.GetMouseButtonDown(1) | Input.GetMouseButtonDown(2))
        {
            mouseDownPos = Input.mousePosition;
        }

        bool hasMouseDrag = Input.GetMouseButton(0) | Input.GetMouseButton(1) | Input.GetMouseButton(2);

        // Latches once the pointer is more than 5 pixels from the press point while a button is
        // held, and stays true until every button is released.
        if (!mouseDragStarted && hasMouseDrag)
        {
            if (((Vector2)Input.mousePosition - mouseDownPos).sqrMagnitude > mouseDragOffsetSqr)
            {
                mouseDragStarted = true;
            }
        }

        if (!hasMouseDrag)
        {
            mouseDragStarted = false;
        }
    }

    private void UpdateCursorController(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        // The listed 3D screens turn the controller on; any other screen turns it off and releases
        // the lock so the cursor is not left hidden or confined from a None state.
        switch (to)
        {
            case application.logic.ScreensEnum.SCENE_SCREEN:
            case application.logic.ScreensEnum.RULER_SCREEN:
            case application.logic.ScreensEnum.TEST_FIT_SCREEN:
            case application.logic.ScreensEnum.SECTION_CUT:
            case application.logic.ScreensEnum.TRACK_RECORDER_SCREEN:
            case application.logic.ScreensEnum.STAMPS_3D_SCREEN:
            case application.logic.ScreensEnum.POSITION_3D_POINT:
                enabled = true;
                break;

            default:
                enabled = false;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                break;
        }
    }

    private void UpdateCursor()
    {
        // Outside this navigation mode the sub-mode is ignored and the plain cursor is used.
        CursorState = NavigationManager.IsThisNavigationMode
            ? SceneNavigationMode2CursorState
            : CursorStateEnum.Default;
    }

    private CursorStateEnum SceneNavigationMode2CursorState
    {
        get
        {
            switch (NavigationManager.SceneNavigationMode)
            {
                case AdvancedCamera.SceneNavigationSubModeEnum.Game:
                    // None makes Refresh confine the cursor and, outside VR, hide it.
                    return CursorStateEnum.None;
                case AdvancedCamera.SceneNavigationSubModeEnum.Pan:
                    return CursorStateEnum.Move;
                case AdvancedCamera.SceneNavigationSubModeEnum.NavisFly:
                    return CursorStateEnum.Walk;
                case AdvancedCamera.SceneNavigationSubModeEnum.NavisMove:
                    return CursorStateEnum.Move;
                case AdvancedCamera.SceneNavigationSubModeEnum.Pivot:
                    return CursorStateEnum.Default;
                case AdvancedCamera.SceneNavigationSubModeEnum.Rotate:
                {
                    // With SinglePointRotationStrong the rotate cursor appears only once a drag
                    // has started; in every other navigation mode Rotate always shows it.
                    if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.SinglePointRotationStrong)
                    {
                        if (mouseDragStarted)
                        {
                            return CursorStateEnum.Rotate;
                        }

                        return CursorStateEnum.Default;
                    }
                    else
                    {
                        return CursorStateEnum.Rotate;
                    }

                }
                default:
                    return CursorStateEnum.Default;
            }
        }
    }

    private void Refresh(CursorStateEnum from, CursorStateEnum to)
    {
        // Leaving None, the cursor was confined and possibly hidden, so this branch ends with it
        // unlocked and visible before a new texture is set.
        if (from == CursorStateEnum.None)
        {
            // Sets cursor to recalculate position
            Cursor.lockState = CursorLockMode.Locked;

            Singleton<InputSystem>.Instance.ForceUpdateMousePosition();
            
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        if (to == CursorStateEnum.None)
        {
            Cursor.lockState = CursorLockMode.Confined;
            // In VR the cursor stays visible even while confined.
            if (!VRManagerShared.Active)
            {
                Cursor.visible = false;
            }
        }

        // The texture is applied after the lock changes above.
        Refresh();
    }

    private void Refresh()
    {
        // None has no case here, and a Move, Rotate or Walk state whose texture is unassigned
        // reaches break, so in these cases the current cursor image is left unchanged; assigned
        // textures use the hotspot at pixel (16, 16).
        switch (CursorState)
        {
            case CursorStateEnum.Default:
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                break;
            case CursorStateEnum.Move:
                if (cursorMove)
                {
                    Cursor.SetCursor(cursorMove, new Vector2(16, 16), CursorMode.Auto);
                    return;
                }

                break;
            case CursorStateEnum.Rotate:
                if (cursorRotate)
                {
                    Cursor.SetCursor(cursorRotate, new Vector2(16, 16), CursorMode.Auto);
                    return;
                }

                break;
            case CursorStateEnum.Walk:
                if (cursorWalk)
                {
                    Cursor.SetCursor(cursorWalk, new Vector2(16, 16), CursorMode.Auto);
                    return;
                }

                break;
        }
    }
}
