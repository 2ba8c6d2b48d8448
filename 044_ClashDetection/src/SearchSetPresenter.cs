/*
 * Window presenter for search sets, working through the controller singleton. Entering the
 * visible-active state shows the controller and subscribes to its events. Entering the closed or
 * visible-deactivated state hides it and unsubscribes, so events are passed on only while the
 * window is active. Controller events are re-raised unchanged on the presenter's own events, and
 * gesture handling, gesture blocking and window hotkeys are handed to the controller.
 */
using System;
using System.Collections.Generic;
using input2;
using SelInspector;
using vim;

public class SearchSetPresenter : BaseWindowPresenter<SearchSetViewer>
{    
    public event Action<List<MarkerSearchSet>> AddSetsToFindItemsAndOpenRequested;
    public event Action<List<MarkerSearchSet>> OnUserRequested_AddSetsToFindItems;
    public event Action<ralveto.Project.Props5.Search.Condition> OnApplyClicked;

    public SearchSetPresenter() : base(SearchSetViewer.Instance)
    {
    }

    /// <summary>
    /// Read on each access, so every call reaches the current singleton instance.
    /// </summary>
    private SearchSetController controller => SearchSetController.Instance;

    public string GetTopLevelSearchSetUniqName(string name)
    {
        return controller.GetUniqName(name, null);
    }

    public MarkerSearchSet GetSelectedSetToUpdate()
    {
        return (controller.GetSelectedSetToUpdate());
    }

    public override void RefreshCanvasHack()
    {
        view.layoutElement.RefreshCanvasHack();
    }

    protected override void EnterClosedState()
    {
        base.EnterClosedState();
        // Both the closed and the visible-deactivated state lead to Close, so a window that is
        // visible but deactivated also stops listening.
        Close();
    }

    protected override void EnterVisibleDeactivatedState()
    {
        base.EnterVisibleDeactivatedState();
        Close();
    }

    protected override void EnterVisibleActiveState()
    {
        base.EnterVisibleActiveState();
        Show();
    }

    /// <summary>
    /// Each Show needs a matching Close; showing twice without closing would attach every handler
    /// twice.
    /// </summary>
    private void Show()
    {
        controller.SetVisible(true);
        SubscribeToEvents();
    }

    private void Close()
    {
        controller.SetVisible(false);
        UnsubscribeFromEvents();        
    }

    private void SubscribeToEvents()
    {
        controller.AddSetsToFindItemsAndOpenRequested += Controller_AddSetsToFindItemsAndOpenRequested;
        controller.OnUserRequested_AddSetsToFindItems += Controller_OnUserRequested_AddSetsToFindItems;
        controller.OnApplyClicked += Controller_OnApplyClicked;
        controller.OnInteracted += CallOnInteracted;
    }

    private void UnsubscribeFromEvents()
    {
        controller.AddSetsToFindItemsAndOpenRequested -= Controller_AddSetsToFindItemsAndOpenRequested;
        controller.OnUserRequested_AddSetsToFindItems -= Controller_OnUserRequested_AddSetsToFindItems;
        controller.OnApplyClicked -= Controller_OnApplyClicked;
        controller.OnInteracted -= CallOnInteracted;
    }

    protected override IAdvancedGestureHandler TryGetGestureHandler()
    {
        // The controller itself serves as the advanced gesture handler.
        return controller;
    }

    public override IGestureHandler TryGetGestureBlockerHandler()
    {        
        return controller.GetGestureBlocker();
    }

    /// <summary>
    /// Each forwarder uses a null check, so a controller event raises nothing when the presenter
    /// has no subscribers.
    /// </summary>
    private void Controller_OnApplyClicked(ralveto.Project.Props5.Search.Condition condition)
    {
        OnApplyClicked?.Invoke(condition);
    }

    private void Controller_AddSetsToFindItemsAndOpenRequested(List<MarkerSearchSet> list)
    {
        AddSetsToFindItemsAndOpenRequested?.Invoke(list);
    }

    private void Controller_OnUserRequested_AddSetsToFindItems(List<MarkerSearchSet> list)
    {
        OnUserRequested_AddSetsToFindItems?.Invoke(list);
    }

    protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
    {
        SearchSetController.Instance.Consume(inputData);
    }

    /// <summary>
    /// No window-specific hotkeys are added to the log.
    /// </summary>
    protected override void FillWindowSpecificHotkeys(Input2Log log)
    {        
    }
}
