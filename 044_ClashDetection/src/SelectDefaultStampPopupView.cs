/*
 * Unity view for the stamp template popup. Its visibility property drives the canvas and is
 * registered with the UI message helpers. Initialize wraps each descriptor in a StampTemplateItem
 * and adds it to a list that the list builder holds by reference. OK is interactable only while at
 * least one item is toggled. While the view is visible it acts as an input consumer: Return and
 * Escape are bound to the OK and Cancel buttons, and all other input data is consumed. A change to
 * any screen other than a message box while the popup is open raises Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using application.logic;
using aux;
using input2;
using ui6;

public sealed class SelectDefaultStampPopupView : UIBehaviour, 
    ISelectDefaultStampPopupView,
    IToggleConsumer,
    IGestureHandlerProvider
{
    [Header("Common")]
    [SerializeField] private Canvas canvas;
    [SerializeField] private GUIGesturesHandler5 gestureBlocker;
    
    [Header("Scrollable group")]
    [SerializeField] private CustomHeightListBuilder5 listBuilder;
    [SerializeField] private StampTemplateItemView itemPrefab;
        
    [Header("Buttons group")]
    [SerializeField] private Button okButton;
    [SerializeField] private Button cancelButton;
    
    public bool IsVisible => IsVisibleProp.Value;
    public IGestureHandler2 uiBlockers => gestureBlocker;
    
    public event Action OnOkClicked;
    public event Action OnCancelClicked;
    
    /// <summary>
    /// Every change to Value enables or disables the canvas through the OnChanged handler set in
    /// Awake.
    /// </summary>
    private readonly EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>();
    /// <summary>
    /// The same list instance is given to the list holder in ConfigureList, so it is cleared and
    /// refilled in place and never replaced.
    /// </summary>
    private readonly List<StampTemplateItem> items = new List<StampTemplateItem>();
    private IEnumerable<TriggerData> hotkeys;
    
    protected override void Awake()
    {
        base.Awake();
        IsVisibleProp.OnChanged += value => canvas.enabled = value;
        okButton.onClick.AddListener(() => OnOkClicked?.Invoke());
        cancelButton.onClick.AddListener(() => OnCancelClicked?.Invoke());
        
        ConfigureList();
        
        hotkeys = InitializeHotkeys();
        iGUIHelper.RegisterUI5Msg(IsVisibleProp);
        iGUIHelper.RegisterUI5MsgForStampToolbars(IsVisibleProp);
        
        FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        LocalizationImpl.Instance.OnLanguageWasChanged += () => listBuilder.SetDirty();
    }
    
    public void Show()
    {
        IsVisibleProp.Value = true;
        listBuilder.IsActive = true;
        // Fresh items start untoggled, so after Initialize the OK button is disabled until
        // something is picked.
        Repaint();
    }

    public void Hide()
    {
        listBuilder.IsActive = false;
        IsVisibleProp.Value = false;
        // Returns every item's pooled view and empties the list, so the next Show needs a new
        // Initialize.
        Release();
    }
    
    public void Initialize(IReadOnlyList<StampTemplateDescriptor> descriptors)
    {
        // Clears the previous items first, so calling Initialize again does not add duplicates or
        // leak spawned views.
        Release();
        foreach (var descriptor in descriptors)
        {
            var item = new StampTemplateItem(descriptor, itemPrefab);
            // Each toggle rechecks whether OK should be enabled.
            item.OnClicked += Repaint;
            items.Add(item);
        }
        
        listBuilder.IsActive = true;
    }

    private void ConfigureList()
    {
        var holder = new ElementsHolderCustom<StampTemplateItem>(items);
        listBuilder.LinkList(holder);
    }

    private void Repaint()
    {
        // For example, with two items toggled the count is 2 and OK becomes interactable, and with
        // none it stays disabled.
        var isOkAvailable = SelectedItems.Count > 0;
        okButton.interactable = isOkAvailable;
    }
    
    public IReadOnlyList<StampTemplateDescriptor> SelectedTemplateDescriptors => 
        SelectedItems.ConvertAll(item => item.RawData);

    /// <summary>
    /// Recomputed on every access by scanning all items.
    /// </summary>
    private List<StampTemplateItem> SelectedItems => items.FindAll(item => item.IsToggled);
    
    private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // A message box can open over the popup without closing it. Any other screen change while
        // the popup is visible acts like Cancel, which settles the controller's pending request as
        // canceled.
        if (to == ScreensEnum.MEASSAGE_BOX) return;
        if (IsVisible) OnCancelClicked?.Invoke();
    }
    
    #region IToggleConsumer & hotkeys
    
    bool IToggleConsumer.IsActive => IsVisible;

    void IConsumer.Consume(IReusableData inputData)
    {
        // Hotkeys are matched first, then all remaining data is marked consumed, so the popup
        // swallows input while IsActive is true.
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add(this.FullName());
        UIHelperShared.Fill(log, hotkeys);
    }

    private IEnumerable<TriggerData> InitializeHotkeys()
    {
        // Registration happens once, from Awake, and activity is then gated by IsVisible.
        Input2.Instance.RegisterBlocker(this);
        
        var list = new List<TriggerData>();
        list.Add(UIHelperShared.Generate(okButton, new HotKeyConfig(KeyCode.Return)));
        list.Add(UIHelperShared.Generate(cancelButton, new HotKeyConfig(KeyCode.Escape)));
        
        return list;
    }
    
    #endregion
    
    private void Release()
    {
        foreach (var item in items)
        {
            item.Release();
        }
        
        items.Clear();
    }

    bool IGestureHandlerProvider.IsActive => IsVisible;
}
