// Stand-in for the iGUI framework (a Unity asset store UI library): elements hold their position, size,
// state and callbacks; the element tree follows the Unity transform hierarchy. Nothing is drawn: the
// draw hooks (beforeDraw/customDraw/afterDraw) run only when the host calls Draw.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace iGUI
{
    public delegate void iGUIEventCallback(iGUIElement caller);

    public enum iGUILayout { Free = 0, LRight = 1, LLeft = 2, LUp = 3, LDown = 4 }

    public class iGUIElement : MonoBehaviour
    {
        /// <summary>Position and size; values up to 1 are fractions of the container, larger ones pixels.</summary>
        public Rect positionAndSize = new Rect(0, 0, 100, 30);
        public Rect baseRect;
        public RectOffset margin = new RectOffset();
        public GUIContent label = new GUIContent();
        public string tooltip = "";
        public GUIStyle style = new GUIStyle();
        public Color color = Color.white;
        public Color labelColor = Color.black;
        public Color backgroundColor = Color.white;
        public float rotation;
        public Vector2 scale = Vector2.one;
        public int order;
        /// <summary>Draw layer among the container's items (higher draws above).</summary>
        public int layer;
        public float opacity = 1f;
        public bool passive;
        public bool ignoreMouseOver;
        /// <summary>The pointer is over this element: it is the root's mouse-over element.</summary>
        public bool isMouseOver => !ignoreMouseOver && iGUIRoot.mouseOverElement == this;
        public new bool enabled = true;
        public List<string> eventNames = new List<string>();
        [NonSerialized] public iGUIEventCallback enableCallback;
        [NonSerialized] public iGUIEventCallback disableCallback;
        [NonSerialized] public iGUIEventCallback mouseOverCallback;
        [NonSerialized] public iGUIEventCallback mouseOutCallback;
        [NonSerialized] public iGUIEventCallback valueChangeCallback;
        [NonSerialized] public iGUIEventCallback refreshRectCallback;
        static readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();

        /// <summary>The current IMGUI event while drawing.</summary>
        public static Event e => Event.current ?? (Event.current = new Event());
        /// <summary>A copy of the named style of the skin.</summary>
        public static GUIStyle getCopyStyle(string name) => new GUIStyle(styles.TryGetValue(name, out var s) ? s : new GUIStyle { name = name });

        /// <summary>The container holding the element: its parent's, else (a top element) the root, which covers the screen; none for the root.</summary>
        public iGUIContainer container => transform.parent != null && transform.parent.GetComponent<iGUIContainer>() is iGUIContainer c ? c : this is iGUIRoot ? null : iGUIRoot.instance;

        Rect? assignedRect;
        /// <summary>The element's rectangle in pixels inside its container (as last laid out, else from positionAndSize).</summary>
        public Rect rect { get => assignedRect ?? generateRect(containerRect, positionAndSize); set => assignedRect = value; }
        /// <summary>The container's rectangle (the screen for a top element).</summary>
        public Rect containerRect => container != null ? container.rect : new Rect(0, 0, Screen.width, Screen.height);
        public iGUIRoot root => iGUIRoot.instance;
        /// <summary>Scaled layout state the elements keep for hit tests (dpi scale about the container).</summary>
        [NonSerialized] public Rect scaledRect;
        [NonSerialized] public Vector2 scaledCenter;
        protected Vector2 m_center;
        /// <summary>Not inside a scroll view: no scroll offset applies.</summary>
        public bool isRectStatic => getXYDiff(false) == Vector2.zero;
        protected Rect generateRect(Rect parent, Rect ps)
        {
            float Dim(float v, float whole) => Math.Abs(v) <= 1f ? v * whole : v;
            var r = new Rect(Dim(ps.x, parent.width), Dim(ps.y, parent.height), Dim(ps.width, parent.width), Dim(ps.height, parent.height));
            r.x += margin.left; r.y += margin.top; r.width -= margin.horizontal; r.height -= margin.vertical;
            return r;
        }
        protected static Vector2 getRectCenter(Rect r) => r.center;
        /// <summary>The scroll offset of the enclosing scroll views (scaled by the root's dpi when asked).</summary>
        protected Vector2 getXYDiff(bool scaled)
        {
            var d = Vector2.zero;
            for (var c = container; c != null; c = c.container) if (c is iGUIScrollView sv) d -= sv.scrollPosition;
            return scaled && root != null ? d * root.dpiScale : d;
        }
        public Rect getAbsoluteRect()
        {
            var r = rect;
            for (var c = container; c != null; c = c.container) { var cr = c.rect; r.x += cr.x + c.padding.left; r.y += cr.y + c.padding.top; }
            return r;
        }
        public Rect getAbsoluteRectNonScaled() => getAbsoluteRect();

        public virtual void setEnabled(bool value)
        {
            if (enabled == value) return;
            enabled = value;
            (value ? enableCallback : disableCallback)?.Invoke(this);
        }
        public void setX(float x) { positionAndSize.x = x; refreshRect(); }
        public void setY(float y) { positionAndSize.y = y; refreshRect(); }
        public void setWidth(float w) { positionAndSize.width = w; refreshRect(); }
        public void setHeight(float h) { positionAndSize.height = h; refreshRect(); }
        public void setPosition(Vector2 p) { positionAndSize.x = p.x; positionAndSize.y = p.y; refreshRect(); }
        public void setPositionAndSize(Rect r) { positionAndSize = r; refreshRect(); }
        public void setMargin(RectOffset m) { margin = m; refreshRect(); }
        public void setLayer(int l) { layer = l; }
        public void setOpacity(float o) { opacity = o; }
        public void setScale(float s) { scale = new Vector2(s, s); }
        /// <summary>Moves the element by diff (in its position units); refreshes its rect when asked.</summary>
        public void updatePositionDiff(Vector2 diff, bool refresh = true) { positionAndSize.x += diff.x; positionAndSize.y += diff.y; if (refresh) refreshRect(); }
        public virtual void refreshRect() { assignedRect = null; baseRect = rect; refreshRectCallback?.Invoke(this); }
        public virtual void refreshStyle() { }

        public virtual void onCreate() { }
        protected virtual void afterInit() { }
        public virtual List<string> getEventNames() { eventNames = new List<string> { "MouseOver", "MouseOut", "Enable", "Disable" }; return eventNames; }
        protected void initActions(iGUIAction[] actions) { if (actions != null) foreach (var a in actions) if (a != null) a.owner = this; }
        protected void executeActions(iGUIAction[] actions) { if (actions != null) foreach (var a in actions) a?.act(this); }
        protected void executeEvent(string name) { }
        protected void triggerEvent(string name) => executeEvent(name);
        protected virtual void beforeDraw() { }
        protected virtual void customDraw() { }
        protected virtual void afterDraw() { }
        /// <summary>Runs the element's draw hooks once, as the iGUI root does each OnGUI.</summary>
        public void Draw() { if (!enabled) return; beforeDraw(); customDraw(); afterDraw(); }
        protected virtual void Start() { onCreate(); afterInit(); }
    }

    public class iGUIContainer : iGUIElement
    {
        public RectOffset padding = new RectOffset();
        public iGUILayout layout;
        /// <summary>Space the layout keeps around each item.</summary>
        public RectOffset itemsMargin = new RectOffset();
        public bool ignoreDisabledElements;
        public iGUIElement[] items => Enumerable.Range(0, transform.childCount).Select(i => transform.GetChild(i).GetComponent<iGUIElement>()).Where(x => x != null).ToArray();
        public int itemCount => items.Length;
        public void removeAll() { foreach (var i in items) Destroy(i.gameObject); }
        protected virtual void fetchItems() { }
        protected void fetchItems(bool ignoreDisabled) { ignoreDisabledElements = ignoreDisabled; fetchItems(); }
        protected virtual void beforeInitItems() { }
        /// <summary>Lays the items out in the container's new rectangle.</summary>
        protected virtual void initItems() { foreach (var i in items) i.refreshRect(); }
        protected virtual void afterInitItems() { }
        protected virtual void beforeDrawItems() { }
        protected virtual void afterDrawItems() { }
        public override void refreshRect() { base.refreshRect(); foreach (var i in items) i.refreshRect(); }
    }
    public class iGUIPanel : iGUIContainer { }
    public class iGUICustomContainer : iGUIContainer { }
    public class iGUICustomElement : iGUIElement { }
    public class iGUIWindow : iGUIContainer
    {
        public bool draggable;
        static int nextWindowId = 1;
        public int windowId = nextWindowId++;
        public void bringToFrontLate() { transform.SetAsLastSibling(); }
    }
    public class iGUIScrollView : iGUIContainer
    {
        public Vector2 scrollPosition;
        public float areaWidth = 1f;
        public float areaHeight = 1f;
        /// <summary>The view's scrolling is locked by the app (held).</summary>
        public bool isLocked;
        public void setAreaHeight(float h) { areaHeight = h; refreshRect(); }
        public void setVerticalScrollPosition(float y) { scrollPosition.y = y; }
        public void scrollToVertical(float y) { scrollPosition.y = y; }
    }
    public class iGUIRoot : iGUIContainer
    {
        static iGUIRoot root;
        /// <summary>The root that woke first: the scene's (made when first asked for, as the scene holds one).</summary>
        public static iGUIRoot instance
        {
            get { if (root == null) root = new GameObject("iGUIRoot").AddComponent<iGUIRoot>(); return root; }
            set => root = value;
        }
        public static iGUIElement mouseOverElement;
        /// <summary>The pointer in GUI coordinates, as the elements test it for hover and clicks.</summary>
        public static Vector2 mousePositionGUI2D;
        public float dpiScale = 1f;
        public GUISkin guiSkin;
        /// <summary>The app's input block (held; the stand-in dispatches no input).</summary>
        public bool ignoreInput;
        public GUIStyle tipStyle = new GUIStyle();
        public float tooltipAppearTime = 0.5f;
        [NonSerialized] public iGUIEventCallback afterDrawCallback;
        public iGUIRoot() { positionAndSize = new Rect(0, 0, 1, 1); }
        protected virtual void Awake() { if (root == null) root = this; }
    }
    public class iGUILayoutRoot : iGUIContainer { }
    public class iGUILabel : iGUIElement { }
    public class iGUITextarea : iGUIElement
    {
        public string value = "";
        public void setValue(string v) { value = v; valueChangeCallback?.Invoke(this); }
    }
    public class iGUIImage : iGUIElement
    {
        public Texture image;
    }
    public class iGUIButton : iGUIElement
    {
        public iGUIAction[] onClick;
        [NonSerialized] public iGUIEventCallback clickCallback;
        /// <summary>What a click on the button does: its actions, then the click callback.</summary>
        public void click() { executeActions(onClick); clickCallback?.Invoke(this); }
    }

    public abstract class iGUISlider<T> : iGUIElement where T : IComparable<T>
    {
        public T value, newValue, min, max, allowedMin, allowedMax;
        public bool restrictValue;
        [NonSerialized] public iGUIEventCallback dragStartCallback, dragEndCallback;
        public void setValue(T v)
        {
            if (restrictValue) { if (v.CompareTo(allowedMin) < 0) v = allowedMin; if (v.CompareTo(allowedMax) > 0) v = allowedMax; }
            if (v.CompareTo(min) < 0) v = min; if (v.CompareTo(max) > 0) v = max;
            value = newValue = v; valueChangeCallback?.Invoke(this);
        }
    }
    public class iGUIFloatHorizontalSlider : iGUISlider<float> { public iGUIFloatHorizontalSlider() { max = allowedMax = 1f; } }
    public class iGUIFloatVerticalSlider : iGUISlider<float> { public iGUIFloatVerticalSlider() { max = allowedMax = 1f; } }
    public class iGUIIntHorizontalSlider : iGUISlider<int> { public iGUIIntHorizontalSlider() { max = allowedMax = 100; } }
    public class iGUIIntVerticalSlider : iGUISlider<int> { public iGUIIntVerticalSlider() { max = allowedMax = 100; } }

    public class iGUIAction : MonoBehaviour
    {
        [NonSerialized] public iGUIElement owner;
        public virtual void act(iGUIElement caller) { }
        public void startActRoutine(iGUIElement caller) => act(caller);
    }
    public class iGUIEnableCompletedAction : iGUIAction { public iGUIElement target; public override void act(iGUIElement caller) { target?.setEnabled(true); } }
    public class iGUIDisableCompletedAction : iGUIAction { public iGUIElement target; public override void act(iGUIElement caller) { target?.setEnabled(false); } }

    public static class iGUIUtil
    {
        public static float scale = 1f;
        public static Vector2 scalePoint(Vector2 p) => p * scale;
        public static Rect scaleRect(Rect r) => new Rect(r.x * scale, r.y * scale, r.width * scale, r.height * scale);
        /// <summary>Scales about a pivot point.</summary>
        public static Vector2 scalePoint(Vector2 p, Vector2 pivot, float s) => pivot + (p - pivot) * s;
        public static Rect scaleRect(Rect r, Vector2 pivot, float s) { var min = scalePoint(r.position, pivot, s); return new Rect(min.x, min.y, r.width * s, r.height * s); }
    }

    /// <summary>iGUI's localization system: its strings by index, as the host fills them; an index not filled gives an empty string.</summary>
    public class LocalizationSystem
    {
        public static LocalizationSystem instance { get; } = new LocalizationSystem();
        public readonly Dictionary<int, string> strings = new Dictionary<int, string>();
        public string GetLocalizedString(int index) => strings.TryGetValue(index, out var text) ? text : string.Empty;
    }
}
