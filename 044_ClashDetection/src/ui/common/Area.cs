/*
 * Turns raw IMGUI events into hotkey, click, double-click, external-click and mouse-up callbacks
 * for a container area, and tracks whether the area can be interacted with. Each draw pass runs
 * customDraw, which filters the current event for this area's control Id and hands it to
 * EventDispatcher. The dispatcher does not raise click callbacks itself; it queues key presses
 * with HotkeysController and mouse presses and releases with LayoutManager. ProcessEvent handles
 * queued events (HotKeyWrapper forwards to it), takes hot control and routes to ProcessKeyDown or
 * ProcessClick. Passive and Blocked together make up Active, and Active is pushed down to child
 * Areas as their Blocked flag.
 */
using System;
using System.Linq;
using aux;
using iGUI;
using Localization;
using UnityEngine;
using UnityEngine.Pool;

namespace ui.common {
    public partial class Area : iGUICustomContainer, ui6.IInteractable {
        /// <summary>
        /// Random per-instance seed for GUIUtility.GetControlID, set in Awake before the Id is
        /// generated.
        /// </summary>
        protected int hint;

        /// <summary>
        /// The new value is stored even when it is zero or negative, but IdChanged fires only for
        /// positive values; for example -1 to 5 raises (-1, 5), while 5 to 0 raises nothing.
        /// </summary>
        public virtual int Id {
            get => _id;
            protected set {
                if (_id == value)
                    return;

                var oldValue = _id;
                _id = value;

                if (_id <= 0)
                    return;

                IdChanged?.Invoke(oldValue, value);
            }
        }
        
        public event Action<int /*oldValue*/, int /*newValue*/> IdChanged;
        
        /// <summary>
        /// Starts at -1 so the first positive Id assigned in Awake always differs and raises
        /// IdChanged.
        /// </summary>
        int _id = -1;

        string _fullName;

        /// <summary>
        /// Computed lazily and cached; it is recomputed only while the cached string is null or
        /// empty.
        /// </summary>
        public string FullName {
            get {
                if (string.IsNullOrEmpty(_fullName)) {
                    _fullName = UnityHelpersShared.FullName(this);
                }
                return _fullName;
            }
        }
        
        /// <summary>
        /// Shared by all Areas, so only the first Area to run Start hooks the static OnAfterDraw
        /// into its root's after-draw callback.
        /// </summary>
        static bool subscribed;
        
        public bool Visible => this.IsVisible();

        public bool IsHotControl => FocusManager.Instance.HotControl == Id;

        [SerializeField] public KeyCode hotKey;

        [SerializeField] protected KeyCode alternativelyHotKey;
        [SerializeField] protected EventModifiers[] modifierKeys;
        [SerializeField] protected EventModifiers[] alternativelyModifierKeys;

        /// <summary>
        /// Asks IMGUI for a control ID keyed by the random hint, so each area gets its own ID in
        /// the event filtering done by customDraw.
        /// </summary>
        protected virtual int GenerateId() {
            var focusType = !IsClicksHandlerPresent && !isModal
                ? FocusType.Passive
                : FocusType.Passive;

            return GUIUtility.GetControlID(hint, focusType);
        }

        [SerializeField] bool _passive;
        bool _blocked;

        Vector2 elementPositionOnMouseDown = Vector2.zero; // In absolute positions

        [SerializeField] bool clipChildren;
        [SerializeField] bool isModal;
        [SerializeField] bool ProccessCkickOnMouseDown;
        
        /// <summary>
        /// Logs the static message once per frame after drawing, then empties it so the next frame
        /// logs only newly added text.
        /// </summary>
        static void OnAfterDraw(iGUIElement caller) {
            if (string.IsNullOrEmpty(message)) {
                return;
            }

            Debug.LogWarning(string.Format("----------------------------------------- / frame: {0}\n{1}", Time.frameCount,
                message));
            message = string.Empty;
        }

        protected virtual void Awake() {
            // Pushes this Area's Active state down to child Areas as their Blocked flag. Items
            // that are not Areas are skipped and the walk goes on to the later items.
            changeAccessibilityCallback += active => {
                items.All(element => {
                    var asArea = element as Area;
                    if (asArea == null) {
                        return true;
                    }

                    asArea.Blocked = !Active;
                    return true;
                });
            };

            // The hint must exist before GenerateId runs, since the control ID is keyed by it.
            hint = Guid.NewGuid().GetHashCode();
            Id = GenerateId();
        }

        protected virtual void Start() {
            if (subscribed == false) {
                root.afterDrawCallback += OnAfterDraw;
                subscribed = true;
            }
        }

        protected virtual void OnDestroy() {
        }

        /// <summary>
        /// Builds a text such as "Control+S, F5" from hotKey with modifierKeys [Control] and
        /// alternativelyHotKey F5 with no modifiers; a key set to None contributes nothing, and the
        /// separator appears only when both keys are set.
        /// </summary>
        public string GetHotKeysString() {
            var commonKeyString = string.Empty;
            if (hotKey != KeyCode.None) {
                foreach (var mod in modifierKeys) {
                    commonKeyString += mod + "+";
                }

                commonKeyString += hotKey;
            }

            if (alternativelyHotKey != KeyCode.None) {
                if (!string.IsNullOrEmpty(commonKeyString))
                    commonKeyString += ", ";
                foreach (var mod in alternativelyModifierKeys) {
                    commonKeyString += mod + "+";
                }

                commonKeyString += alternativelyHotKey;
            }

            return commonKeyString;
        }

        public void RemoveHotkeys() {
            hotKey = KeyCode.None;
            alternativelyHotKey = KeyCode.None;
            modifierKeys = new EventModifiers[0];
            alternativelyModifierKeys = new EventModifiers[0];
        }

        /// <summary>
        /// Decides whether the pressed modifiers match either configured combination; the keyCode
        /// argument is not read, and the key is taken from the current event e.
        /// </summary>
        bool ModifierActive(EventModifiers activeModifiers, KeyCode keyCode) {
            if (activeModifiers.HasInt(EventModifiers.FunctionKey)) {
                activeModifiers = activeModifiers.RemoveInt(EventModifiers.FunctionKey);
            }

            var mods = modifierKeys;
            var altMods = alternativelyModifierKeys;

            // An empty modifier list becomes a one-element array holding the default (no
            // modifier), because GenerateKeyFromList reads mods[0] and would fail on an empty
            // array.
            if (modifierKeys.Count() == 0) {
                mods = new EventModifiers[1];
            }

            if (alternativelyModifierKeys.Count() == 0) {
                altMods = new EventModifiers[1];
            }

            var generatedModifier = GenerateKeyFromList(mods);
            var generatedAltModifier = GenerateKeyFromList(altMods);

            // Command is stripped from the configured combinations, as FunctionKey was stripped
            // from the active modifiers above, so neither flag takes part in the comparison.
            if (generatedModifier.HasInt(EventModifiers.Command)) {
                generatedModifier = generatedModifier.RemoveInt(EventModifiers.Command);
            }

            if (generatedAltModifier.HasInt(EventModifiers.Command)) {
                generatedAltModifier = generatedAltModifier.RemoveInt(EventModifiers.Command);
            }

            if ((generatedModifier.IsInt(activeModifiers) && hotKey == e.keyCode
                 || (generatedAltModifier.IsInt(activeModifiers) && alternativelyHotKey == e.keyCode)))
                return true;

            return false;
        }

        /// <summary>
        /// ORs all flags together, e.g. [Shift, Control] gives Shift|Control; the array must hold
        /// at least one element.
        /// </summary>
        EventModifiers GenerateKeyFromList(EventModifiers[] mods) {
            var key = mods[0];

            if (mods.Count() > 1) {
                for (int i = 1; i < mods.Count(); i++) {
                    var currentKey = mods[i];

                    key = (EventModifiers) ((int) key | (int) currentKey);
                }
            }

            return key;
        }

        public virtual bool Interactable {
            get => !Passive;
            set => Passive = !value;
        }

        /// <summary>
        /// Setting true always raises changeAccessibilityCallback, since Active is then false;
        /// setting false raises it only if the area becomes Active, that is, when it is not also
        /// Blocked.
        /// </summary>
        public virtual bool Passive {
            private get => _passive;
            set {
                if (_passive == value)
                    return;

                _passive = value;
                if (Active == !value) {
                    changeAccessibilityCallback?.Invoke(Active);
                }
            }
        }

        /// <summary>
        /// Same notification rule as Passive: setting true always notifies, and setting false
        /// notifies only when Passive is also false.
        /// </summary>
        public virtual bool Blocked {
            private get => _blocked;
            set {
                if (_blocked == value)
                    return;
                
                _blocked = value;
                if (Active == !value) {
                    changeAccessibilityCallback?.Invoke(Active);
                }
            }
        }
        
        public virtual bool Active => !Passive && !Blocked;
        
        /// <summary>
        /// Groups opened here are closed in afterDrawItems, so clipChildren must not change between
        /// the two calls or BeginGroup and EndGroup will not match.
        /// </summary>
        protected override void beforeDrawItems() {
            if (clipChildren) {
                GUI.BeginGroup(rect);
            }
            customDraw();
        }

        protected override void afterDrawItems() {
            if (clipChildren) {
                GUI.EndGroup();
            }
        }

        void customDraw() {
            var ev = e;
            
            // When input is globally ignored, every event other than repaint, layout or an already
            // used one is consumed, even for areas that are not visible.
            if (UIHelper.IgnoreInput && ev.type != EventType.Repaint && ev.type != EventType.Layout &&
                ev.type != EventType.Used) {
                ev.Use(); // Do not intercept mouse clicks by trigger invisible ui
            }

            if (!Visible)
                return;

            var eventTypeForControl = ev.GetTypeForControl(Id);

            // Repaint is dispatched even when the area is inactive; input events reach the
            // dispatcher only while Active.
            if (eventTypeForControl == EventType.Repaint || Active) {
                EventDispatcher(eventTypeForControl, ev);
            }
        }

        [ContextMenu("RefreshRect")]
        public override void refreshRect() {
            // Listeners see OnRectWillRefresh before the own rect is recomputed and child items
            // are refetched and reinitialised, and OnRectDidRefresh only after all of it, so sizes
            // read in OnRectDidRefresh are the new ones.
            OnRectWillRefresh?.Invoke();
            refreshRectSelf();
            base.fetchItems(ignoreDisabledElements);
            beforeInitItems();
            initItems();
            afterInit();
            afterInitItems();
            afterInit();
            OnRectDidRefresh?.Invoke();
        }

        public event Action OnRectWillRefresh; 
        public event Action OnRectDidRefresh;
        
        public void refreshRectSelf() {
            rect = generateRect(containerRect, positionAndSize);
            m_center = getRectCenter(rect);
            // Without a root the scale falls back to 1, so scaled and unscaled rects are equal.
            float scale_ = root != null ? root.dpiScale : 1.0f;
            scaledRect = iGUIUtil.scaleRect(rect, Vector2.zero, scale_);
            scaledCenter = iGUIUtil.scalePoint(m_center, Vector2.zero, scale_);
            // For a non-static rect the center is rescaled around a parent rect shifted by the
            // scaled offset divided by the DPI scale, instead of around the origin.
            if (!isRectStatic) {
                Vector2 diffScaled =
                    iGUIUtil.scalePoint(getXYDiff(false), Vector2.zero, scale_);
                Rect containerRectParent_ = root.containerRect;
                containerRectParent_.x = -diffScaled.x / root.dpiScale;
                containerRectParent_.y = -diffScaled.y / root.dpiScale;
                scaledCenter = iGUIUtil.scalePoint(m_center, getRectCenter(containerRectParent_), scale_);
            }
        }

        [HideInInspector] public event Action clickCallback;

        public void FireOnClick() {
            clickCallback?.Invoke();
        }
        
        public void RemoveClickListeners() {
            clickCallback = null;
        }

        [HideInInspector] public event Action<EventWrapper> clickCallbackWithDetails;
        public void FireOnClickWithDetails(EventWrapper e) {
            clickCallbackWithDetails?.Invoke(e);
        }

        [HideInInspector] public event Action doubleClickCallback;

        public void FireOnDoubleClick() {
            doubleClickCallback?.Invoke();
        }

        /// <summary>
        /// True when any of the three click events has a subscriber; the dispatcher queues mouse
        /// and hotkey events only when this holds or the area is modal.
        /// </summary>
        protected bool IsClicksHandlerPresent => clickCallback != null || doubleClickCallback != null ||
                                                 clickCallbackWithDetails != null;

        [HideInInspector] public event Action OnExternalClick;

        protected void FireOnExternalClick() {
            OnExternalClick?.Invoke();
        }

        [HideInInspector] public event Action<bool /*Active*/> changeAccessibilityCallback;
        [HideInInspector] public event Action onHot;
        [HideInInspector] public event Action onMouseUp;
        
        Vector2 downEventMousePosition = Vector2.zero;
        
        /// <summary>
        /// A release farther than 30 pixels from the press counts as a swipe, e.g. press at
        /// (100,100) and release at (100,140) gives 40; the stored press position is reset either
        /// way.
        /// </summary>
        bool IsGestureSwipePresent(Event currentEvent) {
            var result = Vector2.Distance(downEventMousePosition, currentEvent.mousePosition) > (30);
            downEventMousePosition = Vector2.zero;
            return result;
        }

        /// <summary>
        /// On touch input a double click means the touch reports a tap count of 2; otherwise the
        /// time since lastClickTime is compared with clickBetweenTime.
        /// </summary>
        bool IsDoubleClick(float lastClickTime) {
            if (Input.touchCount >= 1 && !Win7TouchInput.IsExist) {
                if (!iGUIHelper.Touch(out var touch))
                    return false;
                
                return touch.Value.tapCount == 2;
            }

            // If this app is not android application, just check the time is between clicks.
            return Time.realtimeSinceStartup - lastClickTime < clickBetweenTime;
        }

        public virtual bool IsMouseOver {
            get {
                if (container == null) {
                    return false;
                }

                return getAbsoluteRect().Contains(aux.UnityHelpersShared.Ui3ScreenMousePosition);
            }
        }

        float lastClickTime;
        const float clickBetweenTime = 0.3f;
        /// <summary>
        /// Shared across all Areas: reset on each mouse down and set by ProcessClick, so a mouse-up
        /// can tell that some area already handled a click since the last press.
        /// </summary>
        static bool WasClickProcessed;

        protected virtual void EventDispatcher(EventType eventTypeForControl, Event currentEvent) {
            Vector2 mousePos = currentEvent.mousePosition;
            var mouseOnControl = rect.Contains(mousePos);
            switch (eventTypeForControl) {
                case EventType.KeyDown:
                    // A hotkey is queued only if the key matches either configured key, the area
                    // is Active with a click handler, no input field has focus, and the modifiers
                    // match.
                    if (currentEvent.keyCode != KeyCode.None && IsClicksHandlerPresent && Active &&
                        (hotKey == currentEvent.keyCode || alternativelyHotKey == currentEvent.keyCode) &&
                        !UIHelperShared.IsSomeInputFieldFocused && ModifierActive(currentEvent.modifiers, currentEvent.keyCode)) {
                        HotkeysController.Instance.QueueAction(new HotKeyWrapper(this, currentEvent.keyCode),
                            new EventWrapper(currentEvent));
                    }

                    break;

                case EventType.MouseDown:
                {
                    WasClickProcessed = false;
                    if (!Active || ignoreMouseOver) {
                        break;
                    }
                    
                    // A press outside the rect is reported as an external click, which ComboBox
                    // uses to collapse its list.
                    if (!mouseOnControl) {
                        FireOnExternalClick();
                    }

                    if (IsClicksHandlerPresent || isModal) {
                        // The absolute position is remembered so ProcessEvent can drop a click if
                        // the area moved between press and release.
                        elementPositionOnMouseDown = this.getAbsoluteRect().position;

                        if (mouseOnControl) {
                            downEventMousePosition = mousePos;
                            LayoutManager.Instance.QueueEvent(this, new EventWrapper(currentEvent));
                        }
                    }
                    break;
                }
                case EventType.MouseUp:
                {
                    if (!Active || ignoreMouseOver) {
                        break;
                    }

                    // onMouseUp fires for the hot control even when released outside, and for any
                    // release over the rect.
                    if (onMouseUp != null && (FocusManager.Instance.HotControl == Id || mouseOnControl)) {
                        onMouseUp.Invoke();
                    }

                    // Releasing outside drops hot control and skips click queueing, so dragging
                    // off an area cancels its click.
                    if (FocusManager.Instance.HotControl == Id && !mouseOnControl) {
                        FocusManager.Instance.HotControl = 0;
                    }

                    if (!mouseOnControl) {
                        downEventMousePosition = Vector2.zero;
                        break;
                    }
                    
                    // reproduce:
                    // 1. open Vim
                    // 2. rapidly double click some tool i.e. set's transparent
                    // 3. it immediately opens another project ! ! !
                    var isDoubleClickUnityReportedMouseDownAfterMouseUp = WasClickProcessed;
                    // A release is queued as a click only when clicks are not handled on press, no
                    // click was processed since the last press, and the press started inside the
                    // rect.
                    if (!ProccessCkickOnMouseDown && !isDoubleClickUnityReportedMouseDownAfterMouseUp && rect.Contains(downEventMousePosition) &&
                        (IsClicksHandlerPresent || isModal)) {
                        LayoutManager.Instance.QueueEvent(this, new EventWrapper(currentEvent));
                    }

                    break;
                }
                case EventType.Ignore:
                {
                    // Covers a mouse-down that GetTypeForControl reports as Ignore for this Id, so
                    // a press outside still counts as an external click.
                    if (Active && !ignoreMouseOver && currentEvent.rawType == EventType.MouseDown &&
                        !mouseOnControl) {
                        FireOnExternalClick();
                    }

                    break;
                }
            }
        }

        public virtual void ProcessEvent(EventWrapper current) {
            var eventType = current.Type;
            switch (eventType) {
                case EventType.KeyDown:
                    ProcessKeyDown(current);
                    break;
                case EventType.MouseDown:
                    // Taking hot control here makes IsHotControl true and lets the later mouse-up
                    // reach this area even when released outside.
                    FocusManager.Instance.HotControl = Id;
                    if (ProccessCkickOnMouseDown) {
                        ProcessClick(current);
                    }
                    else {
                        onHot?.Invoke();
                    }

                    break;
                case EventType.MouseUp:
                    var absPos = getAbsoluteRect().position;
                    if (!Mathf.Approximately(elementPositionOnMouseDown.x, absPos.x) ||
                        !Mathf.Approximately(elementPositionOnMouseDown.y, absPos.y)) {
                        break; // Avoid click generation if element's rect has been changed during last frame
                    }

                    ProcessClick(current);

                    break;
            }
        }

        /// <summary>
        /// Sets lastClickTime, so a mouse click within 0.3 s of a hotkey press counts as a double
        /// click; the detailed callback fires only when no plain click handler exists.
        /// </summary>
        protected virtual bool ProcessKeyDown(EventWrapper currentEvent) {
            lastClickTime = Time.realtimeSinceStartup;

            if (clickCallback != null) {
                clickCallback.Invoke();
                return true;
            }

            clickCallbackWithDetails?.Invoke(currentEvent);

            return true;
        }

        static bool AreModifiersPresent(EventModifiers activeModifiers) {
            return activeModifiers.HasInt(EventModifiers.Alt) || activeModifiers.HasInt(EventModifiers.Shift) ||
                   activeModifiers.HasInt(EventModifiers.Command) || activeModifiers.HasInt(EventModifiers.Control);
        }

        /// <summary>
        /// A double click resets lastClickTime to 0 so a third click does not chain; for clicks at
        /// 1.0 s and 1.2 s the second is double, and one at 1.4 s is single again. Clicks with Alt,
        /// Shift, Command or Control go to the detailed callback instead of the plain one.
        /// </summary>
        protected virtual bool ProcessClick(EventWrapper currentEvent) {
            WasClickProcessed = true;
            
            if (Input.touchCount > 0 && IsGestureSwipePresent(currentEvent.Raw)) {
                return false;
            }

            var isDouble = IsDoubleClick(lastClickTime);

            lastClickTime = isDouble ? 0 : Time.realtimeSinceStartup;

            if (isDouble) {
                doubleClickCallback?.Invoke();
                return true;
            }

            if (AreModifiersPresent(currentEvent.Modifiers)) {
                clickCallbackWithDetails?.Invoke(currentEvent);
                return true;
            }

            clickCallback?.Invoke();

            return true;
        }

        partial class HotKeyWrapper : IHotKeyAction {
            /// <summary>
            /// Queued with HotkeysController; Invoke sends the event back to this Area's
            /// ProcessEvent, which routes KeyDown to ProcessKeyDown.
            /// </summary>
            readonly Area holder;

            public KeyCode keyDown { get; private set; }

            public HotKeyWrapper(Area holder, KeyCode keyDown) {
                this.holder = holder;
                this.keyDown = keyDown;
            }

            public void Invoke(EventWrapper e) {
                holder.ProcessEvent(e);
            }

            public override string ToString() {
                return string.Format("name: {0}, priority: {1}", holder.FullName, Priority);
            }
        }

        /// <summary>
        /// Text written here is logged and cleared by OnAfterDraw after the next draw.
        /// </summary>
        static string message = string.Empty;
    }
}
