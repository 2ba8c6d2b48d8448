/*
 * Custom immediate-mode button drawn by the iGUI element system, with hot-key, click and
 * double-click handling and a passive look. Awake and onCreate copy the configured backgrounds and
 * text colours into the GUI style, and the Passive and Blocked setters rerun UpdateStyle whenever
 * the value changes. customDraw routes key and mouse events to ProcessClick, which tells click
 * from double click by timing on mouse input or by tap count on touch, then fires the named event,
 * the callback and the configured actions.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class iGUIButtonExtended : iGUICustomElement
{
    public ButtonStyle styleData;

    public bool forceUpdateStyle;

    protected bool _passive = false;

    private bool _blocked = false;

    public iGUIAction[] onClick;

    // Вызывается при двойном клике системой.
    public iGUIAction[] onDoubleClick;

    [NonSerialized]
    [HideInInspector]
    public iGUIEventCallback clickCallback;

    [NonSerialized]
    [HideInInspector]
    public iGUIEventCallback doubleClickCallback;


    public GUIStyle style;
    public KeyCode hotKey;

    /// <summary>
    /// Per-type hash of the class name, passed to GetControlID to obtain this button's control id.
    /// </summary>
    private static int hash;
    protected int id;

    // Последнее время нажатия.
    private float lastClickTime;
    //  Время за которое 2 нажатия считаются за двойной клик.
    private float clickBetweenTime = 0.3f;

    public bool ProccessCkickOnMouseDown;

    protected virtual void Awake()
    {
        InitStyle(styleData);
        this.id = GUIUtility.GetControlID(iGUIButtonExtended.hash, FocusType.Passive);
    }

    /// <summary>
    /// Backgrounds are copied only when set in the style data, unless forceUpdateStyle lets null
    /// ones overwrite too; text colours are always copied.
    /// </summary>
    protected void InitStyle(ButtonStyle _styleData)
    {
        if (_styleData.normalBackground != null || forceUpdateStyle)
        {
            this.style.normal.background = _styleData.normalBackground;
        }
        if (_styleData.hoverBackground != null || forceUpdateStyle)
        {
            this.style.hover.background = _styleData.hoverBackground;
        }
        if (_styleData.activeBackground != null || forceUpdateStyle)
        {
            this.style.active.background = _styleData.activeBackground;
        }

        this.style.normal.textColor = _styleData.normalTextColor;
        this.style.hover.textColor = _styleData.hoverTextColor;
        this.style.active.textColor = _styleData.activeTextColor;
    }

    protected virtual void UpdateStyle()
    {
        UpdateStyle(styleData);
    }

    /// <summary>
    /// When Active, restores the regular style and sets passive to false. Otherwise the passive
    /// background and colour replace all three states if a passive background exists or
    /// forceUpdateStyle is set, and passive becomes true only when no passive background is given.
    /// </summary>
    protected void UpdateStyle(ButtonStyle _styleData)
    {
        if (Active)
        {
            InitStyle(_styleData);
            passive = false;
            return;
        }

        if (_styleData.passiveBackground != null || forceUpdateStyle)
        {
            this.style.normal.background = _styleData.passiveBackground;
            this.style.hover.background = _styleData.passiveBackground;
            this.style.active.background = _styleData.passiveBackground;
            this.style.normal.textColor = _styleData.passiveTextColor;
            this.style.hover.textColor = _styleData.passiveTextColor;
            this.style.active.textColor = _styleData.passiveTextColor;
        }
        passive = (_styleData.passiveBackground == null);
    }

    public bool Visible
    {
        get
        {
            return iGUIHelper.IsVisible(this);
        }
    }

    public bool Passive
    {
        set
        {
            if (_passive != value)
            {
                _passive = value;
                UpdateStyle();
            }
        }
        get
        {
            return _passive;
        }
    }

    public bool Blocked
    {
        set
        {
            if (_blocked != value)
            {
                _blocked = value;
                UpdateStyle();
            }
        }
        get
        {
            return _blocked;
        }
    }



    /// <summary>
    /// A blocked button counts as inactive even when not passive, so it ignores hot keys and mouse
    /// presses.
    /// </summary>
    private bool Active
    {
        get
        {
            return !_passive && !_blocked;
        }
    }

    static iGUIButtonExtended()
    {
        iGUIButtonExtended.hash = "iGUIButtonExtended".GetHashCode();
    }

    private bool IsMouseOver
    {
        get
        {
            return iGUIRoot.mouseOverElement == this;
        }
    }

    protected override void afterInit()
    {
        initActions(onClick);
        initActions(onDoubleClick);
    }

    public override List<string> getEventNames()
    {
        List<string> eventNames = base.getEventNames();
        eventNames.Add("Click");
        eventNames.Add("DoubleClick");
        return eventNames;
    }

    public override void onCreate()
    {
        base.onCreate();
        this.style = iGUIElement.getCopyStyle("button");
        InitStyle(styleData);
    }

    public override void refreshStyle()
    {
        UpdateStyle();
    }

    protected override void customDraw()
    {
        if (!Visible) return;

        var eventType = e.GetTypeForControl(this.id);
        var position = iGUIElement.e.mousePosition;
        var rect = this.rect;

        switch (eventType)
        {
            case EventType.KeyUp:
                // На нажатие горячей клавиши. Вызывается только если кнопка активна.
                if (Active && hotKey != KeyCode.None && hotKey == iGUIElement.e.keyCode)
                {
                    ProcessClick();
                }
                break;

            case EventType.MouseDown:
                // При нажатии кнопки проверяем что событие попало в Rect кнопки.
                if (Active == true && rect.Contains(position))
                {
                    if (ProccessCkickOnMouseDown)
                    {
                        FocusManager.Instance.HotControl = 0;
                        ProcessClick();
                    }
                    else
                    {
                        FocusManager.Instance.HotControl = this.id;
                    }
                }
                break;

            case EventType.MouseUp:
                // При отпускании кнопки проверяем что событие попало в Rect кнопки.
                if (FocusManager.Instance.HotControl != this.id)
                {
                    break;
                }
                FocusManager.Instance.HotControl = 0;
                if (Active == true && rect.Contains(position))
                {
                    ProcessClick();
                }
                break;

            case EventType.Repaint:
                // При отрисовке.
                style.Draw(rect, label, id);
                break;

            default:
                break;
        }
    }

    private void ProcessClick()
    {
        // Mouse input, or any input when Win7TouchInput exists, is judged by timing; other touch
        // input is judged by tap count.
        if ((Input.touchCount < 1) || Win7TouchInput.IsExist)
        {
            // Two clicks within 0.3 seconds make a double click. Example: clicks at 1.0 s and 1.2
            // s give Click then DoubleClick; lastClickTime is then set to -10, so a third click at
            // 1.35 s is 11.35 s apart and starts over as a single Click.
            if ((Time.realtimeSinceStartup - lastClickTime) <= clickBetweenTime)
            {
                lastClickTime = -10;
                executeEvent("DoubleClick");
                doubleClickCallback?.Invoke(this);
                executeActions(onDoubleClick);
            }
            else
            {
                executeEvent("Click");
                clickCallback?.Invoke(this);
                executeActions(onClick);
                lastClickTime = Time.realtimeSinceStartup;
            }
        }
        else
        {
            Touch? touch;
            // A tap whose tapCount is not 2 is a click; a second tap, or no touch returned by
            // iGUIHelper.Touch, counts as a double click.
            if (iGUIHelper.Touch(out touch) && touch.Value.tapCount != 2)
            {
                executeEvent("Click");
                clickCallback?.Invoke(this);
                executeActions(onClick);
            }
            else
            {
                executeEvent("DoubleClick");
                doubleClickCallback?.Invoke(this);
                executeActions(onDoubleClick);
            }
        }
        // Marks the GUI event as used so later controls in this pass ignore it.
        iGUIElement.e.Use();
    }
}
