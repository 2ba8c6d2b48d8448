/*
 * Runs a stamp-management mode built around the no-stamps panel. The constructor shows the panel's
 * rights view and the common toolbar, and forwards the panel's create and add-demo events as
 * OnCreateTemplateClick and OnAddDefaultStampsClick. Close unsubscribes and then hides both. The
 * delete and export buttons stay hidden, the list uses the regular view, and the selection, click
 * and input members do nothing.
 */
using System;
using input2;

public class ManageStampsAddDefaultStamsMode : IManageStampMode
{
    public event Action OnAddDefaultStampsClick = () => {};
    public event Action OnCreateTemplateClick = () => {};
    
    private IManageStampAddDefaultUI    ui;
    /// <summary>
    /// The delete and export toggle buttons are created hidden and nothing here shows them. Each
    /// property returns the same instance every time.
    /// </summary>
    private ToggleButtonData            _deleteBtnData = new ToggleButtonData()
    {
        isVisible = new EventedProperty<bool>(false)
    };
    public ToggleButtonData             deleteBtnData { get { return _deleteBtnData; } }

    private ToggleButtonData          _exportBtnData = new ToggleButtonData()
    {
        isVisible = new EventedProperty<bool>(false)
    };
    public ToggleButtonData             exportBtnData { get { return _exportBtnData; } }
    
    public ManageStampsAddDefaultStamsMode(IManageStampAddDefaultUI ui)
    {
        this.ui = ui;       
        
        // The view is shown before the events are subscribed. Close reverses these steps in the
        // opposite order.
        ToggleView(true);
        this.ui.noStampsPanel.OnCreateStamp += HandleCreateTemplate;
        this.ui.noStampsPanel.OnAddDemoStamps += HandleAdd;
    }

    public void Close()
    {
        this.ui.noStampsPanel.OnCreateStamp -= HandleCreateTemplate;
        this.ui.noStampsPanel.OnAddDemoStamps -= HandleAdd;
        
        ToggleView(false);
    }

    private void ToggleView(bool visible)
    {
        if (visible)
            this.ui.noStampsPanel.ShowHasRightsPanel();
        else
            this.ui.noStampsPanel.Close();
        
        this.ui.ToggleCommonToolbarVisible(visible);
    }

    private void HandleAdd()
    {
        OnAddDefaultStampsClick();
    }

    private void HandleCreateTemplate()
    {
        OnCreateTemplateClick();
    }

    public ManageStampsUI.ViewMode ListElementsMode { get { return ManageStampsUI.ViewMode.REGULAR; } }

    public void HandleCategoryModel_Click(
        StampCategoryPresenterSpecific categoryModel, ui6.IHasMultiSelectedState previousSelectedElement) { }

    public void HandleSelectionChanged(IStampListElement element) { }

    public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel,
        ui6.IHasMultiSelectedState previousSelectedElement) { }

    public void Consume(IReusableData inputData) { }
    public void Fill(Input2Log log) { }
}
