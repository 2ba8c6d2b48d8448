/*
 * Puts the preset editor into its non-editing state on construction and hides the window straight
 * away when a close is requested, since there are no changes to ask about.
 */
namespace PresetEditor
{
	public class DefaultMode : SSet.IMode
	{
		private PresetEditorController.Context context;
		
		public DefaultMode(PresetEditorController.Context context)
		{
			this.context = context;
			context.viewer.SetIsEditingState(false);
			SubscribeToEvents();
		}

		public void Activate()
		{
			
		}

		public void Close()
		{
			UnsubscribeFromEvents();
		}

		private void SubscribeToEvents()
		{
			context.controller.CloseWindowRequested += OnCloseBtnClicked;
		}

		private void UnsubscribeFromEvents()
		{
			context.controller.CloseWindowRequested -= OnCloseBtnClicked;
		}

		private void OnCloseBtnClicked()
		{
			context.SetIsVisible(false);
		}
	}
}
