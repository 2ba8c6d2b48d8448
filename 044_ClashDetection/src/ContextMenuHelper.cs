/*
 * Builds and shows the right-click context menu for the 3D scene. ClickAndShowContextMenu finds
 * the hit under a UI position. It selects the clicked object only when nothing is already
 * selected, then asks the caller's getter for the actions and shows them. Get3DMenuActions
 * assembles the action list in numbered groups, and most entries appear only when the selection is
 * non-empty. Visual operations go through ContextMenu_SelectedVisual: colour and transparency
 * first open a picker and apply later from its callback, while the rest apply at once through
 * DoVisualOP. Jump to 2D gathers sheets near the camera, lets the user pick one, and opens it
 * focused on the matching viewport.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

public static class ContextMenuHelper {

	/// <summary>
	/// Both menus are looked up from their singletons on every access; no reference is cached here.
	/// </summary>
	static ContextMenu_3D contextMenu => Singleton<ContextMenu_3D>.Instance;
	static TransparencyMenu_3D contextMenuTransparency => Singleton<TransparencyMenu_3D>.Instance;

	public static void ClickAndShowContextMenu(Vector2 positionUI, Func<Hit3D, List<ContextMenu_3D.DropdownActon>> actionsGetter) {
		var model = SceneBuilder.Instance;
		// The property pattern is false when the scene or its tree model is null, so a missing
		// scene counts as "nothing selected".
		bool isSomeObjectSelected = model is { TreeModel: { CountSelected: > 0 } };
		var hit = Clicks3DHelperShared.GetHitByUIPos(positionUI);
		// An existing selection is kept, so the menu acts on the whole selection instead of
		// replacing it with the clicked object.
		if (!isSomeObjectSelected) {
			NN<SceneBuilder.Obj>? nn = Clicks3DHelperShared.TryGetClickedObjectOrClash(hit);
			if (nn != null) {
				var resolutionType = SettingsService.Instance.CurrentSettings.SelectionResolution.Value;
				// Selection happens before actionsGetter runs, so Get3DMenuActions already sees
				// CountSelected > 0 and includes the selection-only entries.
				Clicks3DHelper.RightClickSelect(nn.Value, resolutionType);
			}
		}
		// The getter receives the same hit used for selection; Get3DMenuActions passes it on to
		// Test Fit.
		var actions = actionsGetter(hit);
		contextMenu.Show(positionUI, actions);
	}


	public static void ContextMenu_UnselectAll() {
		Statistics.AddStat(vim.StatActionType.CONTEXT_MENU_UNSELECT_ALL);
		SceneBuilder.Instance?.TreeModel.UnSelectedAll();
	}
	public static void ContextMenu_UnloadAllLinksExceptCurrentSelection() {
		Statistics.AddStat(vim.StatActionType.CONTEXT_MENU_UNLOAD_ALL_EXCEPT_CURRENT_SELECTION);
		HelperV5.UnloadAllLinksExceptCurrentSelection();
	}

	static void ContextMethod_OpenTestFit(Hit3D hit) {
		TestFit.TestFitScreen.Instance.Open(hit);
	}

	public static void ContextMenu_UnloadLinksByCurrentSelection() {
		Statistics.AddStat(vim.StatActionType.CONTEXT_MENU_UNLOAD_BY_CURRRENT_SELECTION);
		HelperV5.UnloadLinksByCurrentSelection();
	}

	static void ContextMenu_AddCustomProperty() {
		Statistics.AddStat(vim.StatActionType.PROPERTIES_SAVE_INVOKED_FROM_CONTEXT_MENU);
		Properties.PropertiesController.AddCustomPropertyToSelectedEntities();
	}

	/// <summary>
	/// The statistic is recorded before the clash selection is awaited.
	/// </summary>
	static async void ContextMenu_SelectClashes() {
		Statistics.AddStat(vim.StatActionType.CONTEXT_MENU_SELECT_CLASHES);

		await LSingleton<ClashOperation>.Instance.SelectClashesAndExpandToSelectionAsync();

	}

	public static void ContextMenu_FocusOnCurrentSelection() {
		Statistics.AddStat(vim.StatActionType.CONTEXT_MENU_FOCUS_ON_OBJECTS);
		HelperV5.FocusOnCurrentSelection();
	}

	public static ContextMenu_3D.DropdownActon CreateContextMenuVisualOperation(int groupID, SceneBuilder.VisualOperationEnum op, string hotkey = null) {
		// The lambda captures op, so each entry applies its own operation when clicked.
		return new ContextMenu_3D.DropdownActon(UserText.GetVisualOperationName(op), () => ContextMenu_SelectedVisual(op), groupID, hotkey);
	}
	static void ContextMenu_SelectedVisual(SceneBuilder.VisualOperationEnum op) {
		// ISOLATE uses the default isolate-in-transparency data, and every other op is sent
		// without parameters.
		if(op == SceneBuilder.VisualOperationEnum.COLOR) {
			ShowColorPopup();
		} else if(op == SceneBuilder.VisualOperationEnum.TRANSPARENT) {
			ShowTransparentContextMenu();
		} else if(op == SceneBuilder.VisualOperationEnum.ISOLATE) {
			DoVisualOP(SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
		} else {
			DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(op));
		}
		// The statistic is recorded as soon as a picker opens, whether or not a value is chosen
		// later.
		Statistics.AddVisualOPStat(vim.StatActionType.CONTEXT_MENU_VISUAL_OP, op);
	}
	static void ShowTransparentContextMenu() {
		// The transparency menu opens at the current mouse position converted to UI coordinates,
		// not at the original right-click position.
		Vector2 pos = UnityHelpersShared.AdoptScreenToUI(Input.mousePosition);
		contextMenuTransparency.Show(pos, DoTransparencyVisualOperation);
	}
	static void DoTransparencyVisualOperation(TransparencyV5.Level? level) {
		// A null level falls back to the parameterless ALPHA operation.
		if(level != null) DoVisualOP(SceneBuilder.VisualOpData.CreateTransparency(level.Value));
		else DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ALPHA));
	}

	static void DoVisualOP(SceneBuilder.VisualOpData op) {
		AppearanceProfilerController.DoVisualOperationsWithIsolationLogic(op);
	}



	public static List<ContextMenu_3D.DropdownActon> Get3DMenuActions(
		Hit3D hit,
		Action showPropertiesAction = null,
		Action openMultiselectModeAction = null,
		bool showTestFit = true
	)
	{
		// 16 is only an initial capacity; the list grows if more entries are added.
		List<ContextMenu_3D.DropdownActon> opActons = new(16);

		//selected data
		var countSelected = SceneBuilder.Instance?.TreeModel.CountSelected ?? 0;
		bool isSelected = countSelected > 0;

		// Entries sharing a groupID are added next to each other; the values 0, 2, 5, 10 and 16
		// only need to differ between groups.
		int groupID = 0;
		if(isSelected) {
			string hotkey = null;
			hotkey = input2.Input2.GetHideUnhideHotKeyString();
			opActons.Add(CreateContextMenuVisualOperation(groupID, SceneBuilder.VisualOperationEnum.HIDE, hotkey));
			opActons.Add(CreateContextMenuVisualOperation(groupID, SceneBuilder.VisualOperationEnum.GHOST));
			opActons.Add(CreateContextMenuVisualOperation(groupID, SceneBuilder.VisualOperationEnum.ISOLATE));
		}
		//appearance
		groupID = 2;
		if(isSelected) {
			opActons.Add(CreateContextMenuVisualOperation(groupID, SceneBuilder.VisualOperationEnum.TRANSPARENT));
			opActons.Add(CreateContextMenuVisualOperation(groupID, SceneBuilder.VisualOperationEnum.COLOR));
		}

		// GOTO 2D
		groupID = 5;
		opActons.Add(new ContextMenu_3D.DropdownActon(UserText.JumpTo2D, ContextMenu_JumpTo2D, groupID));

		//view
		if(isSelected)//focus on everything does not work
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.FocusOnObjects, ContextMenu_FocusOnCurrentSelection, groupID));
		if(isSelected)
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.FitSectionBox, PutSectionBoxAroundSelectedObjects, groupID));
		// The switchback entry appears only where Input2 reports a switchback platform, and its
		// stat type is KEY_SWITCHBACK_PRESSED.
		if(input2.Input2.IsSwitchbackPlatform) {
			string switchbackSelectedHotKey = input2.Input2.GetSwitchbackHotKeyString();
			ContextMenu_3D.DropdownActon switchbackMenuAction = new ContextMenu_3D.DropdownActon(SwitchbackHelper.GetSwitchbackCaption(), () => SwitchbackHelper.SwitchbackCurrentViewOrMessage(vim.StatActionType.KEY_SWITCHBACK_PRESSED, true), groupID, switchbackSelectedHotKey);
			opActons.Add(switchbackMenuAction);
		}
		// Select Clashes is offered only while a clash operation exists, regardless of selection.
		if(LSingleton<ClashOperation>.Instance.Exists)
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.SelectClashes, ContextMenu_SelectClashes, groupID));

		// PROPERTIES
		groupID = 10;
		if(isSelected && showPropertiesAction != null)
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.ShowProperties, showPropertiesAction, groupID));
		if(RuntimeProperties.Instance.IsAssignOrManageObjectPropertiesEnabled.Value && isSelected)
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.Properties_AddCustomProperty, ContextMenu_AddCustomProperty, groupID));

		//testfit
		if(showTestFit && SceneBuilder.IsTestFitAvailable)
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.OpenTestFit, () => ContextMethod_OpenTestFit(hit), groupID));

		//unload
		if(isSelected) {
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.UnloadLinks, ContextMenu_UnloadLinksByCurrentSelection, groupID));
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.UnloadOtherLinks, ContextMenu_UnloadAllLinksExceptCurrentSelection, groupID));
		}

		// unselect
		opActons.Add(CreateContextMenuVisualOperation(groupID, SceneBuilder.VisualOperationEnum.SHOW, null));
		if(isSelected)
			opActons.Add(new ContextMenu_3D.DropdownActon(UserText.UnselectAll, ContextMenu_UnselectAll, groupID));

		if(openMultiselectModeAction != null) {
			// Tablets get the UserText caption; other platforms get a caption from a localization
			// key.
			string caption = RuntimePropertiesShared.IsTablet.Value ? UserText.EnterMultiselectMode : "Multiselect.SelectBox.ContextMenu".LocalizeString();
			opActons.Add(
				new ContextMenu_3D.DropdownActon(caption, openMultiselectModeAction, groupID, SelectBox.SelectBoxManager.GetHotkeyName())
			);
		}

		groupID = 16;
		// countSelected is captured when the menu is built. At click time the lambda sizes its
		// buffer with that count and asks GetSelected for that many entries starting at index 0.
		if(countSelected > 0 && QR.QrCodesHelper.IsQrCodesAvailable) {
			string qrGenerateCaption = countSelected == 1 ? UserText.QR_Generate_Single : UserText.QR_Generate_Multiple;
			opActons.Add(new ContextMenu_3D.DropdownActon(qrGenerateCaption, () => {
				List<ralveto.Project.Props5.EntityID> goIDsBuffer = new List<ralveto.Project.Props5.EntityID>(countSelected);
				SceneBuilder.Instance.TreeModel.GetSelected(goIDsBuffer, 0, countSelected);
				QR.LinkToObjectPopup.Instance.Open(goIDsBuffer);
			}, groupID));
		}

		return opActons;
	}


	static void ContextMenu_JumpTo2D() {

		Dictionary<ralveto.Project.Sheet, SheetsHelper.PortSort> sheet2projection;
		// collect all port ids suitable for our position
		List<SheetFilterWrapper> availableSheetPorts = SheetsHelper.GetSheetsToJumpFrom3D(UnityHelpersShared.CameraTransform.position, out sheet2projection);

		//if there are more than one we need to select
		if(availableSheetPorts.Count > 0) {
			//select one. list of ports to select from plus default should be first to select
			Singleton<ui6.PopupSelectDocumentPanel6>.Instance.Show(availableSheetPorts, availableSheetPorts[0], sheet => {
				// do not allow click on 2D when netwrok is in control
				var localUser = amazon.lib.Notifier.NetworkBaseClient.Instance.LocalUser;
				// While the local user's camera share state is READ_AS_PRIMARY, the chosen sheet
				// is ignored and nothing opens.
				if(localUser?.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.READ_AS_PRIMARY) return;

				HandleSheet2JumpIsSelected(sheet, sheet2projection);
			});
		}
		//do nothing, no options
		else {
			// With no candidate sheets, only an information trace is written.
			Trace.Information(UserText.NoSheetsIn3Dproximity);
		}
	}

	/// <summary>Allow to jump to selected sheet (with actual satisfied view port)</summary>
	static void HandleSheet2JumpIsSelected(SheetFilterWrapper sheetWrapper, Dictionary<ralveto.Project.Sheet, SheetsHelper.PortSort> sheet2Projection) {

		var sheet = sheetWrapper?.sheet;
		// Returns silently for a null wrapper, or for a sheet with no projection entry from
		// GetSheetsToJumpFrom3D.
		if (sheet == null || !sheet2Projection.TryGetValue(sheet, out var port))
			return;

		// transform point
		Vector2 portUV = SheetsHelper.TransformPortUV2SheetUV(sheet.sheet, port.viewport, port.portUV);

		//approximate zoom in
		float zoom = 6f;
		// A zoom of 6 gives a focus rect of (1/6, 1/6), about 0.167 of the sheet's UV extent,
		// placed at portUV.
		Vector2 size = Vector2.one / zoom;


		// start sheet with to needed port
		var openData = new SheetOpenData((sheet as ralveto.Project.Document).UUID, SheetOpenData.Mode.NORMAL);
		openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnRect(portUV, size);
		LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
	}

	static void PutSectionBoxAroundSelectedObjects() {
		var model = SceneBuilder.Instance?.TreeModel;
		if(model == null)
			return;

		Vector3 minBox = new Vector3();
		Vector3 maxBox = new Vector3();

		// The box is fitted to the selection's AABB and is skipped when that box is empty. The
		// statistic is recorded only when the cut is applied.
		if(model.CountSelected > 0) {
			model.GetIsSelectedAABB(out minBox, out maxBox);
			if(!CameraHelper.IsCubeEmpty(minBox, maxBox)) {
				Singleton<SectionBoxModel>.Instance.CutObjectsByBox(minBox, maxBox, false);
				Statistics.AddStat(vim.StatActionType.CONTEXT_MENU_FIT_SECTION_BOX);
			}
		}
	}





	static void ShowColorPopup() {
		// Choosing Back applies no visual operation.
		Action callbackBack = () => {
			// do nothing
		};

		Action callbackToDefault = () => {
			// Choosing "to default" applies DEFAULTSEMANTIC3DVIEW instead of a colour.
			DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.DEFAULTSEMANTIC3DVIEW));//will not used reset
		};

		Action<Color32> callbackColorSelected = (color) => {
			DoVisualOP(SceneBuilder.VisualOpData.CreateColor(color));
		};

		// The picker starts from the last used colour, and a chosen colour goes through DoVisualOP
		// like the other operations.
		ui5.ColorPickerScreen.Instance.OpenWithLastUsedColor(callbackBack, callbackToDefault, callbackColorSelected);
	}

}
