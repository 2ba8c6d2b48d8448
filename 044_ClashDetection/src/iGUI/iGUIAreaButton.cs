/*
 * Implements a clickable immediate-mode GUI area with single and double click detection.
 * customDraw handles the raw mouse events. By default a click needs a mouse down and a mouse up on
 * the same control id. The button's absolute position must also be unchanged between the two
 * events. ProcessClick then chooses between a single and a double click. For mouse input it uses
 * the time since the last click. For touch input it uses the tap count. For each click it raises
 * the named event, then the callback, then the configured actions, in that order. The Passive flag
 * blocks new presses and fires callbacks when it changes.
 */
using System.Collections.Generic;
using aux;
using input2;
using ui.common;
using UnityEngine;

namespace iGUI
    {

    public class iGUIAreaButton : iGUICustomElement
    {
        /// <summary>
        /// Computed once in the static constructor and passed as the hint to
        /// GUIUtility.GetControlID.
        /// </summary>
        private static int hash;
        /// <summary>
        /// Unity assigns control ids by call order within each GUI event pass, so the id is fetched
        /// again in every customDraw call.
        /// </summary>
        protected int id;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback onBecomePassiveCallback;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback onActivatedCallback;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback onHot;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback onMouseUp;
        [SerializeField]
        protected bool _passive;
        public iGUIAction[] onClick;
        public iGUIAction[] onDoubleClick;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback clickCallback;
        [System.NonSerialized, HideInInspector]
        public iGUIEventCallback doubleClickCallback;
        public GUIStyle style;
        public KeyCode hotKey;
        /// <summary>
        /// Maximum gap in seconds, measured with realtimeSinceStartup, for two mouse clicks to
        /// count as a double click.
        /// </summary>
        float clickBetweenTime = 0.3f;
        private float lastClickTime = 0;
        /// <summary>
        /// Absolute position of the button at mouse down. It is compared at mouse up so that a
        /// button that moved in between does not register a click.
        /// </summary>
        private Vector2 lastClickRectPost = Vector2.zero;

        /// <summary>
        /// When set, a click fires on mouse down and no hot control is taken, so the mouse-up
        /// branch never runs for that press.
        /// </summary>
        public bool ProccessCkickOnMouseDown;

        static iGUIAreaButton()
        {
            // precalc hash
            hash = "iGUIAreaButton".GetHashCode();
        }

        protected virtual void Awake()
        {
            id = GUIUtility.GetControlID(hash, FocusType.Passive);
        }

        private bool IsMouseOver {
            get {
                return iGUIRoot.mouseOverElement == this;
            }
        }

        protected override void afterInit()
        {
            base.initActions(onClick);
            initActions(onDoubleClick);
        }

        public override List<string> getEventNames()
        {
            List<string> names = base.getEventNames();
            names.Add("Click");
            names.Add("DoubleClick");
            return eventNames;
        }

        public override void onCreate()
        {
            base.onCreate();

            style = iGUIElement.getCopyStyle("button");
        }

        public bool Passive {
            get {
                return _passive;
            }
            // Setting the same value returns early, so the callbacks fire only on a real change.
            set {
                if (_passive == value)
                {
                    return;
                }

                _passive = value;
                if (_passive)
                {
                    if (onBecomePassiveCallback != null)
                    {
                        onBecomePassiveCallback(this);
                    }
                } else
                {
                    if (onActivatedCallback != null)
                    {
                        onActivatedCallback(this);
                    }
                }
            }
        }

        private bool Active {
            get {
                return !_passive;
            }
        }

        protected override void customDraw()
        {
            // recalc id?
            id = GUIUtility.GetControlID(hash, FocusType.Passive);

            // rect param
            var evType = e.GetTypeForControl(id);
            // The mouse position and the rect are compared in the same GUI coordinates, and the
            // result gates both the press and the release.
            var pos = e.mousePosition;
            var cont = rect.Contains(pos);

            switch (evType)
            {
                //mouse down
                case EventType.MouseDown:
                    // A press counts only on an active button, when mouse-over is not ignored and
                    // the pointer is inside the rect.
                    if (Active && !ignoreMouseOver && cont){
                        if(ProccessCkickOnMouseDown) {
                            FocusManager.Instance.HotControl = 0;
                            ProcessClick();
                       } else {
                            lastClickRectPost = this.getAbsoluteRect().position;
                            // Taking the hot control lets the matching mouse up be recognized even
                            // if the release happens outside this rect.
                            FocusManager.Instance.HotControl = id;
                            if (onHot != null) onHot(this);
                        }
                       
                    }
                    break;

                case EventType.MouseUp:
                    // The hot control is released on every mouse up that belongs to this button,
                    // whether or not a click results.
                    if(FocusManager.Instance.HotControl == id){
                        FocusManager.Instance.HotControl = 0;
                        if(Active && cont) {
                            var newRectPos = this.getAbsoluteRect().position;
                            // use this condition cause, ethet there is no one frame pass after 
                            // layout changing: when mouse down position of button was different that
                            // mouse up position. Also it may change on GC invoking
                            if(Mathf.Approximately(lastClickRectPost.x, newRectPos.x) && Mathf.Approximately(lastClickRectPost.y, newRectPos.y)){
                                ProcessClick();
                            }
                        }
                        // onMouseUp fires for every release of a press on this button, including
                        // releases outside the rect or on a passive button.
                        if(onMouseUp != null)
                            onMouseUp(this);
                    }
                    break;
                case EventType.Repaint:
                    style.Draw(rect, label, id);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each click runs the named event, then the callback, then the action list, in that order.
        /// </summary>
        private void ProcessClick()
        {
            // Mouse-style timing is used when there is no touch, or when Win7TouchInput is present
            // even if touches exist.
            if (Input.touchCount < 1 || Win7TouchInput.IsExist){
                if (Time.realtimeSinceStartup - lastClickTime <= clickBetweenTime) {
                    // Resetting the time to -10 stops a third quick click from pairing with the
                    // second. Example: clicks at 1.0 and 1.2 form a double click; a click at 1.35
                    // gives 1.35-(-10) > 0.3, so it is a single click.
                    lastClickTime = -10;
                    executeEvent("DoubleClick");
                    
                    var handler = this.doubleClickCallback;
                    if (handler != null){
                        handler(this);
                    }
                    executeActions(onDoubleClick);
                } else {
                    executeEvent("Click");
                    
                    var handler = this.clickCallback;
                    if (handler != null){
                        handler(this);
                    }
                    executeActions(onClick);
                    lastClickTime = Time.realtimeSinceStartup;
                }
            } else {
                Touch? touch;
                // If no touch can be read, control falls through to the double-click branch below.
                if (iGUIHelper.Touch(out touch))
                {
                    // Any tap count other than 2 is a single click. A count of 2 falls through to
                    // the double click.
                    if (touch.Value.tapCount != 2) {
                        executeEvent("Click");
                        
                        var handler = this.clickCallback;
                        if (handler != null){
                            handler(this);
                        }
                        executeActions(onClick);
                        return;
                    }
                }
                    executeEvent("DoubleClick");

                    var handlerD = this.doubleClickCallback;
                    if (handlerD != null){
                        handlerD(this);
                    }
                    executeActions(onDoubleClick);
            }
        }

    }
}
