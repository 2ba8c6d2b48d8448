/*
 * Window presenter that links the appearance templates window's state machine to the singleton
 * controller. Entering the visible-active state subscribes to controller events and shows the
 * controller. Entering the closed or visible-deactivated state unsubscribes and hides it. Gesture
 * handling, gesture blocking and window hotkeys are all delegated to the controller.
 */
using aux;
using System;
using ui6;
using ui6.windows;
using vim;
#nullable enable
public class AppearanceTemplatesPresenter : BaseWindowPresenter<AppearanceTemplatesViewer>
{
	/// <summary>
	/// Re-raised from the controller's event, but only while the window is visible and active.
	/// </summary>
	public event Action? OnOpenAppearanceProfilerRequested;
	public AppearanceTemplatesPresenter() : base(Singleton<AppearanceTemplatesViewer>.Instance)
	{
	}
	public AppearSet? GetSetToUpdate()
	{
		return controller.GetSetToUpdate();
	}
	/// <summary>
	/// Closing and deactivating both hide the controller, so only the visible-active state shows
	/// it.
	/// </summary>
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
	public override void RefreshCanvasHack()
	{
		view.layoutElement.RefreshCanvasHack();
	}
	private void Show()
	{
		Subscribe();
		controller.SetIsVisible(true);
	}
	private void Close()
	{
		Unsubscribe();
		controller.SetIsVisible(false);
	}
	/// <summary>
	/// Subscribe and Unsubscribe are paired through Show and Close. Removing with new delegate
	/// instances works because delegate equality compares target and method.
	/// </summary>
	private void Subscribe()
	{
		controller.OnInteracted += new Action(Controller_OnInteracted);
		controller.OnOpenAppearanceProfilerRequested += new Action(Controller_OnOpenAppearanceProfilerRequestedHandler);
	}
	private void Unsubscribe()
	{
		controller.OnInteracted -= new Action(Controller_OnInteracted);
		controller.OnOpenAppearanceProfilerRequested -= new Action(Controller_OnOpenAppearanceProfilerRequestedHandler);
	}
	private void Controller_OnInteracted()
	{
		CallOnInteracted();
	}
	private void Controller_OnOpenAppearanceProfilerRequestedHandler()
	{
		this.OnOpenAppearanceProfilerRequested?.Invoke();
	}
	/// <summary>
	/// Looked up from the singleton on each access instead of being cached.
	/// </summary>
	private AppearanceTemplatesController controller => LSingleton<AppearanceTemplatesController>.Instance;
	protected override IAdvancedGestureHandler? TryGetGestureHandler()
	{
		return controller;
	}
	public override IGestureHandler? TryGetGestureBlockerHandler()
	{
		return controller.GetGestureBlocker();
	}
	protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
	{
		controller.Consume(inputData);
	}
	protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
	{
		controller.Fill(log);
	}
}
