/*
 * Decides each frame which camera navigation sub-mode the mouse, keyboard and gamepad select, and
 * publishes it through two static properties whose setters raise their events only on real
 * changes. LateUpdate computes the sub-mode first and then the overall navigation flag, which
 * depends on it. This object also handles its own sub-mode changes: it holds an input blocker
 * while any sub-mode is active, and it copies the sub-mode to AdvancedCamera with per-scheme
 * adjustments. The component enables itself only on 3D-capable and settings screens, and in one
 * scheme a selection change re-centres the orbit point.
 */
using System;
using application.logic;
using aux;
using common;
using settings;
using UnityEngine;


public sealed class NavigationManager : MonoBehaviour
{
    /// <summary>
    /// Held while any sub-mode other than None is active and disposed when the sub-mode returns to
    /// None; null means no block is held.
    /// </summary>
    private IDisposable inputBlocker;


    /// <summary>
    /// Screen test also read by SpaceWareInput: false while the markup editor is visible or a sheet
    /// is being dragged, otherwise decided per screen.
    /// </summary>
    public static bool IsThisNavigationCompatibleState
    {
        get
        {
            if (LSingleton<MarkupEditor>.IsInstantiated())
            {
                if (LSingleton<MarkupEditor>.Instance.Visible)
                {
                    return false;
                }
            }

            if (Split.CurrentSheetGlobalContext.Instance.IsDraggingSheet.Value == true)
            {
                return false;
            }

            FeaturesController featuresController = FeaturesController.Instance;
            // With no features controller this falls to PROJECTS_GALLERY_SCREEN, which has no case below
            // and so yields false.
            ScreensEnum currentScreensEnum = featuresController == null ? ScreensEnum.PROJECTS_GALLERY_SCREEN : featuresController.CurrentState;
            switch (currentScreensEnum)
            {
                case ScreensEnum.SETTINGS_SCREEN:
                    ui7.preferences.PreferencesController7 preferencesController7 = Singleton<ui7.preferences.PreferencesController7>.Instance;
                    // The Unity object check makes this false when the preferences controller is
                    // missing or destroyed, as well as when it needs no camera.
                    return preferencesController7 && preferencesController7.NeedCamera.Value;
                case ScreensEnum.SCENE_SCREEN:
                    return LSingleton<ui.screens.SceneScreenLogic>.Instance.IsAllowsNavigation();
                case ScreensEnum.RULER_SCREEN:
                case ScreensEnum.TEST_FIT_SCREEN:
                case ScreensEnum.SECTION_CUT:
                case ScreensEnum.TRACK_RECORDER_SCREEN:
                case ScreensEnum.POSITION_3D_POINT:
                    return true;
                case ScreensEnum.STAMPS_3D_SCREEN:
                    return LSingleton<StampsMode3DPresenter>.Instance.BlocksNavigation() == false;
            }

            return false;
        }
    }


    // Navigation NavigationMode has been changed either by UI or hotkey
    private static bool _isThisNavigationMode;
    /// <summary>
    /// The setter is private and raises OnIsThisNavigationModeWasChanged only when the value
    /// actually changes, so listeners do not fire every frame.
    /// </summary>
    public static bool IsThisNavigationMode
    {
        get { return _isThisNavigationMode; }
        private set
        {
            if (_isThisNavigationMode == value)
                return;

            _isThisNavigationMode = value;
            OnIsThisNavigationModeWasChanged?.Invoke();
        }
    }
    public static event Action OnIsThisNavigationModeWasChanged;


    // A navigation submode has been change - translate/rotate/pan etc 
    private static AdvancedCamera.SceneNavigationSubModeEnum _sceneNavigationMode;
    /// <summary>
    /// Uses the same change-only notification; this object itself listens to
    /// OnSceneNavigationModeWasChanged to update the input blocker and the camera.
    /// </summary>
    public static AdvancedCamera.SceneNavigationSubModeEnum SceneNavigationMode
    {
        get { return _sceneNavigationMode; }
        private set
        {
            if (_sceneNavigationMode == value)
                return;

            _sceneNavigationMode = value;
            OnSceneNavigationModeWasChanged?.Invoke();
        }
    }
    public static event Action OnSceneNavigationModeWasChanged;


    public static NavigationManager Initialize()
    {
        return Singleton<NavigationManager>.Instance;
    }

    /// <summary>
    /// Both subscriptions are made in Awake, so screen changes and sub-mode changes are handled
    /// from the start; the static event keeps a reference to this instance's handler.
    /// </summary>
    private void Awake()
    {
        FeaturesController.Instance.CurrentStateChanged += ScreenWasChangedHandler;
        OnSceneNavigationModeWasChanged += SceneNavigationModeWasChangedHandler;
    }

    private void Start()
    {
        // SceneBuilder is subscribed in Start, after the Awake calls of scene objects have run.
        SceneBuilder.OnChangedVisualState += VisualStateChangeHandler;
    }

    private Vector3 hybridStartRotateMousePos = Vector3.zero;
    private void SceneNavigationModeWasChangedHandler()
    {
        // Any sub-mode other than None counts as navigating.
        bool shouldBlock = SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;

        // Some sub navigation mode was activated.. Now we need to lock interactive elements to prevent any possible interactions with mouse
        if (shouldBlock)
        {
            // The null check means moving between non-None sub-modes keeps a single blocker.
            if (inputBlocker == null)
            {
                inputBlocker = UIHelperShared.RequestInputBlocker();
            }
        }
        else
        {
            inputBlocker?.Dispose();
            inputBlocker = null;
        }

        SynchronizeSubNavigation(shouldBlock);
    }

    /// <summary>
    /// When the navigation scheme check below passes, a selection change moves the orbit point to
    /// the centre of the selected objects' bounding box; for example, min (0,0,0) and max (4,2,6)
    /// give (2,1,3).
    /// </summary>
    private void VisualStateChangeHandler(SceneBuilder.ChangedVisualState stateChange)
    {
        if (stateChange.Selection)
        {
            ApplicationOptions settingsQ = SettingsService.Instance.CurrentSettings;
            if (settingsQ.NavigationMode != NavigationModeEnum.SketchUp)
                return;

            if (Scene.vimRoot != null)
            {
                if (SceneBuilder.Instance?.TreeModel != null)
                {
                    SceneBuilder.Instance.TreeModel.GetIsSelectedAABB(out Vector3 min, out Vector3 max);
                    Scene3DHelperShared.SetOrbitPoint((min + max) / 2f);
                }
            }
        }
    }

    /// <summary>
    /// Enables the component on 3D and settings screens and disables it elsewhere; disabling runs
    /// OnDisable, which recomputes both properties without gamepad input.
    /// </summary>
    private void ScreenWasChangedHandler(ScreensEnum @from, ScreensEnum to)
    {
        switch (to)
        {
            case ScreensEnum.SCENE_SCREEN:
            case ScreensEnum.SETTINGS_SCREEN:
            case ScreensEnum.RULER_SCREEN:
            case ScreensEnum.TEST_FIT_SCREEN:
            case ScreensEnum.SECTION_CUT:
            case ScreensEnum.TRACK_RECORDER_SCREEN:
            case ScreensEnum.STAMPS_3D_SCREEN:
            case ScreensEnum.POSITION_3D_POINT:
                enabled = true;
                break;
            default:
                enabled = false;
                break;
        }
    }

    private void OnPreferencesEnablePreview(bool isPreferencesPreviewEnabled)
    {
        enabled = isPreferencesPreviewEnabled;
    }

    /// <summary>
    /// Skips all work until a scene root exists. The sub-mode is set before the navigation flag
    /// because DetermineIsThisNavigationMode reads it.
    /// </summary>
    private void LateUpdate()
    {
        if (Scene.vimRoot == null)
            return;

        float xAxisRight = GamepadRightAnalog.GetXAxis(true);
        float yAxisRight = GamepadRightAnalog.GetYAxis(true);
        float xAxisLeft = InputSystem.Instance.InputGetAxisHorizontalGamepad();
        float yAxisLeft = InputSystem.Instance.InputGetAxisVerticalGamepad();

        // The sticks use different dead zones: the left stick counts only above 0.1 and the right
        // stick above 0.001, so a left value of 0.05 is ignored while a right value of 0.01
        // counts. Either of the two named A buttons, held or released this frame, also counts.
        bool isGamepadUsed = Mathf.Abs(xAxisLeft)>0.1f || Mathf.Abs(yAxisLeft)>0.1f || Mathf.Abs(yAxisRight) > 0.001f || Mathf.Abs(xAxisRight) > 0.001f ||

                              Input.GetButton("Xbox_A") || Input.GetButtonUp("Xbox_A") || Input.GetButton("PS_A") || Input.GetButtonUp("PS_A");

        SceneNavigationMode = DetermineSubNavigationMode(isGamepadUsed);
        IsThisNavigationMode = DetermineIsThisNavigationMode(isGamepadUsed);
    }

    /// <summary>
    /// Recomputes both properties once more when the component is disabled, treating the gamepad as
    /// unused.
    /// </summary>
    private void OnDisable()
    {
        SceneNavigationMode = DetermineSubNavigationMode(false);
        IsThisNavigationMode = DetermineIsThisNavigationMode(false);
    }

    /// <summary>
    /// Called from the sub-mode change handler. It applies scheme-specific side effects,
    /// recalculates pan speed when the sub-mode is Pan, and finally writes SceneNavigationMode into
    /// advCamera.navigateSubMode. It returns without changes when the settings service or the
    /// camera is missing.
    /// </summary>
    private void SynchronizeSubNavigation(bool inNavigationMode)
    {
        AdvancedCamera advCamera = Singleton<AdvancedCamera>.Instance;
        if (SettingsService.Instance == null || advCamera == null)
            return;

        NavigationModeEnum navigationMode = SettingsService.Instance.CurrentSettings.NavigationMode;
        switch (inNavigationMode)
        {
            case true:
            {
                switch (navigationMode)
                {
                    case NavigationModeEnum.Revitizer:
                        if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
                        {
                            AdvancedCamera.UpdateSketchUpPivot();
                        }
                        break;
                    case NavigationModeEnum.HybridUV:
                        break;
                    case NavigationModeEnum.Navisworks:
                        // The camera's own sub-mode, if not None, is pushed back into
                        // SceneNavigationMode. If that value differs, the setter raises the change
                        // event and re-enters the handler before this call continues.
                        if (advCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
                        {
                            advCamera.normalizedMouseOffset = Vector2.zero;
                        }
                        else
                        {
                            SceneNavigationMode = advCamera.navigateSubMode;
                        }
                        break;
                }

                break;
            }
            case false:
            {
                if (   navigationMode == NavigationModeEnum.HybridUV
                    && advCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
                {
                    // This break leaves only the switch, so the pan check and the final assignment
                    // to navigateSubMode below still run.
                    break;
                }

                if (   navigationMode == NavigationModeEnum.Navisworks)
                {
                    advCamera.normalizedMouseOffset = Vector2.zero;
                }

                break;
            }
        }

        if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Pan)
        {
            advCamera.RecalculatePanSpeed();
        }

        advCamera.navigateSubMode = SceneNavigationMode;
    }

    /// <summary>
    /// True only when the screen allows navigation and a sub-mode other than None is active.
    /// </summary>
    private bool DetermineIsThisNavigationMode(bool isGamepadUsed)
    {
        return IsThisNavigationCompatibleState && SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
    }

    /// <summary>
    /// A guard chain returns None for any blocking condition. Then pressed mouse buttons (Mouse0
    /// left, Mouse1 right, Mouse2 middle), modifier keys, movement keys and gamepad use are mapped
    /// to a sub-mode for the current scheme. The first matching rule wins, and None is returned if
    /// no rule matches.
    /// </summary>
    private AdvancedCamera.SceneNavigationSubModeEnum
        DetermineSubNavigationMode(bool isGamepadUsed)
    {
        if (IsThisNavigationCompatibleState == false)
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        if (!Singleton<SettingsService>.IsInstantiated())
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        SettingsService settings = SettingsService.Instance;

        if (!settings.CurrentSettings.NavigationEnable)
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        if (SelectBox.SelectBoxManager.Exists && SelectBox.SelectBoxManager.Instance.IsDraggingOrCanBeStarted)
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        if (UIHelperShared.IsSomeInputFieldFocusedLastTwoFrames)
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        if (Scene.vimRoot == null)
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        // The UI hover check only blocks starting navigation: once a sub-mode is active, moving
        // over UI does not stop it, and gamepad use skips the check.
        if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.None && UIHelper.IsAnyElementFocusedOrHovered && !isGamepadUsed)
            return AdvancedCamera.SceneNavigationSubModeEnum.None;

        if (settings.CurrentSettings.IsGameNavigation)
        {
            // In game navigation the middle button pans; the right button, move keys, V, the
            // configured look keys or the gamepad give Game.
            if (Mouse2)
                return AdvancedCamera.SceneNavigationSubModeEnum.Pan;

            AdvancedCameraShared.InputSettings inputSettings = Singleton<AdvancedCamera>.Instance.inputSettings;
            if (Mouse1 || AnyMoveButton || Input.GetKey(KeyCode.V) || AnyLookButton(inputSettings) || isGamepadUsed)
                return AdvancedCamera.SceneNavigationSubModeEnum.Game;
        }
        else
        {
            bool isAnyControlPressed = InputHelper.IsAnyControlPressed;
            bool isAnyShiftPressed = InputHelper.IsAnyShiftPressed;

            if (settings.CurrentSettings.NavigationMode == NavigationModeEnum.SketchUp)
            {
                // This is checked before the rotate rule, so the right button with Shift and a
                // move key gives Game, while the right button with Shift alone gives Rotate.
                if (Mouse1 && AnyMoveButton && isAnyShiftPressed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Game;

                // The middle button alone pans; middle or right with Shift only rotates, and with
                // Ctrl only pivots. The middle button with both modifiers and nothing else ends in
                // None.
                if (Mouse2 && isAnyShiftPressed == false && isAnyControlPressed == false)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Pan;

                if ((Mouse1 || Mouse2) && isAnyShiftPressed && isAnyControlPressed == false)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;

                if ((Mouse1 || Mouse2) && isAnyShiftPressed == false && isAnyControlPressed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Pivot;

                if (Mouse1 || AnyMoveButton || isGamepadUsed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
            else if (settings.CurrentSettings.NavigationMode == NavigationModeEnum.Revitizer)
            {
                // The middle button rotates, and pans with Shift; the right button, move keys or
                // gamepad give Game.
                if (Mouse2 && isAnyShiftPressed == false)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;

                if (Mouse2 && isAnyShiftPressed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Pan;

                if (Mouse1 || AnyMoveButton || isGamepadUsed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
            else if (settings.CurrentSettings.NavigationMode == NavigationModeEnum.HybridUV)
            {
                // Pressing any mouse button this frame re-anchors the pivot at the mouse before
                // the sub-mode is chosen.
                if(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                {
                    AdvancedCamera.UpdateHybridPivotByMouse();
                }

                if (Mouse1 && AnyMoveButton)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Game;

                // Left without Ctrl, or middle with Ctrl or Shift, rotates. Left with Ctrl matches
                // nothing here: it yields Game only with the right button, move keys or gamepad,
                // and otherwise None.
                if ((Mouse0 && isAnyControlPressed == false) || (Mouse2 && (isAnyControlPressed || isAnyShiftPressed)))
                    return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;

                if (Mouse2 == true)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Pan;

                if (Mouse1 || AnyMoveButton || isGamepadUsed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
            else if (settings.CurrentSettings.NavigationMode == NavigationModeEnum.Navisworks)
            {
                // The left button flies, or moves with Ctrl; the middle button moves.
                if (Mouse0 == true)
                {
                    if (isAnyControlPressed)
                    {
                        return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
                    }
                    return AdvancedCamera.SceneNavigationSubModeEnum.NavisFly;
                }

                if (Mouse2 == true)
                    return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;

                if (Mouse1 || AnyMoveButton || isGamepadUsed)
                    return AdvancedCamera.SceneNavigationSubModeEnum.Game;
            }
        }

        return AdvancedCamera.SceneNavigationSubModeEnum.None;
    }

    /// <summary>
    /// True while InputSystem reports navigation input present.
    /// </summary>
    bool AnyMoveButton => InputSystem.Instance.IsNavigationPresent;

    /// <summary>
    /// True while any of the four look keys configured in the camera input settings is held.
    /// </summary>
    bool AnyLookButton(AdvancedCameraShared.InputSettings inputSettings)
    {
        return Input.GetKey(inputSettings.lookLeft) ||
               Input.GetKey(inputSettings.lookRight) ||
               Input.GetKey(inputSettings.lookUp) ||
               Input.GetKey(inputSettings.lookDown);
    }

    /// <summary>
    /// Held state of the left, right and middle mouse buttons, read fresh on each access.
    /// </summary>
    bool Mouse0 => Input.GetKey(KeyCode.Mouse0);
    bool Mouse1 => Input.GetKey(KeyCode.Mouse1);
    bool Mouse2 => Input.GetKey(KeyCode.Mouse2);
}
