/*
 * Shared base for condition item views whose settings dropdown has type T. Awake calls Init, which
 * wires the close button and the dropdown's click and interaction events to this view's own
 * events. A menu action collapses the dropdowns before it is re-raised. Input and gesture-blocker
 * queries go to the settings dropdown, with Consume gated on the dropdown being active. Derived
 * views extend Init, CollapseDropdowns, IsActive and the input members through their virtual
 * overrides.
 */
using System;
using AppProfiler;
using UnityEngine;
using UnityEngine.UI;

public class BaseConditionView<T> : ui6.BaseView5, input2.IInteractableConsumer
    where T: FindItemsSettingsDropdown
{
    [SerializeField] private RectTransform dragElement;
    [SerializeField] protected T settingsDropdown;
    [SerializeField] private Button closeBtn;
    [SerializeField] private LayoutElement headerOffsetElement;
    [SerializeField] private float headerOffsetInGroup;
    [SerializeField] private float headerOffsetInRoot = 20f;

    public event Action OnInteracted;
    public event Action<FindItemsSettingsDropdown.MenuAction> OnMenuActionClicked;
    public event Action OnCloseRequested;
    #region Properties

    public RectTransform RectTransform => thisContainer;
    public RectTransform DragArea => dragElement;
    public virtual bool IsActive => settingsDropdown.IsActive;

    #endregion

    #region Unity methods

    void Awake()
    {
        Init();
    }

    #endregion
 
    #region Public & Protected

    /// <summary>
    /// Runs from Awake; an override that skips this base call leaves the close button and dropdown
    /// events unwired.
    /// </summary>
    public virtual void Init() 
    {
        closeBtn.onClick.AddListener(CloseBtn_OnClick);
        settingsDropdown.OnClick += SettingsDropdown_OnClick;
        settingsDropdown.OnInteracted += CallOnInteracted;
    }

    private void SettingsDropdown_OnClick(FindItemsSettingsDropdown.MenuAction action)
    {
        // Dropdowns close before listeners react to the chosen action.
        CollapseDropdowns();
        OnMenuActionClicked?.Invoke(action);
    }

    public override void SetPosition(float x, float y)
    {
        base.SetPosition(x, y);
        // While VRManagerShared.Active is false, any repositioning closes the dropdowns; otherwise
        // they stay as they are.
        if (!VRManagerShared.Active) CollapseDropdowns();
    }
    
    public virtual void CollapseDropdowns()
    {
        settingsDropdown.Expanded = false;
    }
    
    public void RefreshHeaderOffset(bool isInGroup)
    {
        // Example: inside a group the width becomes headerOffsetInGroup, at root
        // headerOffsetInRoot (20 unless changed in the inspector).
        var desiredHeaderOffsetWidth = isInGroup ? headerOffsetInGroup : headerOffsetInRoot;
        // Setting both minWidth and preferredWidth keeps the element from asking for less than, or
        // preferring other than, the chosen width.
        headerOffsetElement.minWidth = headerOffsetElement.preferredWidth = desiredHeaderOffsetWidth;
    }

    private void CloseBtn_OnClick()
    {
        OnCloseRequested?.Invoke();
    }

    /// <summary> For access from derived classes, because "OnInteracted" can only be cleaned in subclasses of class BaseConditionView<T> </summary>
    protected void CallOnInteracted()
    {
        OnInteracted?.Invoke();
    }

    #endregion
    
    #region Input2

    public virtual void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
    {
        settingsDropdown.GetActiveGesturesBlockers(list);
    }

    public virtual void Consume(input2.IReusableData inputData)
    {
        // Input reaches the dropdown only while it is active; Fill below always forwards.
        if (settingsDropdown.IsActive) settingsDropdown.Consume(inputData);
    }

    public virtual void Fill(input2.Input2Log log)
    {
        settingsDropdown.Fill(log);
    }
    
    #endregion
}
