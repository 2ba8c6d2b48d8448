/*
 * Collects input queries: static helpers for modifier and Enter keys, mouse position, scroll
 * wheel, touch kind and new clicks. A singleton reads caps lock and keyboard modifiers on every
 * OnGUI call and raises a change event when either differs from the stored value. On the Windows
 * player and editor, caps lock comes from the user32 GetKeyState call; elsewhere it comes from the
 * IMGUI event.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using aux;

public sealed class InputHelper : MonoBehaviour
{
    /// <summary>
    /// None means no state has been read yet.
    /// </summary>
    public enum CapsLockStateEnum
    {
        None = -1,
        Off = 0,
        On = 1
    };

    private const byte VK_CAPSLOCK = 0x14;

    [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
    static extern short GetKeyState(int keyCode);

    [DllImport("user32.dll")]
    static extern int GetKeyboardState(byte[] lpKeyState);

    public static InputHelper Instance => aux.Singleton<InputHelper>.Instance;

    /// <summary>
    /// Same object as Instance; calling it just forces the singleton lookup.
    /// </summary>
    public static InputHelper Initialize()
    {
        return Instance;
    }

    /// <summary>
    /// Any nonzero bit in the 16-bit value GetKeyState returns counts as active.
    /// </summary>
    private static bool IsCapsLockNativeActive =>
        unchecked(((ushort)GetKeyState(VK_CAPSLOCK) & 0xffff) != 0);

    public static bool IsAnyControlPressed =>
        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    public static bool IsAnyShiftPressed =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    
    public static bool IsAnyEnterPressed => Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Return);

    /// <summary>
    /// Unity mouse coordinates start at the bottom-left corner. Example: x = -3 gives true, and x
    /// equal to the native width gives false since the test is strict.
    /// </summary>
    public static bool IsMouseOutsideWindow
    {
        get
        {
            if (!Input.mousePresent)
                return false;

            if (Input.mousePosition.x < 0 || Input.mousePosition.y < 0) // left down corner
                return true;

            if (Input.mousePosition.x > UnityHelpersShared.NativeScreenWidth ||
                Input.mousePosition.y > UnityHelpersShared.NativeScreenHeight)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Reads the input axis named here, which must be defined in the Input Manager.
    /// </summary>
    public static float GetScrollWheel()
    {
        return Input.GetAxis("Mouse ScrollWheel");
    }

    /// <summary>
    /// Fallback for inputField's touch select
    /// </summary>
    public static Vector2 fingerOffsetV2 = new Vector2(0, fingerOffset);

    /// <summary>
    /// Fallback for inputField's touch select
    /// </summary>
    public const float fingerOffset = 40;

    /// <summary>
    /// Check, if current touch is from touch screen
    /// </summary>
    public static bool IsCurrentFingerTouch
        => Input.touchCount > 0 && Input.GetTouch(0).type != TouchType.Stylus;

    /// <summary>
    /// Check, if current touch is from a tablet's stylus
    /// </summary>
    public static bool IsCurrentStylusTouch
        => Input.touchCount > 0 && Input.GetTouch(0).type == TouchType.Stylus;

    /// <summary>
    /// Checks, whether any click activity is present on the screen
    /// </summary>
    public static bool DoesAnyClickActivityPresent
    {
        // True only in the frame the first touch begins or the left, right or middle mouse button
        // goes down; touches beyond index 0 are not checked.
        get
        {
            if (Input.touchCount > 0)
            {
                if (Input.GetTouch(0).phase == TouchPhase.Began)
                    return true;
            }

            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                return true;

            return false;
        }
    }

    private EventModifiers _keyboardModifiers;
    public EventModifiers KeyboardModifiers
    {
        get => _keyboardModifiers;
        private set
        {
            if (_keyboardModifiers == value)
                return;

            _keyboardModifiers = value;
            OnKeyboardModifiersWereChanged?.Invoke();
        }
    }
    /// <summary>
    /// A public field, not an event, so other code can replace it or invoke it directly.
    /// </summary>
    public Action OnKeyboardModifiersWereChanged;

    /// <summary>
    /// Starts at None, so the first read always raises OnCapscLockStateWasChanged.
    /// </summary>
    CapsLockStateEnum _capscLockState = CapsLockStateEnum.None;
    public CapsLockStateEnum CapscLockState
    {
        get => _capscLockState;
        private set
        {
            if (_capscLockState == value)
                return;

            _capscLockState = value;
            OnCapscLockStateWasChanged?.Invoke();
        }
    }
    public event Action OnCapscLockStateWasChanged;

    public bool IsCapsLockActive => CapscLockState == CapsLockStateEnum.On;

    private void CheckMouseAndKeyboardEvents()
    {
        // OnGUI runs several times per frame, and events already consumed are skipped.
        if (Event.current == null || Event.current.type == EventType.Used)
            return;
        
		bool isWindows = Application.platform == RuntimePlatform.WindowsPlayer ||
			Application.platform == RuntimePlatform.WindowsEditor;
		bool capsOn = isWindows ? IsCapsLockNativeActive : Event.current.capsLock;
		CapscLockState = capsOn ? CapsLockStateEnum.On : CapsLockStateEnum.Off;
		KeyboardModifiers = Event.current.modifiers;
    }

    void Awake()
    {
        // Turns off the GUI layout pass; OnGUI still runs for other events.
        useGUILayout = false;
    }

    void OnGUI()
    {
        CheckMouseAndKeyboardEvents();
    }
}
