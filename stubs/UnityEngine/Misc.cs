// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, TextEditor), editor gizmos, audio,
// video, animation, web-camera and touch-keyboard types: they hold their values and draw/play nothing;
// the Android Java bridge (no Java VM here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum TextClipping { Overflow, Clip }
    public class GUIStyleState { public Color textColor { get; set; } = Color.black; public Texture2D background { get; set; } public Texture2D[] scaledBackgrounds { get; set; } }
    [Serializable] public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other == null) return; name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom); margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom); border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom); normal = other.normal; hover = other.hover; active = other.active; focused = other.focused; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; contentOffset = other.contentOffset; imagePosition = other.imagePosition; }
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public float lineHeight => (fontSize == 0 ? 13 : fontSize) * 1.15f;
        public Vector2 CalcSize(GUIContent content) { var t = content?.text ?? ""; var fs = fontSize == 0 ? 13 : fontSize; return new Vector2(t.Length * fs * 0.55f + padding.horizontal, lineHeight + padding.vertical); }
        public float CalcHeight(GUIContent content, float width) { var s = CalcSize(content); if (!wordWrap || width <= 0) return s.y; var lines = Math.Max(1, (int)Math.Ceiling((s.x - padding.horizontal) / Math.Max(1, width - padding.horizontal))); return lines * lineHeight + padding.vertical; }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex) { var fs = fontSize == 0 ? 13 : fontSize; return new Vector2(position.x + padding.left + cursorStringIndex * fs * 0.55f, position.y + padding.top); }
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition) { var fs = fontSize == 0 ? 13 : fontSize; return Mathf.Clamp((int)Math.Round((cursorPixelPosition.x - position.x - padding.left) / (fs * 0.55f)), 0, content?.text?.Length ?? 0); }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID) { }
        public void DrawCursor(Rect position, GUIContent content, int controlID, int character) { }
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }
    [Serializable] public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }
    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle();
        public GUIStyle FindStyle(string styleName) { foreach (var s in customStyles) if (s?.name == styleName) return s; return null; }
    }
    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
    }
    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get => Application.systemCopyBuffer; set => Application.systemCopyBuffer = value; }
        static int nextId = 1;
        public static int GetControlID(FocusType focus) => nextId++;
        public static int GetControlID(int hint, FocusType focus) => nextId++;
        public static int GetControlID(FocusType focus, Rect position) => nextId++;
        public static int GetControlID(int hint, FocusType focus, Rect position) => nextId++;
        static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, int), object> states = new System.Collections.Concurrent.ConcurrentDictionary<(Type, int), object>();
        /// <summary>The control's state of that type (a text field's editor: its text, cursor, selection), kept under its id.</summary>
        public static object GetStateObject(Type t, int controlID) => states.GetOrAdd((t, controlID), k => Activator.CreateInstance(k.Item1));
    }
    public enum FocusType { Native, Keyboard, Passive }
    public static class GUI
    {
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        /// <summary>The engine's default skin draws in its built-in font.</summary>
        static GUI() { skin.font = new Font("Arial"); }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, Texture image) { }
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static bool Button(Rect position, Texture image) => false;
        public static bool Button(Rect position, Texture image, GUIStyle style) => false;
        public static bool Toggle(Rect position, bool value, string text) => value;
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => value;
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) => value;
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static string TextField(Rect position, string text, int maxLength) => text;
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;
        public static string TextArea(Rect position, string text) => text;
        public static string TextArea(Rect position, string text, GUIStyle style) => text;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => clientRect;
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => clientRect;
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }
    }
    public class GUILayoutOption { }
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption();
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => false;
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => false;
        public static bool Button(Texture image, params GUILayoutOption[] options) => false;
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options) => value;
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => text;
        public static string TextArea(string text, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => selected;
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => selected;
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => screenRect;
    }
    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
        public static Rect GetRect(GUIContent content, GUIStyle style) => new Rect(Vector2.zero, style.CalcSize(content));
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
    public class TextEditor
    {
        public string text { get; set; } = "";
        public GUIContent content { get; set; } = new GUIContent();
        public Rect position { get; set; }
        public GUIStyle style { get; set; } = GUIStyle.none;
        public bool multiline { get; set; }
        public int controlID { get; set; }
        public Vector2 scrollOffset;
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public bool hasSelection => cursorIndex != selectIndex;
        public string SelectedText => hasSelection ? text.Substring(Math.Min(cursorIndex, selectIndex), Math.Abs(cursorIndex - selectIndex)) : "";
        /// <summary>The cursor's pixel position, as the text field's layout last set it.</summary>
        public Vector2 graphicalCursorPos;
        public enum DblClickSnapping : byte { WORDS, PARAGRAPHS }
        DblClickSnapping snapping; bool dragWholeWords;
        int IndexAt(Vector2 p) => style.GetCursorStringIndex(position, new GUIContent(text), p + scrollOffset);
        public void MoveCursorToPosition(Vector2 p) { cursorIndex = selectIndex = IndexAt(p); }
        /// <summary>Drags the selection's moving end to p (to whole words or paragraphs after a double or triple click).</summary>
        public void SelectToPosition(Vector2 p) { cursorIndex = IndexAt(p); if (dragWholeWords) cursorIndex = Bound(cursorIndex, cursorIndex < selectIndex ? -1 : 1); }
        public void DblClickSnap(DblClickSnapping snap) { snapping = snap; }
        public void MouseDragSelectsWholeWords(bool on) { dragWholeWords = on; }
        int Bound(int i, int dir)
        {
            Func<char, bool> inside = snapping == DblClickSnapping.PARAGRAPHS ? (Func<char, bool>)(c => c != '\n') : char.IsLetterOrDigit;
            if (dir < 0) { while (i > 0 && inside(text[i - 1])) i--; } else { while (i < text.Length && inside(text[i])) i++; }
            return i;
        }
        public void SelectCurrentWord() { snapping = DblClickSnapping.WORDS; selectIndex = Bound(cursorIndex, -1); cursorIndex = Bound(cursorIndex, 1); }
        public void SelectCurrentParagraph() { snapping = DblClickSnapping.PARAGRAPHS; selectIndex = Bound(cursorIndex, -1); cursorIndex = Bound(cursorIndex, 1); }
        public void Insert(char c) { ReplaceSelection(c.ToString()); }
        /// <summary>Editing keys: arrows, Home/End, Backspace/Delete, Ctrl/Cmd+A/C/V/X; false for any other key.</summary>
        public bool HandleKeyEvent(Event e)
        {
            bool ctrl = e.control || e.command;
            switch (e.keyCode)
            {
                case KeyCode.LeftArrow: cursorIndex = Math.Max(0, cursorIndex - 1); break;
                case KeyCode.RightArrow: cursorIndex = Math.Min(text.Length, cursorIndex + 1); break;
                case KeyCode.Home: cursorIndex = 0; break;
                case KeyCode.End: cursorIndex = text.Length; break;
                case KeyCode.Backspace: if (!DeleteSelection() && cursorIndex > 0) { text = text.Remove(--cursorIndex, 1); selectIndex = cursorIndex; } return true;
                case KeyCode.Delete: if (!DeleteSelection() && cursorIndex < text.Length) text = text.Remove(cursorIndex, 1); return true;
                case KeyCode.A when ctrl: SelectAll(); return true;
                case KeyCode.C when ctrl: Copy(); return true;
                case KeyCode.V when ctrl: Paste(); return true;
                case KeyCode.X when ctrl: Cut(); return true;
                default: return false;
            }
            if (!e.shift) selectIndex = cursorIndex;
            return true;
        }
        /// <summary>Draws the text with its cursor: nothing is drawn here.</summary>
        public void DrawCursor(string newText) { }
        public void SelectAll() { selectIndex = 0; cursorIndex = text.Length; }
        public void Copy() { GUIUtility.systemCopyBuffer = SelectedText; }
        public bool Paste() { var p = GUIUtility.systemCopyBuffer; if (string.IsNullOrEmpty(p)) return false; ReplaceSelection(p); return true; }
        public bool Cut() { if (!hasSelection) return false; Copy(); return DeleteSelection(); }
        public bool DeleteSelection() { if (!hasSelection) return false; var s = Math.Min(cursorIndex, selectIndex); text = text.Remove(s, Math.Abs(cursorIndex - selectIndex)); cursorIndex = selectIndex = s; return true; }
        public void ReplaceSelection(string replace) { DeleteSelection(); text = text.Insert(cursorIndex, replace); cursorIndex = selectIndex = cursorIndex + replace.Length; }
        public void MoveTextEnd() { cursorIndex = selectIndex = text.Length; }
        public void MoveTextStart() { cursorIndex = selectIndex = 0; }
        public void OnLostFocus() { }
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, NintendoNetworkAccount, Social, Search, DecimalPad, OneTimeCode }
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool isSupported => false;
        public static bool visible => false;
        public static Rect area => new Rect();
        public string text { get; set; } = "";
        public bool active { get; set; }
        public Status status => Status.Done;
        public RangeInt selection { get; set; }
        public int characterLimit { get; set; }
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default, bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "", int characterLimit = 0) => new TouchScreenKeyboard { text = text, characterLimit = characterLimit };
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        // A clip whose samples come from the caller: reading seeks through the position callback, then pulls through the reader.
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        PCMReaderCallback reader; PCMSetPositionCallback setPosition;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback = null) { var clip = Create(name, lengthSamples, channels, frequency, stream); clip.reader = pcmreadercallback; clip.setPosition = pcmsetpositioncallback; return clip; }
        public bool GetData(float[] d, int offsetSamples) { if (reader != null) { setPosition?.Invoke(offsetSamples); reader(d); return true; } Array.Copy(data, offsetSamples * channels, d, 0, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
        public bool SetData(float[] d, int offsetSamples) { Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels)); return true; }
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float time { get; set; }
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Play(ulong delay) => Play();
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
    }
    public sealed class AudioListener : Behaviour { public static float volume { get; set; } = 1f; public static bool pause { get; set; } }
    public sealed class Microphone { public static string[] devices => new string[0]; public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null; public static void End(string deviceName) { } public static bool IsRecording(string deviceName) => false; public static int GetPosition(string deviceName) => 0; }

    public class RuntimeAnimatorController : Object { }
    public class Motion : Object { }
    public class AnimationClip : Motion { public float length { get; set; } }
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> p = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool isInitialized => true;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool IsInTransition(int layerIndex) => false;
        public void SetTrigger(string name) => p[name] = true;
        public void SetTrigger(int id) => p[id.ToString()] = true;
        public void ResetTrigger(string name) => p.Remove(name);
        public void ResetTrigger(int id) => p.Remove(id.ToString());
        public void SetBool(string name, bool value) => p[name] = value;
        public void SetBool(int id, bool value) => p[id.ToString()] = value;
        public bool GetBool(string name) => p.TryGetValue(name, out var v) && v is bool b && b;
        public bool GetBool(int id) => GetBool(id.ToString());
        public void SetFloat(string name, float value) => p[name] = value;
        public void SetFloat(int id, float value) => p[id.ToString()] = value;
        public float GetFloat(string name) => p.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => p[name] = value;
        public void SetInteger(int id, int value) => p[id.ToString()] = value;
        public void Play(string stateName) { }
        public void Play(string stateName, int layer) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) { }
        public void Update(float deltaTime) { }
    }
    public struct AnimatorStateInfo { public float normalizedTime => 1f; public float length => 0f; public bool IsName(string name) => false; public int shortNameHash => 0; public int fullPathHash => 0; public bool loop => false; }
    public class Animation : Behaviour { public bool isPlaying => false; public bool Play() => true; public bool Play(string animation) => true; public void Stop() { } public AnimationClip clip { get; set; } }

    public struct WebCamDevice { public string name { get; set; } public bool isFrontFacing { get; set; } public bool isAutoFocusPointSupported => false; }
    public sealed class WebCamTexture : Texture
    {
        public WebCamTexture() { }
        public WebCamTexture(string deviceName) { this.deviceName = deviceName; }
        public WebCamTexture(int requestedWidth, int requestedHeight) { this.requestedWidth = requestedWidth; this.requestedHeight = requestedHeight; }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) : this(deviceName) { this.requestedWidth = requestedWidth; this.requestedHeight = requestedHeight; }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) : this(deviceName, requestedWidth, requestedHeight) { this.requestedFPS = requestedFPS; }
        public static WebCamDevice[] devices => new WebCamDevice[0];
        public string deviceName { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public float requestedFPS { get; set; }
        public bool isPlaying { get; private set; }
        public bool didUpdateThisFrame => false;
        public void Play() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void Stop() { isPlaying = false; }
        public Color[] GetPixels() => new Color[width * height];
        public Color32[] GetPixels32() => new Color32[width * height];
        public Color32[] GetPixels32(Color32[] colors) => colors ?? new Color32[width * height];
    }
    public static class Handheld { public static void Vibrate() { } }
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
        public static Texture2D CaptureScreenshotAsTexture(int superSize) => CaptureScreenshotAsTexture();
        public static void CaptureScreenshot(string filename) { }
        public static void CaptureScreenshot(string filename, int superSize) { }
    }
    public static class ImageConversion
    {
        // Encodes the pixels as an uncompressed TGA: there is no PNG/JPG encoder in this stand-in. LoadImage reads that TGA
        // back and decodes PNG and JPEG (and the other formats Unity reads) through StbImageSharp.
        static byte[] Tga(Texture2D tex)
        {
            var px = tex.GetPixels32(); var b = new byte[18 + px.Length * 4]; b[2] = 2; b[12] = (byte)tex.width; b[13] = (byte)(tex.width >> 8); b[14] = (byte)tex.height; b[15] = (byte)(tex.height >> 8); b[16] = 32; b[17] = 8;
            for (int i = 0; i < px.Length; i++) { b[18 + i * 4] = px[i].b; b[19 + i * 4] = px[i].g; b[20 + i * 4] = px[i].r; b[21 + i * 4] = px[i].a; }
            return b;
        }
        public static byte[] EncodeToPNG(this Texture2D tex) => Tga(tex);
        public static byte[] EncodeToJPG(this Texture2D tex) => Tga(tex);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Tga(tex);
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null) return false;
            if (data.Length >= 18 && data[2] == 2)
            {
                int w = data[12] | data[13] << 8, h = data[14] | data[15] << 8; if (data.Length < 18 + w * h * 4) return false;
                tex.Reinitialize(w, h); var px = new Color32[w * h]; for (int i = 0; i < px.Length; i++) px[i] = new Color32(data[20 + i * 4], data[19 + i * 4], data[18 + i * 4], data[21 + i * 4]); tex.SetPixels32(px); return true;
            }
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            // the decoder's rows run top down, a texture's bottom up
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0, i = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++, i += 4)
                    pixels[(image.Height - 1 - y) * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
            tex.Reinitialize(image.Width, image.Height); tex.SetPixels32(pixels); return true;
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoSource { VideoClip, Url }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public sealed class VideoClip : Object { public double length { get; set; } public ulong frameCount { get; set; } public double frameRate { get; set; } public uint width { get; set; } public uint height { get; set; } public string originalPath { get; set; } }
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoClip clip { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public Texture texture => targetTexture;
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }
        public bool isPaused => !isPlaying;
        public double time { get; set; }
        public long frame { get; set; }
        public ulong frameCount => clip?.frameCount ?? 0;
        public double length => clip?.length ?? 0;
        public uint width => clip?.width ?? 0;
        public uint height => clip?.height ?? 0;
        public VideoAspectRatio aspectRatio { get; set; }
        public event EventHandler prepareCompleted, loopPointReached, started, seekCompleted;
        public event ErrorEventHandler errorReceived;
        public void Prepare() { if (clip == null && string.IsNullOrEmpty(url)) { errorReceived?.Invoke(this, "No video source"); return; } isPrepared = true; prepareCompleted?.Invoke(this); }
        public void Play() { if (!isPrepared) Prepare(); if (!isPrepared) return; isPlaying = true; started?.Invoke(this); }
        public void Pause() { isPlaying = false; }
        public void Stop() { isPlaying = false; time = 0; frame = 0; }
    }
}

namespace UnityEngine
{
    /// <summary>Unity's Java bridge: there is no Java VM off Android, so an object cannot be made.</summary>
    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args) => throw new PlatformNotSupportedException("AndroidJavaObject " + className + ": no Java VM (not on Android)");
        public T GetStatic<T>(string fieldName) => throw new PlatformNotSupportedException(fieldName);
        public void Call(string methodName, params object[] args) => throw new PlatformNotSupportedException(methodName);
        public T Call<T>(string methodName, params object[] args) => throw new PlatformNotSupportedException(methodName);
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
