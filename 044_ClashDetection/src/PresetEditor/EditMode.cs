/*
 * Editing state of the preset editor: construction switches the viewer into editing, and a close
 * request asks whether to save before the window is hidden. Apply commits the edit and Don't Apply
 * discards it, and either choice then hides the window. Cancel, also bound to Escape, leaves the
 * window open and still in this mode. Close detaches the close handler, so it has to run when this
 * mode is left.
 */
using System;
using amazon.lib;
using aux;

namespace PresetEditor
{
	public class EditMode : SSet.IMode
	{
		PresetEditorController.Context context;
		
		/// <summary>
		/// Built on every read, so the prompt names whichever preset is current when the dialog
		/// opens.
		/// </summary>
		private string CloseOnEditMessage => string.Format(UserText.GetLocalizedString("You have made changes to the property set {0}. Do you want to save changes?"), PropertiesPresetController.Instance.CurrentPreset.Name);
		
		public EditMode(PresetEditorController.Context context)
		{
			this.context = context;
			context.viewer.SetIsEditingState(true);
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
			Action<bool> callback = (value) =>
			{
				if (value)
				{
					context.controller.ApplyEditing();
				}
				else
				{
					context.controller.CancelEditing();
				}
				context.SetIsVisible(false);
			};
			ShowMessageBox(callback);
		}

		private void ShowMessageBox(Action<bool> callback)
		{
			@async.InterruptionViewParams args = default;
            args.iconType = @async.IconTypeEnum.Question;
            args.DecisionTitle1 = UserText.Apply;
            args.DecisionReaction1 = () =>
            {
                callback?.Invoke(true);
            };
            args.DecisionTitle2 = UserText.DontApply;
            args.DecisionReaction2 = () =>
            {
                callback?.Invoke(false);
            };
            args.DecisionTitle3 = UserText.Cancel;
            args.DecisionReaction3 = () => { };
            args.DecisionHotkey3 = UnityEngine.KeyCode.Escape;
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(CloseOnEditMessage, args);
		}
	}
}
