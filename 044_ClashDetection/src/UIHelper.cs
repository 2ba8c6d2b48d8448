/*
 * Shared UI utilities spanning the iGUI and ui5/uGUI systems. They cover hover, touch and focus
 * queries, a switch that disables input in both systems, and visibility extension methods. They
 * also include builders that wrap buttons of either system into TriggerData for hotkey handling,
 * which can push the hotkey text into the button's tooltip. The hover result feeds the focus and
 * touch checks and is computed at most once per frame.
 */
using System;
using application.logic;
using async;
using aux;
using iGUI;
using input2;
using ui.common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;
using Object = UnityEngine.Object;

public static class UIHelper
{
    public static bool IsSomeInputFieldFocusedOrAnyElementHovered => UIHelperShared.IsSomeInputFieldFocused || IsAnyElementHovered;
    
    public static bool IsAnyElementFocusedOrHovered => UIHelperShared.IsAnyElementFocused || IsAnyElementHovered;

    /// <summary>
    /// Frame of the last hover evaluation; -1 makes the first read compute it.
    /// </summary>
    static int IsAnyElementHoveredFrame = -1;
    static bool IsAnyElementHoveredCached;

    public static bool IsAnyElementHovered
    {
        get
        {
            if (Time.frameCount != IsAnyElementHoveredFrame)
            {
                IsAnyElementHoveredFrame = Time.frameCount;
                IsAnyElementHoveredCached = CalcuateIsAnyElementHovered();
            }

            return IsAnyElementHoveredCached;
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true in two cases. Either iGUI is enabled
    /// and its mouse-over element exists, is not the root itself and reports the mouse over it, or
    /// the shared check finds a hovered element.
    /// </summary>
    static bool CalcuateIsAnyElementHovered()
    {
        return iGUIRoot.instance.enabled && iGUIRoot.mouseOverElement != null &&
               iGUIRoot.mouseOverElement != iGUIRoot.instance && iGUIRoot.mouseOverElement.isMouseOver
               || UIHelperShared.CalcuateIsAnyElementHovered();
    }

    /// <summary>
    /// False off touch platforms, without a current touch, on the listed screens, and while the 3D
    /// markup editor is visible. Otherwise it returns this frame's hover result.
    /// </summary>
    public static bool HasTouchedUIElement
    {
        get
        {
            if (!UnityHelpersShared.TouchablePlatform)
                return false;

            if (!iGUIHelper.Touch(out var touch)) return false;

            // Ignore special screens
            if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.DOCUMENT_REVISIONS_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MAP_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.EMBEDDED_VIEWER)
            {
                return false;
            }

            // Ignore touch if the 3D Markup is visible, 
            // because user should be able to interact with the 3D Markup. 
            if (LSingleton<MarkupEditor>.IsInstantiated() && LSingleton<MarkupEditor>.Instance.Visible)
            {
                return false;
            }

            return IsAnyElementHovered;
        }
    }

    static bool _ignoreInput = false;

    /// <summary>
    /// The new value is pushed to both UI systems, and only when it actually changes.
    /// </summary>
    public static bool IgnoreInput
    {
        get => _ignoreInput;
        set
        {
            if (_ignoreInput == value) return;
            _ignoreInput = value;
            UIHelperShared.DisableUi5InputImpl(value);
            iGUIRoot.instance.ignoreInput = _ignoreInput;
        }
    }

    /// <summary>
    /// Walks up the parents of EventSystem's current selection. It is true when element is the
    /// selected object or one of its ancestors. A null or hidden element never counts as focused.
    /// </summary>
    public static bool IsElementInChildrenFocused(Transform element)
    {
        if (element == null || !IsVisible(element))
        {
            return false;
        }

        if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null)
        {
            return false;
        }

        Transform activeUiElement = EventSystem.current.currentSelectedGameObject.transform;
        while (activeUiElement != null)
        {
            if (activeUiElement == element)
            {
                return true;
            }

            activeUiElement = activeUiElement.parent;
        }

        return false;
    }

    /// <summary>
    /// Uses iGUI visibility when the transform has an iGUIElement, otherwise the EventSystems
    /// helper; a null transform goes to the latter.
    /// </summary>
    public static bool IsVisible(this Transform transform)
    {
        var c = transform != null
            ? transform.GetComponent(typeof(iGUIElement)) as iGUIElement
            : null;
        if (c != null)
        {
            return iGUIHelper.IsVisible(c);
        }

        return UnityEngine.EventSystems.UIHelper.IsVisible(transform);
    }

    public static bool IsVisible(this RectTransform transform)
    {
        return UnityEngine.EventSystems.UIHelper.IsVisible((Transform)transform);
    }

    public static bool IsVisible(this UIBehaviour element)
    {
        return UnityEngine.EventSystems.UIHelper.IsVisible(element);
    }

    public static bool IsVisible(this Canvas canvas)
    {
        return UnityEngine.EventSystems.UIHelper.IsVisible(canvas);
    }

    // Behaviour that blocks all other UI inputs while the canvas displays 3d
    public static void InitializeGestureSystemOnPanel3d(this Canvas holder)
    {
        if (holder == null)
        {
            return;
        }

        // The handler is registered with Panels3D as a gesture blocker at TOP_LEVEL priority.
        var blocker = holder.gameObject.AddComponent<GUIGesturesHandler5>();
        blocker.AddCanvasBlocker(holder);
        LSingleton<Panels3D>.Instance.AddGestureBlocker(blocker,
            GestureHandlersBuilder.Priority.TOP_LEVEL, true);
    }

    /// <summary>
    /// Looks for the tooltip on the button itself. When none is found, GenerateWithTooltip logs an
    /// error but still returns the trigger.
    /// </summary>
    public static TriggerData TryGenerateWithTooltip(ToggleButton2 btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        return GenerateWithTooltip(btn, btn.GetComponent<StaticTooltipIGUI>(), keyAndModifiersParams);
    }

    public static TriggerData TryGenerateWithTooltip(Element btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        return GenerateWithTooltip(btn, btn.GetComponent<StaticTooltipIGUI>(), keyAndModifiersParams);
    }


    public static TriggerData GenerateWithTooltip(ToggleButton2 btn, StaticTooltipIGUI tooltip,
        params HotKeyConfig[] keyAndModifiersParams)
    {
        var res = Generate(btn, keyAndModifiersParams);
        if (tooltip == null)
        {
            Debug.LogError("tooltip is null for " + btn.FullName());
        }
        
        tooltip?.SetHotkeys(UIHelperShared.GetHotKeysTooltip(res.hotkeys));
        return res;
    }

    public static TriggerData GenerateWithTooltip(Element btn, StaticTooltipIGUI tooltip,
        params HotKeyConfig[] keyAndModifiersParams)
    {
        var res = Generate(btn, keyAndModifiersParams);
        if (tooltip == null)
        {
            Debug.LogError("tooltip is null for " + btn.FullName);
        }
        
        tooltip?.SetHotkeys(UIHelperShared.GetHotKeysTooltip(res.hotkeys));
        return res;
    }

    /// <summary>
    /// The visibility predicate is a closure evaluated on each use, so the trigger follows the
    /// button's later state rather than its state at creation.
    /// </summary>
    public static TriggerData Generate(this Area btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        Func<bool> isVisibleFunc = () => btn.Visible && btn.Active;
        return new TriggerData(UIHelperShared.ProcessBtnName(btn.name), () => btn.FireOnClick(), isVisibleFunc,
            keyAndModifiersParams);
    }

    public static TriggerData Generate(this Area5 btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        Func<bool> isVisibleFunc = () => btn.IsVisible() && btn.IsInteractable();
        return new TriggerData(UIHelperShared.ProcessBtnName(btn.name), () => btn.FireOnClick(), isVisibleFunc,
            keyAndModifiersParams);
    }

    /// <summary>
    /// Unlike the other overloads, this one also writes the hotkey text into a StaticTooltip on the
    /// same object when there is one.
    /// </summary>
    public static TriggerData Generate(this UnityEngine.UI.Button btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        Func<bool> isVisibleFunc = () => btn.IsVisible() && btn.IsInteractable();
        var triggerData = new TriggerData(UIHelperShared.ProcessBtnName(btn.name), () => btn.onClick.Invoke(), isVisibleFunc,
            keyAndModifiersParams);

        var staticTooltip = btn.GetComponent<StaticTooltip>();
        if (staticTooltip != null)
        {
            staticTooltip.SetHotkeys(UIHelperShared.GetHotKeysTooltip(triggerData.hotkeys));
        }

        return triggerData;
    }

    public static TriggerData Generate(ToggleButton2 btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        Func<bool> isVisibleFunc = () => btn.Visible && btn.Interactable;
        return new TriggerData(UIHelperShared.ProcessBtnName(btn.name), () => btn.FireOnClick(), isVisibleFunc,
            keyAndModifiersParams);
    }

    public static TriggerData Generate(ui5.ButtonToggle5 btn, params HotKeyConfig[] keyAndModifiersParams)
    {
        Func<bool> isVisibleFunc = () => btn.IsVisible() && btn.IsInteractable;
        return new TriggerData(UIHelperShared.ProcessBtnName(btn.name), () => btn.FireOnClick(), isVisibleFunc,
            keyAndModifiersParams);
    }

    /// <summary>
    /// Maps a message icon type to the popup's colour. The enum value NULL shares the information
    /// colour, while a C# null or any unlisted value yields Color.clear.
    /// </summary>
    public static Color InterraptionType2color(IconTypeEnum? type)
    {
        if (type == IconTypeEnum.ERROR)
        {
            return MessageBoxPopup.Instance.ErrorColor;
        }
        else if (type == IconTypeEnum.QUESTION)
        {
            return MessageBoxPopup.Instance.ConfirmationColor;
        }
        else if (type == IconTypeEnum.WARNING)
        {
            return MessageBoxPopup.Instance.WarningColor;
        }
        else if (type == IconTypeEnum.INFORMATION
                 || type == IconTypeEnum.NULL)
        {
            return MessageBoxPopup.Instance.InformationColor;
        }
        else
        {
            return Color.clear;
        }
    }
}
