/*
 * Creates one stamp for each selected object in bulk. Two provider structs supply the count and
 * entity list from either the current selection or the post-selection of the scene tree model. The
 * button handler first makes sure the project has a user-created stamp, then goes through a chain
 * of steps: stamp picker, confirmation showing the count, and a progress run of
 * Multistamping.Process. On success it switches to multi-issue edit mode and opens the scene with
 * the issue tracker; otherwise it reverts the screen. The 256-object limit is checked at the
 * picker, at the confirmation and on the fetched list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ui.screens;
using vim.AppOp;

public static class MultiStampingHelper {

	/// <summary>
	/// Reads the current selection; with no scene it reports 0 and returns an empty list.
	/// </summary>
	public struct SelectionStampsDataProvider: ISelectionDataProvider {
		SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

		int ISelectionDataProvider.selectedObjectsCount => (treeModel as SceneBuilder.ISceneProps)?.CountSelected ?? 0;

		List<ralveto.Project.Props5.EntityID> ISelectionDataProvider.GetSelectedObjects() {
			List<ralveto.Project.Props5.EntityID> entitiesBuffer = new();
			(treeModel as SceneBuilder.ISceneProps)?.GetAllSelected(entitiesBuffer);
			return entitiesBuffer;
		}
	}

	/// <summary>
	/// Same as the provider above, but it reads the post-selection instead.
	/// </summary>
	public struct PostSelectionStampsDataProvider : ISelectionDataProvider {
		SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

		int ISelectionDataProvider.selectedObjectsCount => (treeModel as SceneBuilder.ISceneProps)?.CountPostSelected ?? 0;

		List<ralveto.Project.Props5.EntityID> ISelectionDataProvider.GetSelectedObjects() {
			List<ralveto.Project.Props5.EntityID> entitiesBuffer = new();
			(treeModel as SceneBuilder.ISceneProps)?.GetAllPostSelected(entitiesBuffer);
			return entitiesBuffer;
		}
	}

	public interface ISelectionDataProvider {
		int selectedObjectsCount { get; }
		List<ralveto.Project.Props5.EntityID> GetSelectedObjects();
	}

	public static void HandleCreateMultipleStampsBtnClicked(ISelectionDataProvider data) {
		if (!LSingleton<Stamps>.Instance.HasStampOrCategoryCreatedByUser()) {
			// Users with stamp-management rights can import demo stamps and continue, open Manage
			// Stamps with a new template, or just open Manage Stamps. Other users see the
			// no-rights panel.
			if(RuntimeProperties.Instance.ManageStampsInteractableFlags.Value)
				Singleton<ProjectHasNoStampsPopup>.Instance.ShowHasRightsPanel(() =>
								TaskExtensions.HandleExceptions(HandleAddDemoStampsOnMultipleStampsCreationAsync(data)),
							OpenManageStampsAndCreateNewTemplate,
							OpenManageStamps
					);
			else
				Singleton<ProjectHasNoStampsPopup>.Instance.ShowNoRightsPanel();
			// No stamping happens on this path; only the demo-import callback goes on to
			// MultiStamp.
			return;
		}
		MultiStamp(data);
	}

	static void MultiStamp(ISelectionDataProvider data) {
		// For example, 300 selected objects show the warning instead of the picker.
		if (data.selectedObjectsCount <= 256) {
			Singleton<GUISelectStampPopup>.Instance.Open(stamp => HandleMultiStampSelected(data, stamp), null);
		} else {
			var message = string.Format(UserText.SelectionInspector_LargeMultistampMsgFormat, 256);
			SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(message);
		}
	}

	static void OpenManageStamps() => LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.NOT_SET);
	static void OpenManageStampsAndCreateNewTemplate() => LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.NOT_SET, true);

	static async Task<Result> HandleAddDemoStampsOnMultipleStampsCreationAsync(ISelectionDataProvider data) {
		var res = await StampsHelper.ImportStampsIntoProject_WithMessageAsync();
		// Continues only when the import returns OK, so the count is checked again by MultiStamp.
		if (res == Result.OK)
			MultiStamp(data);
		return res;
	}


	static void HandleMultiStampSelected(ISelectionDataProvider data, NN<IStampDataForList> stamp) {
		var count = data.selectedObjectsCount;
		// The count is read again because the selection can change while the picker is open; above
		// 256 nothing happens.
		if (count <= 256) {
			string abrCaption = "\"" + StampsHelperShared.GetUICaption(stamp.nn.ABR, stamp.nn.desc) + "\"";
			string mess = string.Format(UserText.SelectionInspector_MultistampConfirmationMsgFormat2, abrCaption, count);
			string continueCaption = string.Format(UserText.SelectionInspector_CreateXStampsFormat, count);
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(mess, continueCaption, UserText.Cancel, (isContinue) => CallbackCreateStamps(data, isContinue, stamp));
		}
	}

	static async void CallbackCreateStamps(ISelectionDataProvider data, bool isContinue, NN<IStampDataForList> stamp) {
		if(isContinue) {
			// A null list is treated as empty.
			List<ralveto.Project.Props5.EntityID> entitiesBuffer = data.GetSelectedObjects() ?? new();
			if (entitiesBuffer.Count <= 256) {
				LSingleton<Stamps>.Instance.AddToRecent(stamp.nn.TryGetStamp());

				// Stops if the progress state cannot be opened.
				if(! await aux.SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(string.Empty, "")) return;

				var (processWasDone, res) = await ProgressHelperShared.Run("Create multiple stamps",
					(ctx, pr) => Multistamping.Process<IStampDataForList>(stamp, entitiesBuffer, ctx, pr));

				// Returning here skips both the success navigation and RevertScreen.
				if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested) {
					// user was logged out while wating for response
					return;
				}
				if (processWasDone && res.IsOk) {
					// Edit mode is switched on before the issue tracker opens, so it is already
					// active when the tracker appears.
					Singleton<ToggleIssueModes>.Instance.ToggleOn(eToggleIssueMode.EDIT_MULTI_ISSUE);
					LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
				} else {
					SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
				}
			} else {
				UnityEngine.Debug.LogError("Exception: CallbackCreateStamps should be called when selected objects are less then threshold");
			}
		}
	}

}
