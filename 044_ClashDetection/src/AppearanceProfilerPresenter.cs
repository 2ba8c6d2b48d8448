/*
 * Presenter for the appearance profiler window. It binds to the singleton viewer and follows the
 * base window state machine: the visible-active state subscribes and shows the view, while the
 * closed and visible-deactivated states unsubscribe and hide it. While subscribed, it relays
 * test-selection, refresh and open-search-set requests outward as its own events. Gesture
 * handling, the gesture blocker and hotkeys are passed to the controller singleton.
 */
using System;
using aux;
using input2;
using ralveto;
using static ralveto.Project.Props5.Search;
using vim;


public class AppearanceProfilerPresenter : BaseWindowPresenter<AppearanceProfilerViewer>
{
    public event Action<Condition> OnTestSelection;

    public event Action RefreshAppearanceSetToUpdateRequested;
    public event Action<MarkerSearchSet> OnOpenSearchSetInFindObjectsRequest;

    public AppearanceProfilerPresenter() : base(Singleton<AppearanceProfilerViewer>.Instance)
    {
    }

    /// <summary>
    /// Looked up on every access rather than stored, so it always refers to the current controller
    /// instance.
    /// </summary>
    private AppearanceProfilerController controller => AppearanceProfilerController.Instance;

    public void SetAppearanceSetAsSetToUpdate(AppearSet presenter)
    {
        controller.SetAppearanceSetAsSetToUpdate(presenter);
    }

    protected override void EnterClosedState()
    {
        base.EnterClosedState();
        
        // Close must pair with Show: Show calling Subscribe again without a Close in between would
        // attach every handler twice.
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

    public override void RefreshCanvasHack()
    {
        view.layoutElement.RefreshCanvasHack();
    }

    protected override IAdvancedGestureHandler TryGetGestureHandler()
    {
        return controller.GestureHandler;
    }

    private void Show()
    {
        Subscribe();
        
        view.SetVisible(true);
    }

    private void Close()
    {
        Unsubscribe();
        
        view.SetVisible(false);
    }

    private void Subscribe()
    {
        view.OnTestSelection           += View_OnTestSelection;

        // CallOnInteracted is not declared here; it comes from BaseWindowPresenter.
        controller.OnInteract += CallOnInteracted;
        controller.RefreshAppearanceSetToUpdateRequested += Controller_RefreshSetToUpdateRequested;

        controller.OnOpenSearchSetInFindObjectsRequest += Controller_OnOpenSearchSetInFindObjectsRequested;
    }

    private void Unsubscribe()
    {
        view.OnTestSelection           -= View_OnTestSelection;
        
        controller.OnInteract -= CallOnInteracted;
        controller.RefreshAppearanceSetToUpdateRequested -= Controller_RefreshSetToUpdateRequested;
        
        controller.OnOpenSearchSetInFindObjectsRequest -= Controller_OnOpenSearchSetInFindObjectsRequested;
    }

    private void Controller_OnOpenSearchSetInFindObjectsRequested(MarkerSearchSet set)
    {
        OnOpenSearchSetInFindObjectsRequest?.Invoke(set);
    }

    private void Controller_RefreshSetToUpdateRequested()
    {
        RefreshAppearanceSetToUpdateRequested?.Invoke();
    }

    private void View_OnTestSelection(Condition cond)
    {
        OnTestSelection?.Invoke(cond);
    }

    public override IGestureHandler TryGetGestureBlockerHandler()
    {
        return AppearanceProfilerController.Instance.GetGestureBlocker();
    }

    protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
    {
        AppearanceProfilerController.Instance.Consume(inputData);
    }

    /// <summary>
    /// This window adds no window-specific hotkeys to the log.
    /// </summary>
    protected override void FillWindowSpecificHotkeys(Input2Log log)
    {
    }
}
