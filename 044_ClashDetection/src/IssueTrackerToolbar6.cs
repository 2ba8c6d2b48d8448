/*
 * Runs the issue tracker toolbar: direct buttons for ruler, section cut, issue, stamp,
 * multi-selection and reporting, plus a "more" dropdown that is rebuilt each time it opens. Init
 * must be called before anything else. It creates the menu builder, combines evented boolean
 * sources into AllTrueProps gates that drive each control's interactable state, wires the click
 * listeners, and follows the shared markers list's clash group mode. Outside code pushes state in
 * through the Toggle and Refresh methods, which set evented properties or focus flags that are
 * read when the menu is next built. Menu choices leave through the public events, and four buttons
 * get hotkey triggers consumed through IConsumer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using vim;
using amazon.lib;
using AppProfiler;
using Dropdown = AppProfiler.Dropdown;
using application.logic;
using aux;
using input2;
using QR;

public class IssueTrackerToolbar6 : MonoBehaviour, IToggleConsumer, IConsumer
{
	/// <summary>
	/// Raised by the more menu entries, and OnMultiSelectClicked also by the multi-selection
	/// toggle; each is invoked with ?. so an event with no subscriber does nothing.
	/// </summary>
	public event System.Action OnExportClicked;
	public event System.Action OnMetatagClicked;
	public event System.Action OnSelectObjectsClicked;
	public event System.Action OnDeleteClicked;
	public event System.Action OnMultiSelectClicked;
	public event System.Action OnGenerateQrCodesClicked;
	public event System.Action OnImportClicked;
	public event System.Action OnUpdateBCFClicked;

	/// <summary>
	/// Collects dropdown options tagged with a running group number: each option takes the group
	/// current when Add is called, so IncreaseGroup between calls starts a new section and Clear
	/// resets the list and the group to 0.
	/// </summary>
	private class DropdownMenuBuilder
	{
		private int group;
		private DropdownElement focusedPrefab;
		private List<DropdownOptions> options = new();

		public DropdownMenuBuilder(DropdownElement focusedPrefab)
		{
			this.focusedPrefab = focusedPrefab;
		}

		public void Clear()
		{
			options.Clear();
			group = 0;
		}

		public void IncreaseGroup()
		{
			group++;
		}

		public void Add(string name, bool isFocused, bool isInteractable, System.Action callback)
		{
			// A focused option gets focusedPrefab as its element and an unfocused one gets null;
			// the second argument is always null here.
			options.Add(new DropdownOptions(name, null, isFocused ? focusedPrefab : null, callback, group, isInteractable));
		}

		/// <summary>
		/// Returns the builder's own list field, not a new list.
		/// </summary>
		public List<DropdownOptions> GetOptions()
		{
			return options;
		}
	}

	/// <summary>
	/// Adapts a Unity Button to IInteractable so buttons and the toggle share the single binding
	/// loop in InitProps.
	/// </summary>
	private class ButtonWrapper : IInteractable
	{
		private Button button;

		public bool Interactable
		{
			get { return button.interactable; }
			set { button.interactable = value; }
		}

		public ButtonWrapper(Button button)
		{
			this.button = button;
		}
	}

	/// <summary>
	/// ToggleButton6 is only driven through SetInteractable here, so the wrapper keeps the last
	/// value itself to serve the getter.
	/// </summary>
	private class ToggleWrapper : IInteractable
	{
		private bool interactable;
		private ToggleButton6 button;

		public bool Interactable
		{
			get { return interactable; }
			set { interactable = value; button.SetInteractable(value); }
		}

		public ToggleWrapper(ToggleButton6 button)
		{
			this.button = button;
		}
	}

	/// <summary>
	/// Lets the more menu show an externally connected button as an entry; before Connect it
	/// reports invisible and not interactable, and Click does nothing.
	/// </summary>
	private class ContextMenuButtonPresenter
	{
		private IIconButtonConnection connection;

		public void Connect(IIconButtonConnection pConnection)
		{
			connection = pConnection;
		}

		public bool IsVisible()
		{
			return connection != null && connection.visible.Value;
		}

		public bool IsInteractable()
		{
			return connection != null && connection.interactable.Value;
		}

		public void Click()
		{
			connection?.Click();
		}
	}

	[SerializeField]
	private Button ruler;
	[SerializeField]
	private Button sectionCut;
	[SerializeField]
	private Button createIssue;
	[SerializeField]
	private Button createStamp;
	[SerializeField]
	private ToggleButton6 multiSelection;
	[SerializeField]
	private Button reporting;
	[SerializeField]
	private ToggleButton6 moreToggle;
	[SerializeField]
	private Dropdown moreMenu;
	[SerializeField]
	private DropdownElement focusedContextMenuButtonPrefab;

	private ui6Connection.IconBtnPresenter rulerButtonPS;
	private ContextMenuButtonPresenter exportToPDFButtonPS;

	/// <summary>
	/// Combined gates built in InitProps from lists of evented booleans; their Value is read when
	/// the menu is built and their OnChanged drives the direct buttons.
	/// </summary>
	private AllTrueProps createIssueButtonInteractableFlags;
	private AllTrueProps createStampButtonInteractableFlags;
	private AllTrueProps exportPDFButtonInteractableFlags;
	private AllTrueProps importButtonInteractableFlags;
	private AllTrueProps commonButtonsInteractableFlags;
	private AllTrueProps exportButtonsInteractableFlags;
	private AllTrueProps editTagsButtonInteractableFlags;
	private AllTrueProps manageStampsButtonInteractableFlags;

	/// <summary>
	/// Local inputs to the gates, set by ToggleOperationsActive, RefreshStampButtonInteractable,
	/// HandleListStateChanged and ToggleExportPDFButtonInteractable.
	/// </summary>
	private EventedProperty<bool> isButtonsStateActive = new EventedProperty<bool>();
	private EventedProperty<bool> stampButtonInteractableProp = new EventedProperty<bool>();
	private EventedProperty<bool> notClashGroupMode = new EventedProperty<bool>();
	private EventedProperty<bool> isExportPDFCanBeInteractable = new EventedProperty<bool>();

	/// <summary>
	/// Seeded with empty lambdas so the delegate handed to CallActionOrShowUnavaliableMessage is
	/// never null.
	/// </summary>
	public event System.Action OnCreateIssue = () => { };
	public event System.Action OnCreateStamp = () => { };

	/// <summary>
	/// Set by the Toggle methods and read only in BuildMoreContextMenuAndOpenIt, so a change while
	/// the menu is open shows on the next build.
	/// </summary>
	private bool isMetatagFocused;
	private bool isSelectObjectsFocused;
	private bool isUpdateBCFFocused;
	private bool isExportFocused;
	private bool isDeleteFocused;
	private bool isMultiSelectionFocused;
	private bool isGenerateQrCodesFocused;

	private DropdownMenuBuilder dropdownMenuBuilder;

	/// <summary>
	/// Kept so the previous wrapper can be cleared before a new connection replaces it.
	/// </summary>
	private IconButtonConnectionWrapper2 currentRulerConnection;
	private IconButtonConnectionWrapper2 currentExport2PdfConnection;

	/// <summary>
	/// The Refresh methods depend on objects created here (presenters,
	/// exportPDFButtonInteractableFlags), so they must be called after Init.
	/// </summary>
	public void Init()
	{
		dropdownMenuBuilder = new DropdownMenuBuilder(focusedContextMenuButtonPrefab);
		InitProps();

		// ruler
		rulerButtonPS = new ui6Connection.IconBtnPresenter(ruler);

		exportToPDFButtonPS = new ContextMenuButtonPresenter();

		// sectionCut
		sectionCut.onClick.AddListener(SectionCut_clickCallback);
		// createIssue
		createIssue.onClick.AddListener(() => MarkersHelperShared.CallActionOrShowUnavaliableMessage(OnCreateIssue));
		createStamp.onClick.AddListener(() => MarkersHelperShared.CallActionOrShowUnavaliableMessage(OnCreateStamp));
		multiSelection.OnClick.AddListener(() => OnMultiSelectClicked?.Invoke());
		reporting.onClick.AddListener(OnReportingClickedHandler);

		// moreMenu
		moreMenu.IsVisible.SetHandlerAndCall(value => moreToggle.SetState(value));
		moreToggle.OnClick.AddListener(BuildMoreContextMenuAndOpenIt);

		// Clash group mode of the shared markers list disables the common, import and export
		// actions through notClashGroupMode. It is read from the list here and then updated on each state change.
		GUIMarkersList6.Instance.OnStateChanged += HandleListStateChanged;
		notClashGroupMode.Value = !GUIMarkersList6.Instance.isClashGroupMode;
	}

	public void RefreshRulerButton(IconButtonConnection connection)
	{
		currentRulerConnection?.Clear();
		// The ruler wrapper gets no extra interactable gate, unlike the PDF export wrapper.
		currentRulerConnection = new IconButtonConnectionWrapper2(connection, null, null);
		rulerButtonPS.Connect(currentRulerConnection);
	}

	public void RefreshExportToPdfButton(IconButtonConnection connection)
	{
		currentExport2PdfConnection?.Clear();
		// The PDF export connection is gated by operations being active and
		// isExportPDFCanBeInteractable.
		currentExport2PdfConnection = new IconButtonConnectionWrapper2(connection, null, exportPDFButtonInteractableFlags);
		exportToPDFButtonPS.Connect(currentExport2PdfConnection);
	}

	public void ToggleOperationsActive(bool active)
	{
		isButtonsStateActive.Value = active;
	}

	public void ToggleExportPDFButtonInteractable(bool interactable)
	{
		isExportPDFCanBeInteractable.Value = interactable;
	}

	public void RefreshStampButtonInteractable(bool interactable)
	{
		stampButtonInteractableProp.Value = interactable;
	}

	/// <summary>
	/// Unlike the other Toggle methods, this also updates the visible toggle button, not just the
	/// focus flag.
	/// </summary>
	public void ToggleMultiselect(bool state)
	{
		multiSelection.SetState(state);
		isMultiSelectionFocused = state;
	}

	public void ToggleSelectObjects(bool state)
	{
		isSelectObjectsFocused = state;
	}

	public void ToggleGenerateQrCodes(bool state)
	{
		isGenerateQrCodesFocused = state;
	}

	public void ToggleMetatag(bool state)
	{
		isMetatagFocused = state;
	}

	public void ToggleUpdateBFF(bool state)
	{
		isUpdateBCFFocused = state;
	}

	public void ToggleExport(bool state)
	{
		isExportFocused = state;
	}

	public void ToggleDelete(bool state)
	{
		isDeleteFocused = state;
	}

	private void SectionCut_clickCallback()
	{
		// The screen switches only once the issue is open in 3D or the scene has loaded; see
		// Open3dOrIssueAndExecuteCallback.
		Open3dOrIssueAndExecuteCallback(() => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT);
	}

	private void InitProps()
	{
		// Gates the multi-selection toggle and the menu's multi-edit, select objects, location
		// tags and delete entries.
		commonButtonsInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, RuntimeProperties.Instance.IsChangeOperationsEnabled, notClashGroupMode });
		// Import also requires standalone mode and create-issue permission; export, BCF update and
		// QR codes share exportButtonsInteractableFlags.
		importButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, RuntimePropertiesShared.IsStandalone, RuntimeProperties.Instance.IsChangeOperationsEnabled, RuntimeProperties.Instance.IsCreateIssueOperationEnabled, notClashGroupMode });
		exportButtonsInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, RuntimePropertiesShared.IsStandalone, notClashGroupMode });
		exportPDFButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, isExportPDFCanBeInteractable });
		createIssueButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, RuntimeProperties.Instance.CreateIssueInteractableFlags });
		// Takes createIssueButtonInteractableFlags as one of its inputs, so issue-creation flags
		// also feed the stamp button.
		createStampButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, stampButtonInteractableProp, createIssueButtonInteractableFlags });
		editTagsButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, RuntimeProperties.Instance.IsChangeOperationsEnabled, RuntimeProperties.Instance.IsLoadedCloudProject, RuntimeProperties.Instance.IsEverythingConnected, RuntimeProperties.Instance.isManageIssueTagsAcrossProjectOperationEnabled, RuntimeProperties.Instance.IsCreateTagOperationEnabled });
		manageStampsButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, RuntimeProperties.Instance.ManageStampsInteractableFlags });

		// The VR input is a new property built from VRManagerShared.Active at this moment and not
		// stored, so nothing here updates it later.
		AllTrueProps sectionCutButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>>
		{
			new EventedProperty<bool>(!VRManagerShared.Active),
			RuntimeProperties.Instance.IsLoadedProjectHasScene
		});

		// Reporting binds straight to the cloud-project flag with no combined gate.
		var buttonToFlagsMap = new Dictionary<IInteractable, IGetEventedProperty<bool>>
		{
			{ new ButtonWrapper(sectionCut), sectionCutButtonInteractableFlags },
			{ new ButtonWrapper(createIssue), createIssueButtonInteractableFlags },
			{ new ButtonWrapper(createStamp), createStampButtonInteractableFlags },
			{ new ToggleWrapper(multiSelection), commonButtonsInteractableFlags },
			{ new ButtonWrapper(reporting), RuntimeProperties.Instance.IsLoadedCloudProject }
		};

		foreach (var kvp in buttonToFlagsMap)
		{
			var btn = kvp.Key;
			var flags = kvp.Value;
			// Applies the current value first and then subscribes, so each control starts correct
			// and follows later changes; the handlers are never removed.
			btn.Interactable = flags.Value;
			flags.OnChanged += state => btn.Interactable = state;
		}

		InitHotkeys();
	}
	/// <summary>
	/// Clicking while the menu is open only hides it. Otherwise the options are rebuilt from the
	/// flag values at this moment, which are not updated while the menu stays open.
	/// </summary>
	private void BuildMoreContextMenuAndOpenIt()
	{
		if (moreMenu.IsVisible.Value)
		{
			moreMenu.Hide();
			return;
		}

		dropdownMenuBuilder.Clear();

		// Groups come out as 0 for the four edit entries, 1 for import through QR codes, and 2 for
		// tags, stamps and workflows.
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_MultiEditIssues, isMultiSelectionFocused, commonButtonsInteractableFlags.Value, () => OnMultiSelectClicked?.Invoke());
		// Select objects is listed only when the loaded project has a scene.
		if (RuntimePropertiesShared.Instance.IsLoadedProjectHasScene.Value)
			dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_SelectObjectsInIssues, isSelectObjectsFocused, commonButtonsInteractableFlags.Value, () => OnSelectObjectsClicked?.Invoke());
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_UpdateIssuesLocationTags, isMetatagFocused, commonButtonsInteractableFlags.Value, () => OnMetatagClicked?.Invoke());
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_DeleteIssues, isDeleteFocused, commonButtonsInteractableFlags.Value, () => OnDeleteClicked?.Invoke());

		dropdownMenuBuilder.IncreaseGroup();
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_ImportIssues, false, importButtonInteractableFlags.Value, () => OnImportClicked?.Invoke());
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_ExportIssues, isExportFocused, exportButtonsInteractableFlags.Value, () => OnExportClicked?.Invoke());
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_UpdateBCF, isUpdateBCFFocused, exportButtonsInteractableFlags.Value, () => OnUpdateBCFClicked?.Invoke());
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_Reporting, false, RuntimeProperties.Instance.IsLoadedCloudProject.Value, OnReportingClickedHandler);
		// The PDF entry exists only while a connection is present and visible, and it forwards its
		// click to that connection.
		if (exportToPDFButtonPS.IsVisible())
		{
			dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_ExportSheetToPDF, false, exportToPDFButtonPS.IsInteractable(), exportToPDFButtonPS.Click);
		}
		if (QrCodesHelper.IsQrCodesAvailable)
		{
			dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_GenerateQrCodes, isGenerateQrCodesFocused, exportButtonsInteractableFlags.Value, () => OnGenerateQrCodesClicked?.Invoke());
		}

		dropdownMenuBuilder.IncreaseGroup();
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_ManageTags, false, editTagsButtonInteractableFlags.Value, ManageTagsClickedHandler);
		dropdownMenuBuilder.Add(UserText.IssueTracker_Toolbar_ManageStamps, false, manageStampsButtonInteractableFlags.Value, ManageStampsClickedHandler);
		// Shown only when workflows are enabled for the project and the user may manage them, and
		// then always interactable; its label is localized directly from a key.
		if (LoadedProject.Instance.Params.isWorkflowEnabled && LoadedProject.IsProjectOperationEnabled(Marker.OP.ManageIssueWorkflows))
		{
			dropdownMenuBuilder.Add("IssueTracker.Toolbar.ManageStatusesAndTypes".LocalizeString(), false, true, ManageStatusesAndTypesHandler);
		}

		moreMenu.SetOptions(dropdownMenuBuilder.GetOptions());
		// The dropdown opens anchored to the toggle's RectTransform.
		moreMenu.OpenBySquareButton(moreToggle.transform as RectTransform);
	}

	private void OnReportingClickedHandler()
	{
		// The statistic is recorded before the project's reporting page is opened.
		Statistics.AddStat(StatActionType.openIssueTrackerReporting);
		UnityHelpersShared.OpenURL(Web.GetProjectPageUrl(LoadedProject.Instance.Id(), Web.ProjectPage.reporting));
	}

	private void ManageTagsClickedHandler()
	{
		Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.EDIT_ISSUES_TAGS_SCREEN;
	}

	private void ManageStampsClickedHandler()
	{
		// The return mode is chosen by whether the fullscreen sheet view is visible at the time of
		// the click.
		ManageStampsUI.ReturnMode mode = LSingleton<SheetFullscreenLogic>.Instance.IsVisible ? ManageStampsUI.ReturnMode.SHEETS_ISSUE_TRACKER : ManageStampsUI.ReturnMode.SCENE_ISSUE_TRACKER;
        LSingleton<ManageStampsLogic>.Instance.Open(mode, false);
	}
	private static void ManageStatusesAndTypesHandler()
	{
		UserInfo user = UserInfo.CurrentUser;
		// Builds the workflow settings URL from the user's server region and the loaded project,
		// then wraps it in a workspace redirect URL before opening it.
		string url = $"{WebHelper.GetProjectBaseUrl(user.ServerRegion, LoadedProject.Instance)}/workflows-settings/workflow";
		UnityHelpersShared.OpenURL(WebHelper.GenerateWorkspaceRedirectUrl(user, url));
	}
	private void HandleListStateChanged(GUIMarkersList6.ChangeData change)
	{
		GUIMarkersList6 list = GUIMarkersList6.Instance;
		// The change data is ignored; the flag is re-read from the list on every change.
		notClashGroupMode.Value = !list.isClashGroupMode;
	}

	/// <summary>
	/// Filled by InitHotkeys during Init.
	/// </summary>
	List<TriggerData> triggers;

	/// <summary>
	/// Always reports active.
	/// </summary>
	bool IToggleConsumer.IsActive => true;

	void IConsumer.Consume(IReusableData inputData)
	{
		// Hands the input to Strategy to be matched against this toolbar's triggers.
		Strategy.Consume(inputData, triggers);
	}

	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Toolbar");
		// Writes a "Toolbar" label followed by the triggers to the input log.
		UIHelperShared.Fill(log, triggers, true);
	}

	private void InitHotkeys()
	{
		IssueTrackerToolbar6 obj = this;
		List<TriggerData> list = new List<TriggerData>();
		// One trigger per button with its shortcut config, four in all: issue, stamp, ruler and
		// section cut.
		list.Add(UIHelperShared.TryGenerateWithTooltip(createIssue, Input2.createIssueConfig));
		list.Add(UIHelperShared.TryGenerateWithTooltip(createStamp, Input2.createStampConfig));
		list.Add(UIHelperShared.TryGenerateWithTooltip(ruler, Input2.rullerShortcut));
		list.Add(UIHelperShared.TryGenerateWithTooltip(sectionCut, Input2.sectionCutShortcut));
		obj.triggers = list;
	}

	/// <summary>
	/// Static, so the ruler can be opened without a toolbar instance.
	/// </summary>
	public static void OpenRulerIn3D()
	{
		Open3dOrIssueAndExecuteCallback(() => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.RULER_SCREEN);
	}

	private static void Open3dOrIssueAndExecuteCallback(System.Action successCallback)
	{
		// Matches only when the selected issue, its selectedData and its Camera are all non-null;
		// the issue is then opened in 3D with the selected clash id, and the callback is passed
		// along.
		if (IssueTrackerScreen.markersList.selectedIssue is { selectedData: { Camera: { } } })
		{
			MarkersHelper.OpenIn3D(IssueTrackerScreen.markersList.selectedIssue, IssueTrackerScreen.markersList.selectedClashId, successCallback);
		}
		else
		{
			// Otherwise the scene is loaded if needed, and the callback runs only when the
			// reported state is Loaded; any other state drops it.
			Scene3DHelper.LoadTheSceneIfNotLoaded(state => { if (state == SceneLoader.StateEnum.Loaded) { successCallback?.Invoke(); } }, true);
		}
	}
}
