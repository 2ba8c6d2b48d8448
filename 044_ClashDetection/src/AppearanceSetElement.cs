/*
 * Shows one named row for an appearance set and turns clicks on its child controls into events.
 * Awake hooks every child control to one of the public events, so nothing is raised before Awake
 * runs. Outside code then drives the row's look through the setters, which only switch icons, text
 * and control states.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class AppearanceSetElement : BaseView5, IAppearanceSetElement, IViewPrefab
{
    [SerializeField]
    private ButtonToggle5 checkbox;
    [SerializeField]
    private Text textName;
    [SerializeField]
    private RightClickArea rightClickArea;
    [SerializeField]
    private DoubleClickButton dblClickButton;
    [SerializeField]
    private Image iconHome;
    [SerializeField]
    private Image iconShare;
    [SerializeField]
    private Image iconArrow;
    [SerializeField]
    private Image iconBroken;
    [SerializeField]
    private MultiStateButton6 multiStateButton;
    [SerializeField]
    private Button arrowClickArea;
    [SerializeField]
    private RightClickArea arrowRightClickArea;
    
    [HideInInspector]
    public RectTransform ClickAreaRT;

    public float PositionY => this.transform.position.y;
    
    public event Action OnClicked;
    public event Action OnRightClicked;
    public event Action OnCheckboxClicked;
    public event Action OnArrowClicked;
    public event Action OnDoubleClicked;

    void Awake()
    {
        // A single press raises OnClicked, while a double press raises OnDoubleClicked from the
        // same button.
        dblClickButton.onClick.AddListener(() => OnClicked?.Invoke());
        dblClickButton.onDoubleClick.AddListener(() => OnDoubleClicked?.Invoke());
        rightClickArea.onRightClick += () => OnRightClicked?.Invoke();
        checkbox.clickCallback += () => OnCheckboxClicked?.Invoke();
        arrowClickArea.onClick.AddListener(() => OnArrowClicked?.Invoke());
        // The row's right-click area and the arrow's right-click area both raise OnRightClicked,
        // so handlers cannot tell which one was used.
        arrowRightClickArea.onRightClick += () => OnRightClicked?.Invoke();
        
        ClickAreaRT = dblClickButton.transform as RectTransform;
        
        // The checkbox is only shown when the tablet flag is true.
        checkbox.gameObject.SetActive(((IHasValue<bool>)RuntimePropertiesShared.IsTablet).Value);
        
        // Only the height is reset to the shared element height; the width stays as laid out.
        thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, HelperV5.UIElementHeight);
    }

    public void SetIsShared(bool value) { iconShare.gameObject.SetActive(value); }

    public void SetIsHome(bool value) { iconHome.gameObject.SetActive(value); }

    public void SetIsSelected(bool value)
    {
        ((Toggle5)checkbox).SetState(value);
        // Selected maps to state 1 and unselected to state 0.
        multiStateButton.SetState(value ? 1 : 0);
    }

    public void SetIsBroken(bool value)
    {
        // The arrow and broken icons are opposites, so exactly one of them is active after each
        // call.
        iconArrow.gameObject.SetActive(!value);
        iconBroken.gameObject.SetActive(value);
    }

    public RectTransform GetClickAreaRT() { return ClickAreaRT; }

    public void SetName(string name) { textName.text = name; }
}
