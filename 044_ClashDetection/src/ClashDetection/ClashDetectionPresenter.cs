/*
 * Connects the clash detection window view to its singleton controller. Base window state changes
 * become showing or hiding the view, and the resulting state is reported to the controller. Clash
 * navigation, gesture handlers and hotkey consumption and logging are all passed through to the
 * controller. Closing and deactivating both hide the view and drop subscriptions; they differ only
 * in the state reported.
 */
using aux;

namespace ClashDetection
{
	public class ClashDetectionPresenter : BaseWindowPresenter<ClashDetectionWindow>
	{
		/// <summary>
		/// Resolved through the singleton on every access, so the presenter keeps no controller
		/// reference of its own.
		/// </summary>
		private ClashDetectionWindowController controller => LSingleton<ClashDetectionWindowController>.Instance;

		public ClashDetectionPresenter() : base(Singleton<ClashDetectionWindow>.Instance)
		{}

		public void OpenClashTestAndShowClash(System.Guid clashTestGuid, long clashNumber)
		{
			controller.OpenClashTestAndShowClash(clashTestGuid, clashNumber);
		}

		public override void RefreshCanvasHack()
		{
			view.layoutElement.RefreshCanvasHack();
		}

		protected override void EnterClosedState()
		{
			base.EnterClosedState();
			// A closed window is reported as Closed rather than VisibleDeactivated.
			Close(false);
		}

		protected override void EnterVisibleDeactivatedState()
		{
			base.EnterVisibleDeactivatedState();
			// Deactivation hides the view like closing does, but the controller is told the window
			// is still visible.
			Close(true);
		}

		protected override void EnterVisibleActiveState()
		{
			base.EnterVisibleActiveState();
			Show();
		}

		private void Show()
		{
			// Subscribe runs before the view is shown and before the controller is told the window
			// is active; Close reverses these steps.
			Subscribe();
			view.SetVisible(true);
			controller.SetIsActive(ClashDetectionWindowController.eWindowState.VisibleActivated);
		}

		private void Close(bool visible)
		{
			Unsubscribe();
			view.SetVisible(false);
			controller.SetIsActive(visible ? ClashDetectionWindowController.eWindowState.VisibleDeactivated : ClashDetectionWindowController.eWindowState.Closed);
		}

		private void Subscribe()
		{}
		
		private void Unsubscribe()
		{}

		protected override IAdvancedGestureHandler TryGetGestureHandler() => controller.GetGestureHandler();

		public override IGestureHandler TryGetGestureBlockerHandler() => controller.GetGestureBlockersHandler();

        protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
		{
			controller.Consume(inputData);
		}

		protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
		{	
			controller.Fill(log);
		}
	}
}
