// Stand-in for UnityEngine's input (Input, KeyCode, Touch) and IMGUI types (Event, GUI, GUIStyle, GUIContent,
// GUILayout, TextEditor, TouchScreenKeyboard): the host feeds input state; GUI calls draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None=0, Backspace=8, Delete=127, Tab=9, Clear=12, Return=13, Pause=19, Escape=27, Space=32, Keypad0=256, Keypad1=257, Keypad2=258, Keypad3=259, Keypad4=260, Keypad5=261, Keypad6=262, Keypad7=263, Keypad8=264, Keypad9=265, KeypadPeriod=266, KeypadDivide=267, KeypadMultiply=268, KeypadMinus=269, KeypadPlus=270, KeypadEnter=271, KeypadEquals=272, UpArrow=273, DownArrow=274, RightArrow=275, LeftArrow=276, Insert=277, Home=278, End=279, PageUp=280, PageDown=281, F1=282, F2=283, F3=284, F4=285, F5=286, F6=287, F7=288, F8=289, F9=290, F10=291, F11=292, F12=293, F13=294, F14=295, F15=296, Alpha0=48, Alpha1=49, Alpha2=50, Alpha3=51, Alpha4=52, Alpha5=53, Alpha6=54, Alpha7=55, Alpha8=56, Alpha9=57, Exclaim=33, DoubleQuote=34, Hash=35, Dollar=36, Percent=37, Ampersand=38, Quote=39, LeftParen=40, RightParen=41, Asterisk=42, Plus=43, Comma=44, Minus=45, Period=46, Slash=47, Colon=58, Semicolon=59, Less=60, Equals=61, Greater=62, Question=63, At=64, LeftBracket=91, Backslash=92, RightBracket=93, Caret=94, Underscore=95, BackQuote=96, A=97, B=98, C=99, D=100, E=101, F=102, G=103, H=104, I=105, J=106, K=107, L=108, M=109, N=110, O=111, P=112, Q=113, R=114, S=115, T=116, U=117, V=118, W=119, X=120, Y=121, Z=122, LeftCurlyBracket=123, Pipe=124, RightCurlyBracket=125, Tilde=126, Numlock=300, CapsLock=301, ScrollLock=302, RightShift=303, LeftShift=304, RightControl=305, LeftControl=306, RightAlt=307, LeftAlt=308, RightCommand=309, RightApple=309, LeftCommand=310, LeftApple=310, LeftWindows=311, RightWindows=312, AltGr=313, Help=315, Print=316, SysReq=317, Break=318, Menu=319, Mouse0=323, Mouse1=324, Mouse2=325, Mouse3=326, Mouse4=327, Mouse5=328, Mouse6=329, JoystickButton0=330, JoystickButton1=331, JoystickButton2=332, JoystickButton3=333 }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum TouchType { Direct, Indirect, Stylus }
    public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }
    public enum IMECompositionMode { Auto, On, Off }
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 rawPosition { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
        public float pressure { get; set; }
        public float maximumPossiblePressure { get; set; }
        public TouchType type { get; set; }
        public float radius { get; set; }
        public float radiusVariance { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
    }
    public class Gyroscope { public bool enabled { get; set; } public Quaternion attitude => Quaternion.identity; public Vector3 rotationRate => Vector3.zero; public Vector3 rotationRateUnbiased => Vector3.zero; public Vector3 gravity => new Vector3(0, -1, 0); public Vector3 userAcceleration => Vector3.zero; }
    public class LocationService { public bool isEnabledByUser => false; public void Start() { } public void Stop() { } }
    public class Compass { public bool enabled { get; set; } public float trueHeading => 0; public float magneticHeading => 0; }

    /// <summary>Input state is set by the host (the example or a test) through the Set* members.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<Touch> touches = new List<Touch>();
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool mousePresent => true;
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static string inputString { get; set; } = "";
        public static bool touchSupported => false;
        public static bool multiTouchEnabled { get; set; }
        public static bool simulateMouseWithTouches { get; set; }
        public static bool imeIsSelected => false;
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }
        public static int touchCount => touches.Count;
        public static Touch[] touches_ => touches.ToArray();
        public static Touch[] touchesArray => touches.ToArray();
        public static Vector3 acceleration => Vector3.zero;
        public static DeviceOrientation deviceOrientation => DeviceOrientation.Unknown;
        public static Gyroscope gyro { get; } = new Gyroscope();
        public static LocationService location { get; } = new LocationService();
        public static Compass compass { get; } = new Compass();
        public static bool backButtonLeavesApp { get; set; }
        public static Touch GetTouch(int index) => touches[index];
        /// <summary>No joysticks are connected to the stand-in.</summary>
        public static string[] GetJoystickNames() => new string[0];
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetKey(string name) => Enum.TryParse<KeyCode>(name, true, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse<KeyCode>(name, true, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => Enum.TryParse<KeyCode>(name, true, out var k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetButton(string buttonName) => GetAxis(buttonName) != 0f;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static void ResetInputAxes() { axes.Clear(); }
        public static void SetKey(KeyCode key, bool pressed) { if (pressed) { if (held.Add(key)) down.Add(key); } else if (held.Remove(key)) up.Add(key); }
        public static void SetAxis(string axisName, float value) { axes[axisName] = value; }
        public static void SetTouches(params Touch[] t) { touches.Clear(); touches.AddRange(t); }
        /// <summary>Ends the frame (the last step of EngineLoop.Tick): key-down and key-up states last one frame.</summary>
        public static void EndFrame() { down.Clear(); up.Clear(); mouseScrollDelta = Vector2.zero; }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31, TouchMove = 32, TouchEnter = 33, TouchLeave = 34, TouchStationary = 35 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum PointerType { Mouse, Touch, Pen }
    public sealed class Event
    {
        public Event() { }
        public Event(Event other) { type = other.type; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers; mousePosition = other.mousePosition; delta = other.delta; button = other.button; clickCount = other.clickCount; commandName = other.commandName; }
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public string commandName { get; set; } = "";
        public PointerType pointerType { get; set; }
        public float pressure { get; set; }
        public int displayIndex { get; set; }
        public bool shift { get => (modifiers & EventModifiers.Shift) != 0; set => modifiers = value ? modifiers | EventModifiers.Shift : modifiers & ~EventModifiers.Shift; }
        public bool control { get => (modifiers & EventModifiers.Control) != 0; set => modifiers = value ? modifiers | EventModifiers.Control : modifiers & ~EventModifiers.Control; }
        public bool alt { get => (modifiers & EventModifiers.Alt) != 0; set => modifiers = value ? modifiers | EventModifiers.Alt : modifiers & ~EventModifiers.Alt; }
        public bool command { get => (modifiers & EventModifiers.Command) != 0; set => modifiers = value ? modifiers | EventModifiers.Command : modifiers & ~EventModifiers.Command; }
        public bool capsLock => (modifiers & EventModifiers.CapsLock) != 0;
        public bool numeric => (modifiers & EventModifiers.Numeric) != 0;
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public void Use() { type = EventType.Used; }
        public EventType GetTypeForControl(int controlID) => type;
        static readonly Queue<Event> queue = new Queue<Event>();
        /// <summary>The host queues UI events; PopEvent hands them out.</summary>
        public static void Enqueue(Event e) { queue.Enqueue(e); }
        public static bool PopEvent(Event outEvent)
        {
            if (queue.Count == 0) return false;
            var e = queue.Dequeue(); outEvent.type = e.type; outEvent.keyCode = e.keyCode; outEvent.character = e.character; outEvent.modifiers = e.modifiers; outEvent.mousePosition = e.mousePosition; outEvent.delta = e.delta; outEvent.button = e.button; outEvent.clickCount = e.clickCount; outEvent.commandName = e.commandName;
            return true;
        }
        public static int GetEventCount() => queue.Count;
        public static Event KeyboardEvent(string key)
        {
            var e = new Event { type = EventType.KeyDown };
            if (string.IsNullOrEmpty(key)) return e;
            int i = 0;
            while (i < key.Length - 1 && "&^%#".IndexOf(key[i]) >= 0)
            {
                switch (key[i]) { case '&': e.alt = true; break; case '^': e.control = true; break; case '%': e.command = true; break; case '#': e.shift = true; break; }
                i++;
            }
            var rest = key.Substring(i);
            if (rest.Length == 1) { e.character = rest[0]; if (Enum.TryParse<KeyCode>(rest, true, out var kc)) e.keyCode = kc; else e.keyCode = (KeyCode)char.ToLower(rest[0]); }
            else if (Enum.TryParse<KeyCode>(rest, true, out var k)) e.keyCode = k;
            return e;
        }
        public override string ToString() => $"Event:{type}   Character:{(int)character}   Modifiers:{modifiers}   KeyCode:{keyCode}";
    }
}
