// Stand-in for UnityEngine.EventSystems (EventSystem, PointerEventData, the handler interfaces,
// ExecuteEvents, raycasters): events are dispatched to the handlers for real; ray casting over UI is
// done by the host through RaycastAll's registered raycasters.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public enum MoveDirection { Left, Up, Right, Down, None }
    public enum EventHandle { Used, Unused }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Reset() { m_Used = false; }
        public virtual void Use() { m_Used = true; }
    }
    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public BaseInputModule currentInputModule => m_EventSystem?.currentInputModule;
        public GameObject selectedObject { get => m_EventSystem?.currentSelectedGameObject; set => m_EventSystem?.SetSelectedGameObject(value, this); }
    }
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }
    public struct RaycastResult
    {
        GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public float distance, index;
        public int depth, sortingLayer, sortingOrder, displayIndex;
        public Vector3 worldPosition, worldNormal;
        public Vector2 screenPosition;
        public bool isValid => module != null && gameObject != null;
        public void Clear() { this = default; }
        public override string ToString() => gameObject == null ? "" : "Name: " + gameObject.name;
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { eligibleForClick = false; pointerId = -1; }
        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        GameObject m_PointerPress;
        public GameObject pointerPress { get => m_PointerPress; set { if (m_PointerPress != value) { lastPress = m_PointerPress; m_PointerPress = value; } } }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int displayIndex { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public Vector3 worldPosition { get; set; }
        public Vector3 worldNormal { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; } = true;
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public float pressure { get; set; } = 1f;
        public float tangentialPressure { get; set; }
        public float altitudeAngle { get; set; }
        public float azimuthAngle { get; set; }
        public float twist { get; set; }
        public Vector2 tilt { get; set; }
        public PenStatus penStatus { get; set; }
        public Vector2 radius { get; set; }
        public Vector2 radiusVariance { get; set; }
        public bool fullyExited { get; set; }
        public bool reentered { get; set; }
        public Camera enterEventCamera => pointerCurrentRaycast.module?.eventCamera;
        public Camera pressEventCamera => pointerPressRaycast.module?.eventCamera;
        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
        public bool IsScrolling() => scrollDelta.sqrMagnitude > 0f;
        public override string ToString() => $"<b>Position</b>: {position}\n<b>delta</b>: {delta}\n<b>eligibleForClick</b>: {eligibleForClick}\n<b>pointerEnter</b>: {pointerEnter}\n<b>pointerPress</b>: {pointerPress}";
    }
    [Flags] public enum PenStatus { None = 0, Contact = 1, Barrel = 2, Inverted = 4, Eraser = 8 }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnValidate() { }
        protected virtual void Reset() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnBeforeTransformParentChanged() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnDidApplyAnimationProperties() { }
        protected virtual void OnCanvasGroupChanged() { }
        protected virtual void OnCanvasHierarchyChanged() { }
        public bool IsDestroyed() => this == null;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();
        internal static List<BaseRaycaster> All => all;
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        public BaseRaycaster rootRaycaster => this;
        protected override void OnEnable() { base.OnEnable(); all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }
    }
    public class PhysicsRaycaster : BaseRaycaster
    {
        public override Camera eventCamera => GetComponent<Camera>() ?? Camera.main;
        public LayerMask eventMask { get; set; } = -1;
        public int maxRayIntersections { get; set; }
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cam = eventCamera; if (cam == null) return;
            foreach (var h in Physics.RaycastAll(cam.ScreenPointToRay(eventData.position), cam.farClipPlane, eventMask))
                resultAppendList.Add(new RaycastResult { gameObject = h.collider.gameObject, module = this, distance = h.distance, worldPosition = h.point, worldNormal = h.normal, screenPosition = eventData.position });
        }
    }

    public abstract class BaseInput : UIBehaviour
    {
        public virtual string compositionString => Input.compositionString;
        public virtual IMECompositionMode imeCompositionMode { get => Input.imeCompositionMode; set => Input.imeCompositionMode = value; }
        public virtual Vector2 compositionCursorPos { get => Input.compositionCursorPos; set => Input.compositionCursorPos = value; }
        public virtual bool mousePresent => Input.mousePresent;
        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);
        public virtual Vector2 mousePosition => Input.mousePosition;
        public virtual Vector2 mouseScrollDelta => Input.mouseScrollDelta;
        public virtual bool touchSupported => Input.touchSupported;
        public virtual int touchCount => Input.touchCount;
        public virtual Touch GetTouch(int index) => Input.GetTouch(index);
        public virtual float GetAxisRaw(string axisName) => Input.GetAxisRaw(axisName);
        public virtual bool GetButtonDown(string buttonName) => Input.GetButtonDown(buttonName);
    }
    public abstract class BaseInputModule : UIBehaviour
    {
        protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        BaseInput m_Input;
        public BaseInput input => m_Input ?? (m_Input = GetComponent<BaseInput>() ?? gameObject.AddComponent<DefaultBaseInput>());
        public BaseInput inputOverride { get => m_Input; set => m_Input = value; }
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
        public virtual bool IsPointerOverGameObject(int pointerId) => false;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void DeactivateModule() { }
        public virtual void ActivateModule() { }
        public virtual void UpdateModule() { }
        public virtual bool IsModuleSupported() => true;
        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates) { foreach (var c in candidates) if (c.gameObject != null) return c; return new RaycastResult(); }
        protected static MoveDirection DetermineMoveDirection(float x, float y) => DetermineMoveDirection(x, y, 0.6f);
        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone) { if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None; if (Math.Abs(x) > Math.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left; return y > 0 ? MoveDirection.Up : MoveDirection.Down; }
        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2) { if (g1 == null || g2 == null) return null; for (var t1 = g1.transform; t1 != null; t1 = t1.parent) for (var t2 = g2.transform; t2 != null; t2 = t2.parent) if (t1 == t2) return t1.gameObject; return null; }
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (currentPointerData.pointerEnter == newEnterTarget) return;
            if (currentPointerData.pointerEnter != null) { ExecuteEvents.ExecuteHierarchy(currentPointerData.pointerEnter, currentPointerData, ExecuteEvents.pointerExitHandler); currentPointerData.hovered.Clear(); }
            currentPointerData.pointerEnter = newEnterTarget;
            if (newEnterTarget != null) { ExecuteEvents.ExecuteHierarchy(newEnterTarget, currentPointerData, ExecuteEvents.pointerEnterHandler); for (var t = newEnterTarget.transform; t != null; t = t.parent) currentPointerData.hovered.Add(t.gameObject); }
        }
        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone) => new AxisEventData(eventSystem) { moveVector = new Vector2(x, y), moveDir = DetermineMoveDirection(x, y, moveDeadZone) };
        protected virtual BaseEventData GetBaseEventData() => new BaseEventData(eventSystem);
    }
    class DefaultBaseInput : BaseInput { }
    public abstract class PointerInputModule : BaseInputModule
    {
        public const int kMouseLeftId = -1, kMouseRightId = -2, kMouseMiddleId = -3, kFakeTouchesId = -4;
        protected Dictionary<int, PointerEventData> m_PointerData = new Dictionary<int, PointerEventData>();
        protected bool GetPointerData(int id, out PointerEventData data, bool create)
        {
            if (!m_PointerData.TryGetValue(id, out data) && create) { data = new PointerEventData(eventSystem) { pointerId = id }; m_PointerData.Add(id, data); return true; }
            return false;
        }
        protected PointerEventData GetLastPointerEventData(int id) { GetPointerData(id, out var d, false); return d; }
        public override bool IsPointerOverGameObject(int pointerId) { var d = GetLastPointerEventData(pointerId); return d?.pointerEnter != null; }
        protected void ClearSelection() { eventSystem?.SetSelectedGameObject(null, GetBaseEventData()); }
        protected void DeselectIfSelectionChanged(GameObject currentOverGo, BaseEventData pointerEvent) { var h = ExecuteEvents.GetEventHandler<ISelectHandler>(currentOverGo); if (h != eventSystem.currentSelectedGameObject) eventSystem.SetSelectedGameObject(null, pointerEvent); }
    }
    public class StandaloneInputModule : PointerInputModule
    {
        public string horizontalAxis { get; set; } = "Horizontal";
        public string verticalAxis { get; set; } = "Vertical";
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";
        public float inputActionsPerSecond { get; set; } = 10f;
        public float repeatDelay { get; set; } = 0.5f;
        public bool forceModuleActive { get; set; }
        public override void Process() { }
    }
    public class TouchInputModule : PointerInputModule { public override void Process() { } }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        static EventSystem sceneSystem;
        /// <summary>The scene's event system (a scene's object: made when first asked for), or the one made current.</summary>
        public static EventSystem current
        {
            get
            {
                if (sceneSystem == null && systems.Count == 0) { sceneSystem = new GameObject("EventSystem").AddComponent<EventSystem>(); if (!systems.Contains(sceneSystem)) systems.Add(sceneSystem); }
                return systems.Count > 0 ? systems[0] : null;
            }
            set { if (value != null) { systems.Remove(value); systems.Insert(0, value); } }
        }
        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public GameObject lastSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }
        public bool isFocused => true;
        /// <summary>The project's UGUI patch: a field focused outside uGUI (the viewer's own text controls) reports through this.</summary>
        public static event Func<bool> IsExternalInputFieldFocusedCallback;
        /// <summary>The project's UGUI patch: the selected object's input field has focus, or an external one has.</summary>
        public bool IsInputFieldFocused => currentSelectedGameObject != null && currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>() is UnityEngine.UI.InputField f && f.isFocused
            || (IsExternalInputFieldFocusedCallback?.GetInvocationList().Any(d => ((Func<bool>)d)()) ?? false);
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        protected override void OnEnable() { base.OnEnable(); if (!systems.Contains(this)) systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(currentSelectedGameObject, pointer, ExecuteEvents.deselectHandler);
            lastSelectedGameObject = currentSelectedGameObject; currentSelectedGameObject = selected;
            ExecuteEvents.Execute(currentSelectedGameObject, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in BaseRaycaster.All.ToArray()) if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) => a.module != b.module ? b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority) : a.depth != b.depth ? b.depth.CompareTo(a.depth) : a.distance.CompareTo(b.distance));
        }
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(PointerInputModule.kMouseLeftId);
        public bool IsPointerOverGameObject(int pointerId) => currentInputModule != null && currentInputModule.IsPointerOverGameObject(pointerId);
        public void UpdateModules() { }
        protected virtual void Update() { var m = currentInputModule; if (m != null && m.ShouldActivateModule()) m.Process(); }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static T ValidateEventData<T>(BaseEventData data) where T : class => data as T ?? throw new ArgumentException($"Invalid type: {data.GetType()} passed to event expecting {typeof(T)}");
        public static EventFunction<IPointerMoveHandler> pointerMoveHandler { get; } = (h, d) => h.OnPointerMove(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDropHandler> dropHandler { get; } = (h, d) => h.OnDrop(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);
        public static EventFunction<ICancelHandler> cancelHandler { get; } = (h, d) => h.OnCancel(d);
        static IEnumerable<T> Handlers<T>(GameObject target) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) yield break;
            foreach (var c in target.GetComponents<Component>()) if (c is T t && (!(c is Behaviour b) || b.isActiveAndEnabled)) yield return t;
        }
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var any = false;
            foreach (var h in Handlers<T>(target).ToArray()) { try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); } any = true; }
            return any;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root?.transform; t != null; t = t.parent) if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Any();
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root?.transform; t != null; t = t.parent) if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IScrollHandler
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }
        public class Entry { public EventTriggerType eventID = EventTriggerType.PointerClick; public TriggerEvent callback = new TriggerEvent(); }
        public List<Entry> triggers { get; set; } = new List<Entry>();
        void Fire(EventTriggerType id, BaseEventData d) { foreach (var e in triggers) if (e.eventID == id) e.callback.Invoke(d); }
        public virtual void OnPointerEnter(PointerEventData d) => Fire(EventTriggerType.PointerEnter, d);
        public virtual void OnPointerExit(PointerEventData d) => Fire(EventTriggerType.PointerExit, d);
        public virtual void OnPointerDown(PointerEventData d) => Fire(EventTriggerType.PointerDown, d);
        public virtual void OnPointerUp(PointerEventData d) => Fire(EventTriggerType.PointerUp, d);
        public virtual void OnPointerClick(PointerEventData d) => Fire(EventTriggerType.PointerClick, d);
        public virtual void OnBeginDrag(PointerEventData d) => Fire(EventTriggerType.BeginDrag, d);
        public virtual void OnDrag(PointerEventData d) => Fire(EventTriggerType.Drag, d);
        public virtual void OnEndDrag(PointerEventData d) => Fire(EventTriggerType.EndDrag, d);
        public virtual void OnDrop(PointerEventData d) => Fire(EventTriggerType.Drop, d);
        public virtual void OnScroll(PointerEventData d) => Fire(EventTriggerType.Scroll, d);
    }
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel }

    /// <summary>The project's UGUI patch: whether an object is shown (active in the hierarchy; a component also enabled).</summary>
    public static class UIHelper
    {
        public static bool IsVisible(Transform transform) => transform != null && transform.gameObject.activeInHierarchy;
        public static bool IsVisible(UIBehaviour element) => element != null && element.IsActive();
        public static bool IsVisible(Canvas canvas) => canvas != null && canvas.isActiveAndEnabled;
        /// <summary>The object's path in the scene tree: its parents' names and its own, joined by '/'.</summary>
        public static string FullName(Component element) => element == null ? "null" : FullName(element.transform);
        public static string FullName(Transform element) => element == null ? "null" : element.parent == null ? element.name : FullName(element.parent) + "/" + element.name;
    }
}
