/*
 * Base view for dropdown rows. Subclasses call the protected Refresh, which sizes the row, sets
 * its label, selection background, toggle state and interactivity. Button clicks are raised again
 * as OnClick. Pointer events go to a HoverImpl, which is ticked every frame and supplies
 * OnBeginHover and OnEndHover.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui6;

/// <summary>
/// Базовый класс для айтема дропдауна.
/// </summary>
public class DropdownItemBase : BaseView5, IClickable, IHoverable, IHasHeight, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
{
    /// <summary>
    /// Zero or below means no override, and height then falls back to HelperV5.UIElementHeight. For
    /// example, -1 uses the default, while 44 gives 44.
    /// </summary>
    public float overrideHeight { get; set; } = -1;
    [SerializeField] protected ZText label;
    [SerializeField] private ToggleButton6 thisBtn;
    [SerializeField] private Image selectionBg;

    private HoverImpl hoverImpl = new HoverImpl();

    public event Action OnClick;
    public event Action OnBeginHover
    {
        add { ((IHoverable)hoverImpl).OnBeginHover += value; }
        remove { ((IHoverable)hoverImpl).OnBeginHover -= value; }
    }
    public event Action OnEndHover
    {
        add { ((IHoverable)hoverImpl).OnEndHover += value; }
        remove { ((IHoverable)hoverImpl).OnEndHover -= value; }
    }
    public float height => overrideHeight > 0 ? overrideHeight : HelperV5.UIElementHeight;

    private void Start()
    {
        Initialization();
    }

    protected virtual void Initialization()
    {
        // Attached once, from Start. An override of Initialization must call base, or OnClick is
        // never raised.
        thisBtn.OnClick.AddListener(DispatchClick);
    }
    protected void Refresh(string value, bool isSelected, bool isToggled, bool isPassive = false)
    {
        thisContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        label.text = value;
        selectionBg.enabled = isSelected;
        thisBtn.SetState(isToggled);
        // A passive row stays visible but cannot be pressed.
        thisBtn.SetInteractable(!isPassive);
    }

    public override void BeforeRelease()
    {
        base.BeforeRelease();
        // The override is reset on release, so a reused instance starts again at the default
        // height.
        overrideHeight = -1;
    }
    private void DispatchClick()
    {
        OnClick?.Invoke();
    }

    void Update()
    {
        hoverImpl.Update();
    }

    #region IPointer.
    public void OnPointerEnter(PointerEventData eventData)
    {
        hoverImpl.OnPointerEnter(eventData);
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        hoverImpl.OnPointerExit(eventData);
    }
    public void OnPointerMove(PointerEventData eventData)
    {
        hoverImpl.OnPointerMove(eventData);
    }
    #endregion // IPointer.
}
