/*
 * Collects one frame of mouse, keyboard, look, gamepad and external device input into a list of
 * event objects, then dispatches them at the end of the same frame. Update, only while the
 * application has focus, clears the list and runs the handlers in a fixed order. FireEventsRoutine
 * then calls CallSync on each queued event after WaitForEndOfFrame and clears the list again.
 * Mouse position state carries over between frames, so move and look deltas come from the previous
 * reading. A second routine re-selects the keyboard mapping every two seconds, and the component
 * opens the native device in Start and closes it in OnDestroy.
 */
using aux;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public sealed class InputSystem : MonoBehaviour
{
    /// <summary>
    /// Dead zone for look and navigation axes; gamepad movement uses its own 0.1 threshold.
    /// </summary>
    private const float epsilon = 0.001f;

    /// <summary>
    /// Reaches the device only through OnValidate; Start initializes the device with a fixed 400.
    /// </summary>
    [SerializeField]
    private float spacewareSensitivity = 750;

    /// <summary>
    /// AccumulateEvents fills this during Update and FireEvents drains it at end of frame; both
    /// clear it.
    /// </summary>
    private List<EventBaseParent> inputEvents = new List<EventBaseParent>();

    public class KeyboardMapping
    {
        public readonly KeyCode MoveForward, MoveBack, MoveLeft, MoveRight, FlyUp, FlyDown;

        /// <summary>
        /// Parameter order is forward, left, back, right, up, down, which differs from the field
        /// order. So the QWERTY entry maps W to forward, A to left, S to back, D to right, E to up
        /// and Q to down.
        /// </summary>
        public KeyboardMapping(KeyCode forward, KeyCode left, KeyCode back, KeyCode right, KeyCode up, KeyCode down)
        {
            this.MoveForward = forward;
            this.MoveBack = back;
            this.MoveRight = right;
            this.MoveLeft = left;
            this.FlyUp = up;
            this.FlyDown = down;
        }
    }

    private enum KeyboardLayoutEnum
    {
        QWERTY,
        AZERTY
    }

    /// <summary>
    /// Current and previous readings. Every UpdateMousePosition shifts current into old before
    /// sampling, so the difference is the motion since the last call.
    /// </summary>
    private Vector3 pixelMousePosition;
    private Vector3 normalizedMousePosition;

    private Vector3 oldPixelMousePosition;
    private Vector3 oldNormalizedMousePosition;

    public KeyboardMapping CurrentMapping
    {
        get;
        private set;
    }

    private IDictionary<KeyboardLayoutEnum, KeyboardMapping> KeyboardMappings;


    /// <summary>
    /// Only the layout codes fr and nl select AZERTY; every other value falls back to QWERTY.
    /// </summary>
    private KeyboardLayoutEnum DetermineLayout(string layout)
    {
        if (layout == "fr" || layout == "nl")
        {
            return KeyboardLayoutEnum.AZERTY;
        }
        return KeyboardLayoutEnum.QWERTY;
    }

    public static InputSystem CreateInstance()
    {
        return Instance;
    }

    public static InputSystem Instance => Singleton<InputSystem>.Instance;

    /// <summary>
    /// CurrentMapping is set to QWERTY before the layout routine starts. That routine waits two
    /// seconds before its first check, and HandleAxis reads CurrentMapping every frame meanwhile.
    /// </summary>
    private void Start()
    {
        StartCoroutine(FireEventsRoutine());
        InputSpaceWare.Init(400);

        KeyboardMappings = new Dictionary<KeyboardLayoutEnum, KeyboardMapping>
        {
            { KeyboardLayoutEnum.QWERTY, new KeyboardMapping(KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.E, KeyCode.Q) },
            { KeyboardLayoutEnum.AZERTY, new KeyboardMapping(KeyCode.Z, KeyCode.Q, KeyCode.S, KeyCode.D, KeyCode.E, KeyCode.A) }
        };
        CurrentMapping = KeyboardMappings[KeyboardLayoutEnum.QWERTY];
        StartCoroutine(KeyboardLayoutRoutine());
    }

    private void OnDestroy()
    {
        InputSpaceWare.Close();
    }

    private bool forceUpdateMouse = false;

    /// <summary>
    /// Takes effect on the next AccumulateEvents, which then samples the position twice. Old and
    /// current therefore match, and that frame produces no MouseMove and no position-based look
    /// delta.
    /// </summary>
    public void ForceUpdateMousePosition()
    {
        forceUpdateMouse = true;
    }

    /// <summary>
    /// Called when focus returns. UpdateMousePosition refreshes the current position, so the next
    /// frame's delta is measured from where the cursor is now, not from where it was when focus was
    /// lost.
    /// </summary>
    private void ResetMouseMoveTracking()
    {
        oldPixelMousePosition = UnityHelpersShared.ScreenMousePosition;
        UpdateMousePosition();
    }

    /// <summary>
    /// Divides by size minus one, so the last pixel maps to 1: with a width of 1920, x = 1919 gives
    /// 1.0 and x = 0 gives 0.
    /// </summary>
    private void UpdateMousePosition()
    {
        oldPixelMousePosition = pixelMousePosition;
        pixelMousePosition = UnityHelpersShared.ScreenMousePosition;

        oldNormalizedMousePosition = normalizedMousePosition;
        normalizedMousePosition = pixelMousePosition;
        normalizedMousePosition.x /= (UnityHelpersShared.NativeScreenWidth - 1);
        normalizedMousePosition.y /= (UnityHelpersShared.NativeScreenHeight - 1);
    }

    /// <summary>
    /// While unfocused, nothing is accumulated and the list stays as FireEvents left it, empty.
    /// </summary>
    private void Update()
    {
        InputSpaceWare.Tick();

        if (!Application.isFocused) return;

        AccumulateEvents();
    }

    private int lastTouchCount = 0;

    private void AccumulateEvents()
    {
        // Drops anything still queued, including events injected earlier in this frame before
        // Update ran.
        inputEvents.Clear();

        if (forceUpdateMouse)
        {
            forceUpdateMouse = false;
            UpdateMousePosition();
        }

        // Runs before the mouse handlers because they all read the freshly sampled positions.
        UpdateMousePosition();
        HandleMouseMove();
        HandleMouseLeftClick();
        HandleMouseRightClick();
        HandleMouseWheel();

        // Look from mouse motion is allowed only when the touch count matches the previous frame;
        // lastTouchCount is stored at the end for the next comparison.
        HandleAxis(sameTocuhCount: lastTouchCount == Input.touchCount);
        HandleKeyboardInput();
        HandleGamepad();
        HandleSpaceWare();

        lastTouchCount = Input.touchCount;
    }

    /// <summary>
    /// The loop ends at the first check that finds enabled false, after which no queued events are
    /// dispatched by it.
    /// </summary>
    private IEnumerator FireEventsRoutine()
    {
        while (enabled)
        {
            yield return new WaitForEndOfFrame();
            FireEvents();
        }
    }

    /// <summary>
    /// Dispatches in insertion order, which follows the handler order in AccumulateEvents, then
    /// clears the list so no event fires twice.
    /// </summary>
    private void FireEvents()
    {
        if (inputEvents.Count == 0)
        {
            return;
        }

        for (int i = 0; i < inputEvents.Count; i++)
        {
            inputEvents[i].CallSync();
        }

        inputEvents.Clear();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            ResetMouseMoveTracking();
        }
    }

    StringBuilder logBuffer = new StringBuilder(1024);
    const float logTimerDuration = 0.5f;
    float logTimer = logTimerDuration;
    void LogGamepad()
    {
        logTimer -= Time.deltaTime;
        if (logTimer > 0)
        {
            return;
        }

        logTimer = logTimerDuration;
        logBuffer.Length = 0;
        logBuffer.AppendFormat("____________ gamepad data | {0} |\n", System.DateTime.Now.TimeOfDay);
        logBuffer.AppendFormat("IsSpinningBugPresent: {0}\n", InputSpaceWare.IsSpinningBugPresent);
        logBuffer.AppendFormat("HorizontalGamepad: {0} ({1})\n", Input.GetAxis("HorizontalGamepad"), InputGetAxisHorizontalGamepad());
        logBuffer.AppendFormat("VerticalGamepad: {0} ({1})\n", Input.GetAxis("VerticalGamepad"), InputGetAxisVerticalGamepad());
        logBuffer.AppendFormat("GamepadRightAnalog.GetXAxis: {0} ({1})\n", GamepadRightAnalog.GetXAxis(adjusted: false), GamepadRightAnalog.GetXAxis(adjusted: true));
        logBuffer.AppendFormat("GamepadRightAnalog.GetYAxis: {0} ({1})\n", GamepadRightAnalog.GetYAxis(adjusted: false), GamepadRightAnalog.GetYAxis(adjusted: true));
        Debug.Log(logBuffer);
    }

    /// <summary>
    /// While the flag is set, subtracts horizontalCorrection, so the fixed reading of -1 becomes 0.
    /// Other readings shift by 1 as well; for example, -0.5 becomes 0.5.
    /// </summary>
    public float InputGetAxisHorizontalGamepad()
    {
        var unityValue = Input.GetAxis("HorizontalGamepad");
        if (!InputSpaceWare.IsSpinningBugPresent)
        {
            return unityValue;
        }
        return unityValue - InputSpaceWare.horizontalCorrection;
    }

    /// <summary>
    /// Same as the horizontal version but with verticalCorrection, so a reading of 1 becomes 0.
    /// </summary>
    public float InputGetAxisVerticalGamepad()
    {
        var unityValue = Input.GetAxis("VerticalGamepad");
        if (!InputSpaceWare.IsSpinningBugPresent)
        {
            return unityValue;
        }
        return unityValue - InputSpaceWare.verticalCorrection;
    }

    /// <summary>
    /// Queues a horizontal-only gamepad look. Only calls made after this frame's AccumulateEvents
    /// and before end of frame get dispatched, because AccumulateEvents clears the list.
    /// </summary>
    public void InjectXR_HorisontalLook(float controllerX)
    {
        inputEvents.Add(new LookAxisGamepad()
        {
            axis = new Vector2(controllerX, 0)
        });
    }

    private void HandleGamepad()
    {
        // When both VR controllers are active, the whole gamepad path is skipped, buttons
        // included.
        if (VRManagerShared.Active)
        {
            var vr = Singleton<VRManager>.Instance.Controllers;
            if (vr != null && vr.IsBothControllersActive())
            {
                return;
            }
        }

        var gamepadMovementH = InputGetAxisHorizontalGamepad();
        var gamepadMovementV = InputGetAxisVerticalGamepad();
        var gamepadLookH = GamepadRightAnalog.GetXAxis();
        var gamepadLookV = GamepadRightAnalog.GetYAxis();

        // Dead zone of 0.1 per axis; if both axes are below it, no movement event is queued.
        if (Mathf.Abs(gamepadMovementH) > 0.1f || Mathf.Abs(gamepadMovementV) > 0.1f)
        {
            inputEvents.Add(new MovementAxisGamepad()
            {
                axis = new Vector2(gamepadMovementH, gamepadMovementV)
            });
        }

        // While MoveCameraInsteadOfLookingOnGamepadRight is true, vertical stick motion alone
        // creates no look event and the event carries only the horizontal part. The vertical part
        // still drives the wheel emulation below.
        var hasLook = Mathf.Abs(gamepadLookH) > epsilon;
        if (!MoveCameraInsteadOfLookingOnGamepadRight())
        {
            hasLook |= Mathf.Abs(gamepadLookV) > epsilon;
        }
        if (hasLook)
        {
            if (MoveCameraInsteadOfLookingOnGamepadRight())
            {
                inputEvents.Add(new LookAxisGamepad()
                {
                    axis = new Vector2(gamepadLookH, 0)
                });
            }
            else
            {
                inputEvents.Add(new LookAxisGamepad()
                {
                    axis = new Vector2(gamepadLookH, gamepadLookV)
                });
            }
        }

        var buttonsHolded = new HashSet<GamepadButtons>();
        var releasedButtons = new HashSet<GamepadButtons>();

        // emulate mouse wheel
        if (Mathf.Abs(gamepadLookV) > epsilon)
        {
            // Stick down or zero maps to Left3 and up maps to Right3; for example, a vertical
            // reading of -0.4 adds Left3.
            if (gamepadLookV <= 0)
            {
                buttonsHolded.Add(GamepadButtons.Left3);
            }
            else
            {
                buttonsHolded.Add(GamepadButtons.Right3);
            }
        }

        // Button A is added on every frame it is held and also marked released on its up frame.
        // The other face buttons and RB enter the held set only on the frame they go down.
        if (GamepadRightAnalog.xbox360ProfileIsActive)
        {
            // Any nonzero trigger value counts as held.
            if (Mathf.Abs(Input.GetAxis("Xbox_RT")) > 0)
            {
                buttonsHolded.Add(GamepadButtons.Select);
            }
            if (Input.GetButton("Xbox_A"))
            {
                buttonsHolded.Add(GamepadButtons.Button0);
            }
            if (Input.GetButtonUp("Xbox_A"))
            {
                releasedButtons.Add(GamepadButtons.Button0);
            }

            if (Input.GetButtonDown("Xbox_X"))
            {
                buttonsHolded.Add(GamepadButtons.Button2);
            }
            if (Input.GetButtonDown("Xbox_Y"))
            {
                buttonsHolded.Add(GamepadButtons.Button3);
            }
            if (Input.GetButtonDown("Xbox_B"))
            {
                buttonsHolded.Add(GamepadButtons.Button1);
            }
            if (Input.GetButtonDown("Xbox_RB"))
            {
                buttonsHolded.Add(GamepadButtons.RightBump);
            }
        }
        else
        {
            // PlayStation

            if (Input.GetButton("PS_RT"))
            {
                buttonsHolded.Add(GamepadButtons.Select);
            }
            if (Input.GetButton("PS_A"))
            {
                buttonsHolded.Add(GamepadButtons.Button0);
            }
            if (Input.GetButtonUp("PS_A"))
            {
                releasedButtons.Add(GamepadButtons.Button0);
            }

            // This branch has no bumper check, so RightBump is never added here. As in the other
            // branch, B, X and Y count only on their down frame.
            if (Input.GetButtonDown("PS_B"))
            {
                buttonsHolded.Add(GamepadButtons.Button1);
            }
            if (Input.GetButtonDown("PS_X"))
            {
                buttonsHolded.Add(GamepadButtons.Button2);
            }
            if (Input.GetButtonDown("PS_Y"))
            {
                buttonsHolded.Add(GamepadButtons.Button3);
            }
        }

        // Each event gets its own newly created set, so a consumer can keep it past this frame.
        if (buttonsHolded.Count > 0)
        {
            inputEvents.Add(new GamepadButtonsHolded()
            {
                buttons = buttonsHolded
            });
        }


        if (releasedButtons.Count > 0)
        {
            inputEvents.Add(new GamepadButtonsUp()
            {
                buttons = releasedButtons
            });
        }
    }

    /// <summary>
    /// True when SublimeViewerBridge is active but not IsFullMax, when VR is active, or when
    /// ViewerIglooControllerBridge is active without follow rotation. The checks run in that order
    /// and the first match returns.
    /// </summary>
    public static bool MoveCameraInsteadOfLookingOnGamepadRight()
    {
        if (SublimeViewerBridge.IsActive)
        {
            if (!Singleton<SublimeViewerBridge>.Instance.IsFullMax)
            {
                return true;
            }
        }

        if (VRManagerShared.Active)
        {
            return true;
        }

        var igloo = Singleton<ViewerIglooControllerBridge>.Instance;
        if (ViewerIglooControllerBridge.IsActive)
        {
            if (!igloo.IglooFollowRotation)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Up is tested first, so a press and release in the same frame yields only MouseLeftUp.
    /// </summary>
    private void HandleMouseLeftClick()
    {
        if (Input.GetMouseButtonUp(0))
        {
            inputEvents.Add(new MouseLeftUp()
            {
                pixelPosition = pixelMousePosition,
                normalizedPosition = normalizedMousePosition,
            });
        }
        else if (Input.GetMouseButtonDown(0))
        {
            inputEvents.Add(new MouseLeftDown()
            {
                pixelPosition = pixelMousePosition,
                normalizedPosition = normalizedMousePosition
            });
        }
    }

    private void HandleMouseRightClick()
    {
        if (Input.GetMouseButtonUp(1))
        {
            inputEvents.Add(new MouseRightUp()
            {
                pixelPosition = pixelMousePosition,
                normalizedPosition = normalizedMousePosition,
            });
        }
        else if (Input.GetMouseButtonDown(1))
        {
            inputEvents.Add(new MouseRightDown()
            {
                pixelPosition = pixelMousePosition,
                normalizedPosition = normalizedMousePosition,
            });
        }
    }

    /// <summary>
    /// Compares pixel positions only; both deltas are current minus the previous value shifted in
    /// by UpdateMousePosition.
    /// </summary>
    private void HandleMouseMove()
    {
        if (pixelMousePosition == oldPixelMousePosition)
            return;

        var mouseMove = new MouseMove()
        {
            pixelDelta = pixelMousePosition - oldPixelMousePosition,
            normalizedDelta = normalizedMousePosition - oldNormalizedMousePosition,

            pixelPosition = pixelMousePosition,
            normalizedPosition = normalizedMousePosition,
        };
        inputEvents.Add(mouseMove);
    }

    /// <summary>
    /// Reused across frames and handed to events by reference. HandleKeyboardInput clears them at
    /// its next call, so a consumer must copy a set to keep it beyond the frame.
    /// </summary>
    private HashSet<KeyCode> keyboardButtonsDown = new HashSet<KeyCode>();
    private HashSet<KeyCode> keyboardButtonsHolded = new HashSet<KeyCode>();
    private HashSet<KeyCode> keyboardButtonsUp = new HashSet<KeyCode>();

    private void HandleKeyboardInput()
    {
        keyboardButtonsDown.Clear();
        keyboardButtonsHolded.Clear();
        keyboardButtonsUp.Clear();

        // Built once, on the first call; every KeyCode whose name contains Joystick or Mouse is
        // left out, so only the remaining keys are polled afterwards.
        if (enumValues2.Count == 0)
        {
            var enumValues = System.Enum.GetValues(typeof(KeyCode));
            foreach (KeyCode keyCode in enumValues)
            {
                var name = keyCode.ToString();
                if (name.Contains("Joystick") || name.Contains("Mouse"))
                {
                    continue;
                }
                enumValues2.Add(keyCode);
            }
        }

        foreach (KeyCode keyEnum in enumValues2)
        {
            // anyKeyDown and anyKey are checked first, so the per-key calls are skipped on frames
            // with nothing pressed; the key-up test has no such shortcut.
            if (Input.anyKeyDown && Input.GetKeyDown(keyEnum))
            {
                keyboardButtonsDown.Add(keyEnum);
            }
            if (Input.anyKey && Input.GetKey(keyEnum))
            {
                keyboardButtonsHolded.Add(keyEnum);
            }
            if (Input.GetKeyUp(keyEnum))
            {
                keyboardButtonsUp.Add(keyEnum);
            }
        }

        if (keyboardButtonsDown.Count > 0)
        {
            inputEvents.Add(new KeyboardButtonsDown()
            {
                buttons = keyboardButtonsDown
            });
        }

        if (keyboardButtonsHolded.Count > 0)
        {
            inputEvents.Add(new KeyboardButtonsHolded()
            {
                buttons = keyboardButtonsHolded
            });
        }

        if (keyboardButtonsUp.Count > 0)
        {
            inputEvents.Add(new KeyboardButtonsUp()
            {
                buttons = keyboardButtonsUp
            });
        }
    }

    private void HandleMouseWheel()
    {
        if (InputHelper.IsMouseOutsideWindow)
        {
            return;
        }

        float delta = Input.GetAxis("Mouse ScrollWheel");
        // Falls back to mouseScrollDelta scaled by 0.1 when the axis reads about zero; for
        // example, a scroll delta of 1 gives 0.1. An event is queued only if the final value is
        // nonzero.
        if (Mathf.Approximately(delta, 0))
        {
            delta = Input.mouseScrollDelta.y * 0.1f;
        }
        if (!Mathf.Approximately(delta, 0))
        {
            inputEvents.Add(new MouseWheel()
            {
                delta = delta
            });
        }
    }

    /// <summary>
    /// Key list cached by HandleKeyboardInput; empty until its first call.
    /// </summary>
    private List<KeyCode> enumValues2 = new List<KeyCode>();

    /// <summary>
    /// Checks the layout every two seconds, waiting before the first check, then swaps
    /// CurrentMapping. KeyboardMappings must already exist; Start builds it before starting this
    /// routine.
    /// </summary>
    private IEnumerator KeyboardLayoutRoutine()
    {
        while (enabled)
        {
            yield return new WaitForSeconds(2);
            var kayout = DetermineLayout(aux.PlatformHelper.KeyboardLayout);
            CurrentMapping = KeyboardMappings[kayout];
        }
    }

    /// <summary>
    /// Same axis and key fallback as GetMovement, except that holding fly up or fly down alone also
    /// counts.
    /// </summary>
    public bool IsNavigationPresent
    {
        get
        {
            var horizontal = Input.GetAxis("Horizontal");
            var along = Input.GetAxis("Along");

            if (Mathf.Abs(horizontal) <= epsilon && Mathf.Abs(along) <= epsilon)
            {
                horizontal = Input.GetKey(CurrentMapping.MoveLeft) ? -0.9f :
                    Input.GetKey(CurrentMapping.MoveRight) ? 0.9f : 0f;
                along = Input.GetKey(CurrentMapping.MoveForward) ? 0.9f :
                    Input.GetKey(CurrentMapping.MoveBack) ? -0.9f : 0f;
            }

            var flyUp = Input.GetKey(CurrentMapping.FlyUp);
            var flyDown = Input.GetKey(CurrentMapping.FlyDown);

            return (Mathf.Abs(horizontal) > epsilon || Mathf.Abs(along) > epsilon) || flyUp || flyDown;
        }
    }

    /// <summary>
    /// Keys are consulted only when both axes are within epsilon. Left then wins over right and
    /// forward over back, each giving a magnitude of 0.9. Example: holding A and W on QWERTY gives
    /// (-0.9, 0.9). Returns null when both values stay within epsilon.
    /// </summary>
    public Vector2? GetMovement()
    {
        var horizontal = Input.GetAxis("Horizontal");
        var along = Input.GetAxis("Along");

        if (Mathf.Abs(horizontal) <= epsilon && Mathf.Abs(along) <= epsilon)
        {
            horizontal = Input.GetKey(CurrentMapping.MoveLeft) ? -0.9f :
                Input.GetKey(CurrentMapping.MoveRight) ? 0.9f : 0f;
            along = Input.GetKey(CurrentMapping.MoveForward) ? 0.9f :
                Input.GetKey(CurrentMapping.MoveBack) ? -0.9f : 0f;
        }

        if (Mathf.Abs(horizontal) > epsilon || Mathf.Abs(along) > epsilon)
        {
            return new Vector2(horizontal, along);
        }

        return null;
    }

    private void HandleAxis(bool sameTocuhCount)
    {
        // Outside this navigation mode, neither movement nor look is queued.
        if (!NavigationManager.IsThisNavigationMode)
        {
            return;
        }

        // Key movement is skipped in Pan mode and while either Control key is held. When there is
        // no movement, holding both mouse buttons with no touches queues forward motion (0, 1).
        if (NavigationManager.SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.Pan)
        {
            if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                var movement = GetMovement();
                if (movement.HasValue)
                {
                    inputEvents.Add(new MovementAxis()
                    {
                        axis = new Vector2(movement.Value.x, movement.Value.y)
                    });

                    // Called only for axis or key movement, not for the two-button mouse case
                    // below.
                    Clicks3D.Instance.HandleUserMovedCameraWithKeys();
                }
                else if (Input.GetMouseButton(0) && Input.GetMouseButton(1) && Input.touchCount == 0)
                {
                    var evt = new MovementAxis()
                    {
                        axis = new Vector2(0f, 1f)
                    };
                    inputEvents.Add(evt);
                }
            }
        }

        // Prefers the mouse axes. When both read about zero, look comes from the change in
        // normalized position, scaled by 100/3 on x and 50 on y. Example: a change of 0.03 in x
        // gives about 1.0, and 0.02 in y gives 1.0.
        if (sameTocuhCount)
        {
            var mouseX = Input.GetAxis("Mouse X");
            var mouseY = Input.GetAxis("Mouse Y");
            if (!Mathf.Approximately(mouseX, 0) || !Mathf.Approximately(mouseY, 0))
            {
                inputEvents.Add(new LookAxis()
                {
                    axis = new Vector2(mouseX, mouseY)
                });
            }
            else
            {
                if (normalizedMousePosition != oldNormalizedMousePosition)
                {
                    var normalized = normalizedMousePosition - oldNormalizedMousePosition;
                    normalized.x *= 100f / 3f;
                    normalized.y *= 50f;

                    if (!Mathf.Approximately(normalized.x, 0) || !Mathf.Approximately(normalized.y, 0))
                    {
                        var lookAxis = new LookAxis()
                        {
                            axis = normalized
                        };
                        inputEvents.Add(lookAxis);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Queues each pending device event with the rest, then calls ResetCache after reading. Nothing
    /// is queued when the device is missing or has no event.
    /// </summary>
    private void HandleSpaceWare()
    {
        if (!InputSpaceWare.Exist)
        {
            return;
        }
        var evt = InputSpaceWare.Get();
        if (evt == null)
        {
            return;
        }
        inputEvents.Add(evt);
        InputSpaceWare.ResetCache();
    }

    /// <summary>
    /// Runs when the serialized value changes in the editor and pushes it straight to the plugin.
    /// </summary>
    void OnValidate()
    {
        InputSpaceWare.SetSensitivity(spacewareSensitivity);
    }

}
