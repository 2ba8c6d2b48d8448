/*
 * Presenter for the viewpoints tree window. It maps base window states onto ViewpointTreeView
 * visibility, hiding the view when closed or deactivated and showing it when active. It feeds
 * input to the tree's triggers and its navigation controller.
 */
using input2;

public sealed class ViewpointTreePresenter : BaseWindowPresenter<ViewpointTreeView>
{
	public static ViewpointTreePresenter Instance
	{
		get { return aux.LSingleton<ViewpointTreePresenter>.Instance; }
	}


	private System.Collections.Generic.List<TriggerData> triggers;

	/// <summary>
	/// Triggers come from the view's controller, and focus on the tree is reported to the base
	/// class as an interaction. Both calls go through the view's cast Controller property.
	/// </summary>
	public ViewpointTreePresenter() : base(ViewpointTreeView.Instance)
	{
		triggers = view.Controller.InitHotkeys();
		view.Controller.OnFocused += CallOnInteracted;
	}

	public override void RefreshCanvasHack()
	{
		view.layoutElement.RefreshCanvasHack();
	}

	protected override void EnterClosedState()
	{
		base.EnterClosedState();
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

	private void Show()
	{
		this.view.SetVisible(true);
	}

	private void Close()
	{
		this.view.SetVisible(false);
	}

	public override IGestureHandler TryGetGestureBlockerHandler()
	{
		return view.gestureBlocker;
	}

	/// <summary>
	/// Trigger hotkeys are consumed before the navigation controller sees the same input.
	/// </summary>
	protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
	{
		Strategy.Consume(inputData, triggers);
		view.Controller.NavigationController.Consume(inputData);
	}


    protected override void FillWindowSpecificHotkeys(Input2Log log)
    {
        log.Add("Viewpoints");
		UIHelperShared.Fill(log, triggers, true );
    }
}
