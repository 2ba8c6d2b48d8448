/*
 * Holds the connect-Box-folder screen state and ties it to the app's screen state machine. Show
 * sets this screen as the current state and activates the mode with the singleton view. A state
 * change to another screen closes it, and a change back reopens it, except that message boxes,
 * modal boxes and progress states leave it as it is. Visibility sets the view's minimized flag. A
 * hide request from the mode reverts the state and raises OnClosedByInternalUserActions.
 */
using System;
using application.logic;
using aux;
using ui;

namespace integration.box
{
	public class ConnectBoxFolderScreen
	{
		public event Action OnClosedByInternalUserActions;
		
		private EventedProperty<bool> isVisible = new EventedProperty<bool>();
		public EventedPropertyGet<bool> IsVisible => isVisible;
		
		private const ScreensEnum thisScreenEnum = ScreensEnum.CONNECT_BOX_FOLDER_SCREEN;

		private ConnectBoxFolderMode mode;

		private ConnectBoxFolderModeView view => Singleton<ConnectBoxFolderModeView>.Instance;

		private BottomToolbar.Connection toolbarConnection;

		public ConnectBoxFolderScreen()
		{
			toolbarConnection = new BottomToolbar.Connection();

			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			
			isVisible.OnChanged += IsThisVisible_OnChanged;
			mode = new ConnectBoxFolderMode();
		}
		public void Show()
		{
			Open();
		}
		private void Open()
		{
			Subscribe();
			SetThisScreenState();
			mode.Activate(view);
		}
		private void Close()
		{
			isVisible.Value = false;
			
			Unsubscribe();
			mode.Clear();
		}
		private void SetThisScreenState()
		{
			isVisible.Value = true;
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.CONNECT_BOX_FOLDER_SCREEN;
		}
		private void Subscribe()
		{
			// Unsubscribing first means repeated Open calls do not attach duplicate handlers or
			// toolbar connections.
			Unsubscribe();
			mode.OnHideNeeded += Mode_OnHideNeeded;
			BottomToolbar_ui7.Instance.ConnectHandler(toolbarConnection);
		}
		private void Unsubscribe()
		{
			mode.OnHideNeeded -= Mode_OnHideNeeded;
			BottomToolbar_ui7.Instance.DisconnectHandler(toolbarConnection);
		}
		private void Mode_OnHideNeeded()
		{
			Singleton<FeaturesController>.Instance.RevertState(true);
			OnClosedByInternalUserActions?.Invoke();
		}
		private void IsThisVisible_OnChanged(bool visible)
		{
			view.IsMinimized = !visible;
		}
		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Overlays such as message boxes, modal boxes and progress states do not count as
			// leaving or entering this screen.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to.IsProgressState())
				return;
			
			var nowThisVisible = to == thisScreenEnum;
			if (nowThisVisible != isVisible.Value)
			{
				if (nowThisVisible)
					Open();
				else
					Close();
			}
		}
	}
}
