/*
 * Runs the results view for one clash test at a time. It keeps the current test and its neighbours
 * in the list, and sends toolbar, context-menu and dialog actions (rename, group, ungroup, run,
 * sync, lock, relinquish) to ClashTestsManager and the result panel. Activate subscribes to every
 * event source and loads the current test; Close unsubscribes and closes it. Switching tests
 * closes the old one before loading the new one. Each load is queued on SceneOperationsQueue and
 * ends in RefreshClashData, which rebuilds the panel, filters and captions. Marker changes that
 * arrive while the window is not active are queued in accumulatedChanges and replayed when the
 * window is activated again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppProfiler;
using aux;
using ClashDetection;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using info;
using JetBrains.Annotations;
using static Properties.InputWindow;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using vim;
using Connector = Properties.InputWindow.Connector;
using Marker = vim.Marker;
using FiltersController = ClashDetection.ResultsPanel.FiltersController;
using eHeaderType = ClashDetection.ResultsPanel.eHeaderType;

namespace ClashDetection
{
	/// <summary>
	/// Implements IMode. The owner is expected to call Activate before use and Close afterwards. It
	/// also forwards window state through WindowChangedStateHandler so the class knows when to
	/// defer updates.
	/// </summary>
	public class ClashResultMode : IMode
	{
		/// <summary>
		/// Bundle of scene references handed in by the owner. Init copies it into the context
		/// field, and every UI call in the class goes through that copy.
		/// </summary>
		public struct Context
		{
			public ResultPanelController ResultPanel;
			public GameObject ResultsTab;
			public FiltersController Filters;
			public ResultsPanelToolbar Toolbar;
			public ClashResultTopBar TopToolbar;
			public AppProfiler.Dropdown ContextMenu;
			public GameObject LoadingScreen;
			/// <summary>
			/// These two sprites are swapped onto the ungroup button by RefreshToolbar. The cross
			/// is used when the button would explode whole groups or is disabled. The arrow is used
			/// when the selection holds at least one clash to remove from its group.
			/// </summary>
			public Sprite UngroupArrowSprite;
			public Sprite UngroupCrossSprite;
		}

		/// <summary>
		/// Static, so one presenter is shared by every instance. The constructor that takes
		/// clashNumToSelect creates it the first time it finds the field null, and later instances
		/// reuse it.
		/// </summary>
		private static ManualIssueCreationWarningPopupPresenter manualIssueCreationWarningPopup = null;

		private Context context;

		private ClashTestDataWrapper currentTest;

		/// <summary>
		/// Setting Value raises OnChanged. Subscribe attaches handlers that enable the top bar's
		/// previous and next buttons only while a neighbour exists.
		/// </summary>
		private EventedProperty<ClashTestDataWrapper> prevClashTest = new EventedProperty<ClashTestDataWrapper>();
		private EventedProperty<ClashTestDataWrapper> nextClashTest = new EventedProperty<ClashTestDataWrapper>();

		private Connector inputWindowConnector;

		/// <summary>
		/// Raised with Guid.Empty when the current test is removed. Raised with the current test's
		/// GUID when that test stops being visible or the back button is pressed.
		/// </summary>
		public event Action<Guid> OnExitFromModeAndSelectClashTestRequested;

		/// <summary>
		/// Starts true and is updated by WindowChangedStateHandler. While it is false, marker
		/// updates are queued and a change of the manager's current test is only flagged, so no
		/// work is done on a hidden panel.
		/// </summary>
		private bool isWindowActive = true;

		/// <summary>
		/// One deferred marker update for one clash. The clash is found again by ClashGUID when the
		/// update is applied. Each flag is checked on its own, so a clash whose presenter was
		/// recycled in the meantime is just skipped.
		/// </summary>
		struct AccumulatedChanges
		{
			public Guid ClashGUID;
			public Guid MarkerGUID;
			public bool MarkerFieldsChanged;
			public bool AddedIssue;
			public bool RemovedIssue;
		}

		/// <summary>
		/// Filled only while the window is inactive. It is replayed in arrival order by
		/// ApplyAllAccumulatedChanges. It is cleared by RefreshClashData, because a reload already
		/// reflects these updates.
		/// </summary>
		private List<AccumulatedChanges> accumulatedChanges = new();

		/// <summary>
		/// A clash number to select after the first load. RefreshClashData reads it once and then
		/// sets it to null, even when no clash has that number.
		/// </summary>
		private long? clashNumToSelect;
		/// <summary>
		/// Set by the run handlers so that only the next panel refresh applies the default sort.
		/// RefreshClashData resets it right after using it.
		/// </summary>
		private bool runDefaultSortComparerOnRefresh;

		/// <summary>
		/// Set when the manager's current test changes while the window is inactive. On activation
		/// this triggers one full reload instead of replaying queued marker changes.
		/// </summary>
		private bool currentTestChanged;

		public ClashResultMode(Context context, ClashTestDataWrapper clashTest, long? clashNumToSelect)
		{
			// Stored before Init, because Init can start loading and that load's RefreshClashData
			// reads this value.
			this.clashNumToSelect = clashNumToSelect;

			if (manualIssueCreationWarningPopup == null)
			{
				manualIssueCreationWarningPopup =
					new ManualIssueCreationWarningPopupPresenter(SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance);
			}

			Init(context, clashTest);
		}

		public ClashResultMode(Context context, ClashTestDataWrapper clashTest)
		{
			Init(context, clashTest);
		}

		/// <summary>
		/// SetCurrentTest must run before RefreshPrevAndNextClashTests, because the neighbours are
		/// found relative to currentTest.
		/// </summary>
		private void Init(Context context, ClashTestDataWrapper clashTest)
		{
			this.context = context;
			SetCurrentTest(clashTest);
			inputWindowConnector = new Connector("ClashResultMode");

			RefreshPrevAndNextClashTests();
		}

		/// <summary>
		/// Shows a version warning only when the test actually changes, so calling it again with
		/// the same test stays silent. A null test clears the specific-test listener without adding
		/// a new one.
		/// </summary>
		private void SetCurrentTest(ClashTestDataWrapper clashTest)
		{
			// The old listener is removed first so that repeated calls, as happens when switching
			// tests, never leave more than one handler registered with the manager.
			ClashTestsManager.Instance.RemoveListener(ClashTestsManager_ClashTestChanged);

			if(currentTest != clashTest)
			{
				checkForUnsupportedVersion();
			}

			currentTest = clashTest;

			LSingleton<RuntimeClashViewSettingsController>.Instance.Refresh(currentTest);

			if (currentTest != null)
			{
				ClashTestsManager.Instance.AddListenerToSpecificClashTest(currentTest.GUID, ClashTestsManager_ClashTestChanged);
			}

			// Reads clashTest?.Data, so a null test passes null into the version check rather than
			// throwing here.
			void checkForUnsupportedVersion()
			{
				if (!ClashTestsManager.IsClashTestVersionCorrect(clashTest?.Data))
				{
					MessageBoxPopup.Instance.ShowWarning("ClashDetection.Results.OpenUnsupportedVersionClashTest".LocalizeString());
				}
			}
		}

		public void SetIsLoadingScreenEnabled(bool value)
		{
			context.LoadingScreen.SetActive(value);
		}

		public void ClearManualIssueCreateWarningData()
		{
			manualIssueCreationWarningPopup?.ClearData();
		}

		/// <summary>
		/// Called at the end of every load. The manager already holds the fresh results, and this
		/// method pushes them into the filters, the panel, the stats caption and the checkout
		/// panel.
		/// </summary>
		public void RefreshClashData()
		{
			accumulatedChanges.Clear();

			// Stores the result-state GUID, or Guid.Empty when there is no revision.
			// RunClashTestAndSyncWithITClickedHandlerAsync compares against this value to decide
			// whether a reload is needed.
			lastResultGuid = (currentTest.Data.Revision?.ResultState) ?? Guid.Empty;

			SendToFilterClashDataChanged();

			context.ResultPanel.Refresh(currentTest, runDefaultSortComparerOnRefresh);
			runDefaultSortComparerOnRefresh = false;

			RefreshToolbarStatsCaption();
			RefreshCheckoutPanel();

			// Finds the clash by a linear scan of ClashesDict values. If found, its parent group
			// is expanded first so the row exists before it is selected and scrolled to.
			if (clashNumToSelect != null)
			{
				ClashBase clashToSelect = ClashTestsManager.Instance.ClashesDict.Values.FirstOrDefault(c => c.Number == clashNumToSelect.Value);
				if (clashToSelect != null)
				{
					clashToSelect.Parent?.SetIsExpanded(true);
					context.ResultPanel.ClearSelection();
					context.ResultPanel.ToggleIsSelected(clashToSelect, true, true);
					context.ResultPanel.ScrollToClash(clashToSelect);
				}

				clashNumToSelect = null;
			}
		}

		public void Activate()
		{
			// Subscribing comes before SelectClashTest so the handlers are already attached when
			// the load and the listener registration happen.
			Subscribe();

			context.ResultsTab.SetActive(true);
			context.ResultPanel.SetIsActive(true);
			context.ResultPanel.RefreshLevelList();
			context.ResultPanel.ClearSettingsPanel();
			// Makes the toggle buttons match whichever settings pane the panel already has open.
			context.Toolbar.ToggleButtonViewSettings.SetState(context.ResultPanel.IsEnabledViewSettings());
			context.Toolbar.ToggleButtonClashSettings.SetState(context.ResultPanel.IsEnabledClashSettings());

			SelectClashTest(currentTest);

			// Set last, after the load has been started.
			isWindowActive = true;
		}

		public void Close()
		{
			// Unsubscribe runs first so the teardown below does not trigger this mode's own
			// handlers. CloseCurrentClashTest then saves the view and cast while currentTest is
			// still set.
			Unsubscribe();
			CloseCurrentClashTest();

			context.ResultsTab.SetActive(false);
			context.ResultPanel.SetIsActive(false);
			context.ResultPanel.Clear();
			context.ResultPanel.ClearSettingsPanel();

			RuntimeProperties.Instance.HasSelectedCdClashObserver.Refresh();
			// Called after the panel is cleared so the toolbar is recomputed for an empty
			// selection.
			ResultPanel_SelectionChanged();

			SetIsLoadingScreenEnabled(false);
		}

		/// <summary>
		/// Every += and AddListener here has a matching removal in Unsubscribe. The listener for
		/// the current test's own changes is handled separately by SetCurrentTest.
		/// </summary>
		private void Subscribe()
		{
			SceneBuilder.OnChangedVisualState += SceneBuilder_OnChangedVisualState;
			project.settings.VisualTabModelImpl.Instance.OnModelWasChanged += VisualTabModel_OnChanged;
			LoadedProject.OnProjectWasChanged += LoadedProject_ProjectWasChanged;
			Singleton<Markers2>.Instance.OnPermissionsChanged += ProjectPermissionChangedHandler;

			context.ResultPanel.OnApplicationExit += ResultPanel_ApplicationExit;
			ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManager_ClashTestsRemovedHandler;
			ClashTestsManager.Instance.OnCurrentTestChanged += ClashTestManager_CurrentTestChangedHandler;

			context.Toolbar.ButtonRename.onClick.AddListener(RenameClickHandler);
			context.Toolbar.ButtonGroup.onClick.AddListener(ButtonGroupClickHandler);
			context.Toolbar.ButtonRunClashDetection.onClick.AddListener(RunClashTestClickedHandler);
			context.Toolbar.ButtonSyncWithIT.onClick.AddListener(Toolbar_ButtonSyncWithITClickedHandler);
			context.Toolbar.ButtonRunClashDetectionAndSyncWithIT.onClick.AddListener(RunClashTestAndSyncWithITClickedHandler);
			context.Toolbar.ButtonNewEmptyGroup.onClick.AddListener(NewEmptyGroupClickedHandler);
			context.Toolbar.ButtonUngroup.onClick.AddListener(UngroupClickedHandler);
			context.Toolbar.DropdownButtonMore.BeforeOpening += BuildContextMenu;

			context.ResultPanel.OnSelectionChanged += ResultPanel_SelectionChanged;
			context.ResultPanel.OnOpenContextMenuRequested += OpenContextMenuRequestHandler;
			context.ResultPanel.OnRecalculateCurrentTestStatsRequested += RecalcCurrentTestStats;
			context.ResultPanel.OnRefreshFiltersRequested += ResultPanel_RefreshFiltersRequestHandler;
			context.ResultPanel.OnClashesSelectedForSync += ResultPanel_HandleClashesSelectedForSync;

			context.Toolbar.ToggleButtonClashSettings.OnClick.AddListener(ClashSettingsToggleClickedHandler);
			context.Toolbar.ToggleButtonViewSettings.OnClick.AddListener(ViewSettingsToggleClickedHandler);

			context.TopToolbar.OnButtonBackClicked += ButtonBackClickedHandler;
			context.TopToolbar.OnClashTestSelected += SelectClashTestHandler;
			context.TopToolbar.OnButtonPrevClicked += SelectPrevClashTestHandler;
			context.TopToolbar.OnButtonNextClicked += SelectNextClashTestHandler;

			context.Filters.OnEndFiltering += Filters_EndFilteringHandler;

			var markers2 = Singleton<Markers2>.Instance;
			markers2.OnMarkersChanged += MarkersChangedHandler;
			markers2.OnMarkersDeleted += MarkersDeletedHandler;

			// SetHandlerAndCall runs each handler at once with the current value, so the buttons
			// reflect the neighbours computed in Init without waiting for a change.
			prevClashTest.SetHandlerAndCall(PrevClashTestChangedHandler);
			nextClashTest.SetHandlerAndCall(NextClashTestChangedHandler);
		}

		/// <summary>
		/// Also removes the specific-test listener that SetCurrentTest added. The previous and next
		/// handlers are detached through OnChanged.
		/// </summary>
		private void Unsubscribe()
		{
			SceneBuilder.OnChangedVisualState -= SceneBuilder_OnChangedVisualState;
			project.settings.VisualTabModelImpl.Instance.OnModelWasChanged -= VisualTabModel_OnChanged;
			LoadedProject.OnProjectWasChanged -= LoadedProject_ProjectWasChanged;
			context.ResultPanel.OnApplicationExit -= ResultPanel_ApplicationExit;
			Singleton<Markers2>.Instance.OnPermissionsChanged -= ProjectPermissionChangedHandler;

			ClashTestsManager.Instance.RemoveListener(ClashTestsManager_ClashTestChanged);
			ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManager_ClashTestsRemovedHandler;
			ClashTestsManager.Instance.OnCurrentTestChanged -= ClashTestManager_CurrentTestChangedHandler;

			context.Toolbar.ButtonRename.onClick.RemoveListener(RenameClickHandler);
			context.Toolbar.ButtonGroup.onClick.RemoveListener(ButtonGroupClickHandler);
			context.Toolbar.ButtonRunClashDetection.onClick.RemoveListener(RunClashTestClickedHandler);
			context.Toolbar.ButtonSyncWithIT.onClick.RemoveListener(Toolbar_ButtonSyncWithITClickedHandler);
			context.Toolbar.ButtonRunClashDetectionAndSyncWithIT.onClick.RemoveListener(RunClashTestAndSyncWithITClickedHandler);
			context.Toolbar.ButtonNewEmptyGroup.onClick.RemoveListener(NewEmptyGroupClickedHandler);
			context.Toolbar.ButtonUngroup.onClick.RemoveListener(UngroupClickedHandler);
			context.Toolbar.DropdownButtonMore.BeforeOpening -= BuildContextMenu;

			context.ResultPanel.OnSelectionChanged -= ResultPanel_SelectionChanged;
			context.ResultPanel.OnOpenContextMenuRequested -= OpenContextMenuRequestHandler;
			context.ResultPanel.OnRecalculateCurrentTestStatsRequested -= RecalcCurrentTestStats;
			context.ResultPanel.OnRefreshFiltersRequested -= ResultPanel_RefreshFiltersRequestHandler;
			context.ResultPanel.OnClashesSelectedForSync -= ResultPanel_HandleClashesSelectedForSync;

			context.Toolbar.ToggleButtonClashSettings.OnClick.RemoveListener(ClashSettingsToggleClickedHandler);
			context.Toolbar.ToggleButtonViewSettings.OnClick.RemoveListener(ViewSettingsToggleClickedHandler);

			context.TopToolbar.OnButtonBackClicked -= ButtonBackClickedHandler;
			context.TopToolbar.OnClashTestSelected -= SelectClashTestHandler;
			context.TopToolbar.OnButtonPrevClicked -= SelectPrevClashTestHandler;
			context.TopToolbar.OnButtonNextClicked -= SelectNextClashTestHandler;

			context.Filters.OnEndFiltering -= Filters_EndFilteringHandler;

			var markers2 = Singleton<Markers2>.Instance;
			markers2.OnMarkersChanged -= MarkersChangedHandler;
			markers2.OnMarkersDeleted -= MarkersDeletedHandler;

			prevClashTest.OnChanged -= PrevClashTestChangedHandler;
			nextClashTest.OnChanged -= NextClashTestChangedHandler;
		}

		private void PrevClashTestChangedHandler(ClashTestDataWrapper clashTest)
		{
			context.TopToolbar.buttonPrevClashTest.interactable = (clashTest != null);
		}

		private void NextClashTestChangedHandler(ClashTestDataWrapper clashTest)
		{
			context.TopToolbar.buttonNextClashTest.interactable = (clashTest != null);
		}

		/// <summary>
		/// When a filter is active, the panel applies it. The flag tells the panel whether a
		/// subclash filter is among the active ones. With no filter, the panel ends filtering. In
		/// both cases the first selected row is scrolled back into view.
		/// </summary>
		private void Filters_EndFilteringHandler()
		{
			if (context.Filters.HasAnyFilterActive)
			{
				var isRemoveSubclash = context.Filters.HasAnySubclashFilterActive;
				context.ResultPanel.ApplyFilterHandler(isRemoveSubclash);
			}
			else
			{
				context.ResultPanel.EndFilteringHandler();
			}

			ScrollToFirstSelectedElement();
		}

		/// <summary>
		/// Takes the first selected item that is not filtered out, expands its parent so the row
		/// exists, scrolls to it, and marks the list builder dirty so the expansion is shown.
		/// </summary>
		private void ScrollToFirstSelectedElement()
		{
			ClashBase firstSelectedPresenter = context.ResultPanel.GetSelectedPresenters(false).FirstOrDefault(c => c.IsFiltered == false);
			if (firstSelectedPresenter != null)
			{
				firstSelectedPresenter.Parent?.SetIsExpanded(true);
				context.ResultPanel.ScrollToClash(firstSelectedPresenter);
				context.ResultPanel.SetListBuilderDirty();
			}
		}

		private void SceneBuilder_OnChangedVisualState(SceneBuilder.ChangedVisualState changedVisualState)
		{
			// Passes isWindowActive along so the filters know whether the change happened while
			// the window was hidden.
			context.Filters.ProcessSceneVisualStateChange(changedVisualState, isWindowActive);
		}

		private void VisualTabModel_OnChanged()
		{
			context.Filters.ProcessVisualTabModelChanged(currentTest);
		}

		/// <summary>
		/// Only reacts when the removed list contains the current test. Guid.Empty is passed
		/// because there is no test left to reselect.
		/// </summary>
		private void ClashTestsManager_ClashTestsRemovedHandler(List<ClashTestDataWrapper> tests)
		{
			if (tests.Contains(currentTest))
			{
				OnExitFromModeAndSelectClashTestRequested?.Invoke(Guid.Empty);
			}
		}

		/// <summary>
		/// Reloads at once with the cast saved when the window is active. Otherwise it only sets
		/// currentTestChanged, and ApplyAllAccumulatedChanges does the reload on activation.
		/// </summary>
		private void ClashTestManager_CurrentTestChangedHandler()
		{
			if(isWindowActive)
			{
				LoadClashesForCurrentTest(true).HandleExceptions();
			}
			else
			{
				currentTestChanged = true;
			}
		}

		/// <summary>
		/// Each flag is checked on its own, so one notification can trigger several refreshes. For
		/// example, IssueStats|Name refreshes the stats caption and then the title. Filters and the
		/// settings panel are updated at the end in every case.
		/// </summary>
		private void ClashTestsManager_ClashTestChanged(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField changedFields, ClashTestsManager.eChangeFieldSource source)
		{
			if (clashTest == currentTest)
			{
				if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IssueStats))
				{
					RefreshToolbarStatsCaption();
				}

				if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.ClashStats))
				{
					RefreshToolbarStatsCaption();
				}

				if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocal) || changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
				{
					LSingleton<RuntimeClashViewSettingsController>.Instance.Refresh(currentTest);

					// The panel is view-only unless the test is local or locked by the current
					// user on this device. It is also view-only whenever the project disables all
					// change operations.
					bool showViewOnlyTooltip = !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest) || LoadedProject.AllChangeOperationsDisabled();
					context.ResultPanel.SetIsViewOnlyMode(showViewOnlyTooltip);
					RefreshToolbar();
					RefreshCheckoutPanel();
				}

				if (changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible) || changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.IsPublic))
				{
					// When a visibility or public change makes the test invisible, this mode asks
					// its owner to leave.
					if(Evvirel.Clashes.ClashesAPI.Instance.IsVisible(currentTest.GUID) == false)
					{
						OnExitFromModeAndSelectClashTestRequested?.Invoke(currentTest.GUID);
					}
				}

				if(changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.Name))
				{
					context.TopToolbar.SetSelectedClashTest(clashTest.Name);
				}

				if(changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.Editors))
				{
					RefreshCheckoutPanel();
					RefreshToolbar();
				}

				if(changedFields.HasFlag(ClashTestsManager.eClashTestChangedField.ResultState))
				{
					// A new result state means new results, so the clashes are reloaded and the
					// current cast is saved first.
					LoadClashesForCurrentTest(true).HandleExceptions();
				}

				context.Filters.ProcessClashTestFieldsChanged(clashTest, changedFields);
				context.ResultPanel.RefreshSettingsPanel(currentTest);
			}
		}

		private void ResultPanel_RefreshFiltersRequestHandler()
		{
			SendToFilterClashDataChanged();
		}

		private void ResultPanel_SelectionChanged()
		{
			RefreshToolbar();
		}

		/// <summary>
		/// Suppressed while blockSendClashDataChangedToFilter is set during a sync, so the filters
		/// see only the state after the reload.
		/// </summary>
		private void SendToFilterClashDataChanged()
		{
			if(blockSendClashDataChangedToFilter == false)
			{
				context.Filters.ProcessClashDatasChanged();
			}
		}
		
		private void ViewSettingsToggleClickedHandler()
		{
			var isEnabled = context.ResultPanel.IsEnabledViewSettings();
			SetIsEnabledViewSettings(!isEnabled);
		}

		/// <summary>
		/// The view and clash settings panes are mutually exclusive. Turning one on first turns the
		/// other off. The recursion stops at one level, because a call with false never recurses.
		/// </summary>
		private void SetIsEnabledViewSettings(bool value)
		{
			if(value && context.ResultPanel.IsEnabledClashSettings())
			{
				SetIsEnabledClashSettings(false);
			}

			context.ResultPanel.SetIsEnabledViewSettings(value);
			context.Toolbar.ToggleButtonViewSettings.SetState(value);
		}

		private void ClashSettingsToggleClickedHandler()
		{
			var isEnabled = context.ResultPanel.IsEnabledClashSettings();
			SetIsEnabledClashSettings(!isEnabled);
		}

		private void SetIsEnabledClashSettings(bool value)
		{
			if(value && context.ResultPanel.IsEnabledViewSettings())
			{
				SetIsEnabledViewSettings(false);
			}

			context.ResultPanel.SetIsEnabledClashSettings(value);
			context.Toolbar.ToggleButtonClashSettings.SetState(value);
		}

		/// <summary>
		/// When some selected clashes are hidden by filters, the user is asked whether to include
		/// them. OnlyVisible maps to true. If every selected clash is visible, all of them are
		/// grouped directly.
		/// </summary>
		private void ButtonGroupClickHandler()
		{
			if(context.ResultPanel.AllSelectedClashesAreVisible == false)
			{
				ClashHelperShared.OpenSelectionAllOrOnlyVisibleClashesWindow((visibleState) =>
				{
					GroupSelectedClashes(visibleState == ClashHelperShared.eAllOrOnlyVisibleState.OnlyVisible);
				});
				return;
			}
			
			GroupSelectedClashes(false);
		}

		private void UngroupClickedHandler()
		{
			if(context.ResultPanel.AllSelectedClashesAreVisible == false)
			{
				ClashHelperShared.OpenSelectionAllOrOnlyVisibleClashesWindow((visibleState) =>
				{
					UngroupSelectedClashes(visibleState == ClashHelperShared.eAllOrOnlyVisibleState.OnlyVisible);
				});
				return;
			}
			
			UngroupSelectedClashes(false);
		}

		/// <summary>
		/// Refuses to move groups, and refuses to move clashes whose parent group has a linked
		/// issue. A negative index is clamped to 0, so -1 from a failed IndexOf puts the clash at
		/// the top. A moved clash goes back to NotReviewed.
		/// </summary>
		private void TryToMoveClashOutFromParentGroup(ClashBase clash, int indexToInsert)
		{
			if (clash.IsGroup)
			{
				Debug.LogError("Trying to move the group out from the parent group");
				return;
			}

			if (clash.Parent != null && HasClashLinkedIssue(clash.Parent))
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
				return;
			}

			indexToInsert = Mathf.Max(0, indexToInsert);
			context.ResultPanel.MoveClashToRoot(clash, false, indexToInsert);

			clash.SetReviewStatus(eReviewStatus.NotReviewed);
		}

		/// <summary>
		/// Refuses non-groups and groups with a linked issue. Otherwise it moves every child to the
		/// root at the group's index, walking from the last child to the first. Each moved child is
		/// recorded in affectedClashes so the caller can deselect it. Finally the now-empty group
		/// is removed.
		/// </summary>
		private void TryToExplodeGroupAndGetAffectedClashes(ClashBase group, List<ClashBase> affectedClashes)
		{
			if (group.IsGroup == false)
			{
				Debug.LogError("Trying to explode non-group element");
				return;
			}

			if (HasClashLinkedIssue(group))
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
				return;
			}

			var groupIndex = ClashTestsManager.Instance.Clashes.IndexOf(group);
			if (group.Children != null)
			{
				for (var i = group.Children.Count - 1; i >= 0; i--)
				{
					affectedClashes.Add(group.Children[i]);
					// groupIndex is -1 when the group is not in the root list, and only then is
					// the boolean argument true.
					context.ResultPanel.MoveClashToRoot(group.Children[i], groupIndex > -1 ? false : true, groupIndex);
				}
			}

			RemoveGroup(group);
		}

		/// <summary>
		/// Acts only when exactly one item is selected. The dialog callback captures that
		/// presenter, so the rename still applies to it if the selection changes while the dialog
		/// is open.
		/// </summary>
		private void RenameClickHandler()
		{
			var selection = context.ResultPanel.GetSelectedPresenters(false);
			if (OnlyOne(selection))
			{
				var selectedPresenter = selection.First();
				Properties.InputWindow.Instance.Show(
					inputWindowConnector,
					UserText.Rename, UserText.ClashDetection_ResultPanel_RenameCaption, UserText.Name + ":",
					null, name =>
					{
						selectedPresenter.SetName(name);

						//Сlash without issue and group has automatically Reviewed when rename
						if (selectedPresenter.Parent == null 
							&& selectedPresenter.ReviewStatus == eReviewStatus.NotReviewed
							&& selectedPresenter.MarkerState == eMarkerState.WithoutMarker)
						{
							SetClashReviewedStatus(selectedPresenter, eReviewStatus.Reviewed);
						}

						// One flush after both the rename and the possible status change persists
						// them together.
						ClashTestsManager.Instance.CurrentTest_FlushChanges();

						SendToFilterClashDataChanged();
					});
				// Called after Show so the input starts with the current name.
				Properties.InputWindow.Instance.SetInputText(selectedPresenter.Name);
			}
		}

		private void SetClashReviewedStatus(ClashBase clash, eReviewStatus status)
		{
			clash.SetReviewStatus(status);
			ClashTestsManager.Instance.CurrentTest_FlushChanges();
		}

		private void NewEmptyGroupClickedHandler()
		{
			// The statistic is recorded before the dialog opens, so it also counts when the user
			// cancels.
			Statistics.AddStat(StatActionType.ClashGroupCreate);

			Properties.InputWindow.Instance.Show(
				inputWindowConnector,
				UserText.ClashDetection_ResultPanel_CreateGroup, UserText.ClashDetection_ResultPanel_EnterGroupName, UserText.Name + ":",
				null, name =>
				{
					var result = ClashTestsManager.Instance.TryCreateGroup(name);
					// TryCreateGroup can return null. In that case nothing is added to the panel
					// or the list.
					if (result != null)
					{
						context.ResultPanel.AddedClashHandler(result);
						InsertOrAddGroupAndSelect(result);
						RecalcCurrentTestStats();

						ClashTestsManager.Instance.CurrentTest_FlushChanges();
					}
				});
		}

		private void InsertOrAddGroupAndSelect(ClashBase group)
		{
			InsertOrAddGroup(group);
			context.ResultPanel.ClearSelection();

			context.ResultPanel.ToggleIsSelected(group, true, true);
			context.ResultPanel.ScrollToClash(group);
		}

		/// <summary>
		/// Inserts the group at the index of the first selected item, or at the top when nothing is
		/// selected. It returns that index, which is -1 in the second case even though the group
		/// went to index 0.
		/// </summary>
		private int InsertOrAddGroup(ClashBase group)
		{
			var indexOfSelected = context.ResultPanel.GetIndexOfFirstSelectedClashOrGroup();
			if (indexOfSelected > -1)
			{
				ClashTestsManager.Instance.Clashes.Insert(indexOfSelected, group);
			}
			else
			{
				ClashTestsManager.Instance.Clashes.Insert(0, group);
			}

			context.ResultPanel.SetListBuilderDirty();

			return indexOfSelected;
		}

		/// <summary>
		/// Refuses non-groups and groups with a linked issue. The group is released and taken out
		/// of both the root list and the manager before Recycle, which comes last after every other
		/// use.
		/// </summary>
		private void RemoveGroup(ClashBase group)
		{
			if (group.IsGroup == false)
			{
				Debug.LogError("Trying remove clash as group");
				return;
			}

			if (HasClashLinkedIssue(group))
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
				return;
			}

			group.Release(true);
			ClashTestsManager.Instance.Clashes.Remove(group);
			ClashTestsManager.Instance.RemoveClashGroup(group as ClashDetectionGroupDataWrapper);
			context.ResultPanel.SetListBuilderDirty();
			group.Recycle();
		}

		/// <summary>
		/// Any marker state other than WithoutMarker counts as linked, Deleted included. This
		/// blocks regrouping even for issues that were removed.
		/// </summary>
		private bool HasClashLinkedIssue(ClashBase clash)
		{
			switch (clash.MarkerState)
			{
				case eMarkerState.WithoutMarker:
					return false;
				default:
					return true;
			}
		}

		private void RegroupNonManualClashGroupsClickHandler()
		{
			RegroupNonManualClashGroupsClickHandlerAsync().HandleExceptions();
		}

		private void Toolbar_ButtonSyncWithITClickedHandler()
		{
			SyncWithIT();
		}

		private void RunClashTestClickedHandler()
		{
			RunClashTestClickedHandlerAsync().HandleExceptions();
		}

		private void RunClashTestAndSyncWithITClickedHandler()
		{
			RunClashTestAndSyncWithITClickedHandlerAsync().HandleExceptions();
		}

		private void ResultPanel_HandleClashesSelectedForSync(ClashesTestResult.OverrideClashIssueGeneration overrride)
		{
			SyncWithIT(overrride);
		}

		/// <summary>
		/// The local async function closes the test without clearing it and blocks filter
		/// notifications during the sync. The finally block makes sure the block is lifted even if
		/// the sync throws. It then reloads with the cast saved.
		/// </summary>
		private void SyncWithIT(ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration = null)
		{
			async Task SyncWithITAsync()
			{
				Statistics.AddStat(StatActionType.ClashTestSync);

				ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();
				blockSendClashDataChangedToFilter = true;
				try
				{
					await ClashTestsManager.Instance.SyncTestsWithIT(new() {currentTest.Data}, overrideClashIssueGeneration);
				}
				finally
				{
					blockSendClashDataChangedToFilter = false;
				}

				LoadClashesForCurrentTest(true).HandleExceptions();

				// The popup is only offered for syncs started from a panel selection. The argument
				// tells it whether exactly one clash was involved.
				if (overrideClashIssueGeneration != null)
				{
					manualIssueCreationWarningPopup.TryShowPopup(overrideClashIssueGeneration.clashes.Count == 1);
				}
			}

			SyncWithITAsync().HandleExceptions();
		}

		/// <summary>
		/// Reads the selection and rights once, then sets interactability, visibility, icons and
		/// tooltips for every toolbar button. It is called on every selection, permission, lock and
		/// editor change.
		/// </summary>
		private void RefreshToolbar()
		{
			var selection = context.ResultPanel.GetSelectedPresenters(false);

			bool selectionEmpty = !selection.Any();
			bool selectedCountOnlyOne = OnlyOne(selection);
			bool isViewOnlyProject = LoadedProject.AllChangeOperationsDisabled();
			bool hasEditRights = ClashTestsRightsHelper.HasRightsToEditClashTest(currentTest);

			bool isLockedOnThisDevice = ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest);
			// Both conditions are needed: edit rights alone do not allow editing unless the test
			// is local or locked by the current user on this device.
			bool hasRightsAndCorretLocked = hasEditRights && isLockedOnThisDevice;

			// Also true for an empty selection, because Any over no items is false.
			bool thereAreOnlyGroupsInSelection = !selection.Any(c => c.IsGroup == false);

			// Grouping needs either one non-group item or at least two items of any kind. The lock
			// check here is stricter than the local-or-locked rule used elsewhere.
			bool CanCallGroupCommand()
			{
				return !isViewOnlyProject 
					&& (selectedCountOnlyOne && !selection.First().IsGroup || MoreThanOne(selection))
					&& hasEditRights
					&& ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);
			}

			void RefreshUngroupButtonView()
			{
				var callCommand = !isViewOnlyProject && selection.Any(clash => clash.IsGroup || clash.Parent != null) && hasRightsAndCorretLocked;

				Sprite newIconSprite = null;
				string newTooltipText = null;
				
				// Cross icon with the explode tooltip when the command is disabled or the
				// selection is only groups. Arrow icon with the remove-from-group tooltip
				// otherwise. For example, a group plus one child shows the arrow.
				if (callCommand == false || thereAreOnlyGroupsInSelection)
				{
					newIconSprite = context.UngroupCrossSprite;
					newTooltipText = UserText.ClashDetection_ResultsPanel_ExplodeGroup_Tip;
				}
				else
				{
					newIconSprite = context.UngroupArrowSprite;
					newTooltipText = UserText.ClashDetection_ResultsPanel_RemoveFromGroup_Tip;
				}

				context.Toolbar.ButtonUngroup.interactable = callCommand;
				context.Toolbar.ButtonUngroupIcon.sprite = newIconSprite;
				context.Toolbar.ButtonUngroupTooltip.SetText(newTooltipText);
			}

			context.Toolbar.ButtonRename.interactable = !isViewOnlyProject && selectedCountOnlyOne && hasRightsAndCorretLocked;

			// The new-empty-group and group buttons swap: the first appears only with an empty
			// selection, the second only with a non-empty one.
			context.Toolbar.ButtonNewEmptyGroup.gameObject.SetActive(selectionEmpty);
			context.Toolbar.ButtonNewEmptyGroup.interactable = !isViewOnlyProject && hasRightsAndCorretLocked;

			context.Toolbar.ButtonGroup.gameObject.SetActive(!selectionEmpty);
			context.Toolbar.ButtonGroup.interactable = CanCallGroupCommand();
			RefreshUngroupButtonView();

			context.Toolbar.ButtonRunClashDetection.interactable = !isViewOnlyProject && ClashTestsRightsHelper.CanRunClashTest(currentTest);
			context.Toolbar.ButtonSyncWithIT.interactable = !isViewOnlyProject && ClashTestsRightsHelper.CanSyncClashTestWithIT(currentTest);
			context.Toolbar.ButtonRunClashDetectionAndSyncWithIT.interactable = !isViewOnlyProject && ClashTestsRightsHelper.CanRunAndSyncWithITTest(currentTest);
		}

		private void ButtonCheckoutClickedHandler()
		{
			// The refresh callback is passed to LockClashTestsOrShowError, so the top bar is
			// redrawn only when that method invokes it.
			ClashTestsManager.Instance.LockClashTestsOrShowError(
				new() { currentTest.Data },
				() =>
				{
					RefreshTopToolbarView();
				});
		}

		private void SelectPrevClashTestHandler()
		{
			// A no-op when there is no neighbour, which matches the disabled button state.
			if (prevClashTest.Value != null)
			{
				Statistics.AddStat(StatActionType.ClashPrevTest);
				SelectClashTestHandler(prevClashTest.Value);
			}
		}

		private void SelectNextClashTestHandler()
		{
			if (nextClashTest.Value != null)
			{
				Statistics.AddStat(StatActionType.ClashNextTest);
				SelectClashTestHandler(nextClashTest.Value);
			}
		}

		private void SelectClashTestHandler(ClashTestDataWrapper clashTest)
		{
			// The old test is closed first, so its view and cast are saved under its own GUID
			// before currentTest changes.
			CloseCurrentClashTest();
			SelectClashTest(clashTest);
		}

		/// <summary>
		/// Order matters here: set the test and its listener, find the neighbours, update the top
		/// bar and filters, then load. The load does not save a cast, because the old test's cast
		/// was already saved on close.
		/// </summary>
		private void SelectClashTest(ClashTestDataWrapper clashTest)
		{
			SetCurrentTest(clashTest);
			RefreshPrevAndNextClashTests();
			RefreshTopToolbarView();
			context.Filters.ProcessClashTestChanged(currentTest);

			LoadClashesForCurrentTest(false).HandleExceptions();
		}

		private void CloseCurrentClashTest()
		{
			// Reads currentTest.GUID before the manager closes the test. Any pending clash
			// operation is cleared first.
			ResultPanelController.SaveViewForCurrentClashBySetting();

			var clashOperation = LSingleton<ClashOperation>.Instance;
			if (clashOperation.Exists)
			{
				clashOperation.Clear();
			}

			context.ResultPanel.CreateCastFromClashTest(currentTest.GUID);
			ClashTestsManager.Instance.CloseCurrentClashTest();
		}

		private void RefreshTopToolbarView()
		{
			context.TopToolbar.SetSelectedClashTest(currentTest.Name);
			RefreshCheckoutPanel();
		}

		/// <summary>
		/// The panel has three modes. A local test gets new-test mode, gated on the right to create
		/// tests. A locked test gets locked mode with the lock author's name. Any other test gets
		/// unlocked mode, gated on whether the user may lock it. The panel is hidden when the
		/// project disables changes, but it is still configured.
		/// </summary>
		private void RefreshCheckoutPanel()
		{
			context.TopToolbar.CheckoutPanel.gameObject.SetActive(!LoadedProject.AllChangeOperationsDisabled());

			if (currentTest.Data.IsLocal)
			{
				var hasRightsToCreateClashTest = ClashTestsRightsHelper.HasRightsToCreateClashTest();
				context.TopToolbar.CheckoutPanel.SetNewTestMode(hasRightsToCreateClashTest, RelinquishTestClickHandler);
			}
			else if (currentTest.Data.IsLocked)
			{
				var isLockedByMe = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMe);
				var isLockedByMeOnThisDevice = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);
				var lockAuthorName = MarkersHelperShared.GetUserName(currentTest.Data.LockAuthor);

				context.TopToolbar.CheckoutPanel.SetLockedMode(isLockedByMe, isLockedByMeOnThisDevice, lockAuthorName, RelinquishTestClickHandler);
			}
			else
			{
				var canLock = ClashTestsRightsHelper.CanCurrentUserLockTest(currentTest);
				context.TopToolbar.CheckoutPanel.SetUnlockedMode(canLock, LockTestClickedHandler);
			}

			context.TopToolbar.CheckoutPanel.RefreshCaption(currentTest);
		}

		/// <summary>
		/// Shows the loading screen for as long as the lock request is awaited.
		/// </summary>
		private async void LockTestClickedHandler()
		{
			SetIsLoadingScreenEnabled(true);
			await ClashTestsManager.Instance.RequestLockCurrentTest();
			SetIsLoadingScreenEnabled(false);
		}

		/// <summary>
		/// Pending changes are flushed before the relinquish request. The loading screen is hidden
		/// in the request's callback, not on return.
		/// </summary>
		private void RelinquishTestClickHandler()
		{
			SetIsLoadingScreenEnabled(true);

			ClashTestsManager.Instance.TryToFlushChangesOfCurrentTest(false);

			ClashTestsManager.Instance.RequestRelinquishCurrentTest(() =>
			{
				SetIsLoadingScreenEnabled(false);
			});
		}

		/// <summary>
		/// Walks the loaded tests in order. Previous is the last unfiltered test before the current
		/// one, and next is the first unfiltered test after it. For [A filtered, B, C current, D
		/// filtered, E], that gives B and E. If the current test is not in the list, previous ends
		/// as the last unfiltered test and next stays null.
		/// </summary>
		private void RefreshPrevAndNextClashTests()
		{
			ClashTestDataWrapper prevClashTest = null;
			ClashTestDataWrapper nextClashTest = null;

			bool isCurrentTestSelected = false;

			foreach (var clashTest in ClashTestsManager.Instance.GetAllLoadedClashTest())
			{
				if (clashTest == currentTest)
				{
					isCurrentTestSelected = true;
				}
				else if (clashTest.isFiltered == false)
				{
					if (isCurrentTestSelected == false)
					{
						prevClashTest = clashTest;
					}
					else
					{
						nextClashTest = clashTest;
						break;
					}
				}
			}

			// Setting these values raises OnChanged, which updates the top bar buttons while
			// subscribed.
			this.prevClashTest.Value = prevClashTest;
			this.nextClashTest.Value = nextClashTest;
		}

		/// <summary>
		/// Skipped when any link up to Stat is null. Total is clashing plus resolved, so 12
		/// clashing and 3 resolved shows a total of 15 next to the issue count.
		/// </summary>
		private void RefreshToolbarStatsCaption()
		{
			var bt = currentTest?.Data?.Revision?.Stat;
			if(bt != null)
			{
				int total = bt.Value.GroupsClashing + bt.Value.GroupsResolved;
				int issues = currentTest.Issues;

				context.TopToolbar.RefreshStats(total, bt.Value.GroupsClashing, bt.Value.GroupsResolved, issues);
			}
		}

		private void OpenContextMenuRequestHandler()
		{
			BuildContextMenu();
			context.ContextMenu.OpenByMouse();
		}

		/// <summary>
		/// Collects dropdown options. An item is added only when its visibility getter returns true
		/// at build time, and its interactability is also fixed at that moment. groupIndex marks
		/// which separated section each item falls into.
		/// </summary>
		private class ContextMenuBuilder
		{
			public List<DropdownOptions> Options = new List<DropdownOptions>(17);

			private int groupIndex;

			public void IncGroupIndex()
			{
				groupIndex++;
			}

			public void Add(string name, Func<bool> isVisibleGetter, Func<bool> isInteractableGetter, Action action)
			{
				if (isVisibleGetter())
				{
					Options.Add(new DropdownOptions(name, default, null, action, groupIndex, isInteractableGetter()));
				}
			}
		}

		/// <summary>
		/// Built both before the More dropdown opens and on a context-menu request, so it reflects
		/// the selection and rights at that moment. The selection captured here is what the item
		/// actions later use.
		/// </summary>
		private void BuildContextMenu()
		{
			var selection = context.ResultPanel.GetSelectedPresenters(false);
			bool selectionEmpty = !selection.Any();
			bool onlyOneSelected = OnlyOne(selection);
			bool isViewOnlyProject = LoadedProject.AllChangeOperationsDisabled();
			bool hasEditRights = ClashTestsRightsHelper.HasRightsToEditClashTest(currentTest);
			bool lockedByCurrentUser = currentTest.Data.IsLockedByMe;
			bool lockedByCurrentUserFromThisDevice = ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest);
			// True when a child is selected without its parent. The issue commands are hidden
			// then, because they work on root items.
			bool hasSelectedChildWithNotSelectedParent = selection.Any(c => {
				var parent = c.Parent;
				return (parent != null) && !parent.IsSelected;
			});

			// Create Issue needs at least one selected root item with no target marker, issue
			// creation enabled, sync rights, and the test local or locked by the user on this
			// device.
			bool ShowCreateIssueCommand()
			{
				bool createIssueEnabled = RuntimeProperties.Instance.IsCreateIssueOperationEnabled.Value && ClashTestsRightsHelper.CanSyncClashTestWithIT(currentTest);
				bool hasClashesToCreateIssue = selection.Any(c => (c.Parent == null) && (c.TargetMarker == null));
				return (!selectionEmpty && !hasSelectedChildWithNotSelectedParent && createIssueEnabled && hasClashesToCreateIssue) && lockedByCurrentUserFromThisDevice;
			}

			bool ShowUpdateIssuesCommand()
			{
				bool hasClashesToUpdateIssue = selection.Any(c => c.Parent == null && c.TargetMarker != null && c.MarkerState != eMarkerState.Deleted);
				return (!selectionEmpty && !hasSelectedChildWithNotSelectedParent && hasClashesToUpdateIssue);
			}

			ContextMenuBuilder builder = new ContextMenuBuilder();

			// The action passes only the first selected item to the panel.
			builder.Add(onlyOneSelected ? UserText.CreateIssue : UserText.CreateIssues, ShowCreateIssueCommand, () => true, () => context.ResultPanel.HandleCreateIssues(selection.First()));
			builder.Add(UserText.ClashDetection_ResultPanel_BatchEditInIT, ShowUpdateIssuesCommand, () => true, () => BatchEditInIssueTackerClickHandler(selection));
			builder.Add(UserText.Rename, () => onlyOneSelected && hasEditRights, () => {
														return (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false);
													}, RenameClickHandler);
			builder.IncGroupIndex();
			builder.Add(UserText.ClashDetection_ResultPanel_NewEmptyGroup, () => hasEditRights, () => (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false), NewEmptyGroupClickedHandler);
			// Effectively visible whenever the selection is non-empty and the user has edit
			// rights.
			builder.Add(UserText.ClashDetection_ResultPanel_Group, 
					() => (((onlyOneSelected && !selection.First().IsGroup) || !selectionEmpty) && hasEditRights), 
					() => (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false), ButtonGroupClickHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_Ungroup, 
				() => hasEditRights && selection.Any(p => (p.IsGroup == true || p.Parent != null)), 
				() => (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false), UngroupClickedHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_ResetClashView, () => hasEditRights && !selectionEmpty, () => (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false), () => ResetClashViewClickedHandler(selection));
			builder.IncGroupIndex();
			builder.Add(UserText.ClashDetection_ResultsPanel_Checkout, () => ClashTestsRightsHelper.CanCurrentUserLockTest(currentTest), () => isViewOnlyProject == false, ButtonCheckoutClickedHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_RelinquishTest, () => lockedByCurrentUser, () => isViewOnlyProject == false, RelinquishTestClickHandler);
			builder.Add(UserText.ClashTestPanel_ContextMenu_VersionHistory, () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest), () => (isViewOnlyProject == false), VersionHistoryClickedHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_ImportSettingsFromAnotherTest, () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest), () => (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false), ImportSettingsFromAnotherTestClickedHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_ExportTest, () => true, () => true, ExportClashesClickedHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_DiscardUnsyncedChanges, () => lockedByCurrentUser && ClashTestsManager.HasTestLocalChanges(currentTest.Data), () => (isViewOnlyProject == false), DiscardUnsyncedLocalChangesClickHandler);
			builder.IncGroupIndex();
			builder.Add(UserText.ClashTestPanel_ContextMenu_RunClashDetection, () => hasEditRights, () => ClashTestsRightsHelper.CanRunClashTest(currentTest) && isViewOnlyProject == false, RunClashTestClickedHandler);
			builder.Add(UserText.ClashTestPanel_ContextMenu_SyncWithIT, () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest), () => ClashTestsRightsHelper.CanSyncClashTestWithIT(currentTest) && isViewOnlyProject == false, () => SyncWithIT());
			builder.Add(UserText.ClashTestPanel_ContextMenu_RunClashTestAndSyncWithIT, () => ClashTestsRightsHelper.HasAdminRightsForTest(currentTest), () => ClashTestsRightsHelper.CanRunAndSyncWithITTest(currentTest) && isViewOnlyProject == false, RunClashTestAndSyncWithITClickedHandler);
			builder.Add(UserText.ClashDetection_ResultPanel_RegroupNonmanualClashGroups, () => hasEditRights, () => (lockedByCurrentUserFromThisDevice == true) && (isViewOnlyProject == false), RegroupNonManualClashGroupsClickHandler);
			builder.IncGroupIndex();
			// Visible only on a locked test when the user has admin rights or holds the lock. It
			// is disabled when the lock is the user's own on this device, where a normal
			// relinquish applies.
			builder.Add(UserText.ClashDetection_ResultPanel_ForceRelinquishTest, () => 
			{
				bool hasLockedWithAdminRightsByAnotherUser = ClashTestsRightsHelper.HasAdminRightsForTest(currentTest)
															&& currentTest.Data.IsLocked;

				bool hasLockedByMeOnAnotherDevice = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest,
																		ClashTestsRightsHelper.eLockType.LockedByMe);

				return currentTest.Data.IsLocked && (hasLockedWithAdminRightsByAnotherUser || hasLockedByMeOnAnotherDevice);

			}, () =>
			{
				bool isLockedByCurrentUserOnThisDevice = ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(currentTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice);

				return isViewOnlyProject == false && isLockedByCurrentUserOnThisDevice == false;
			}, ForceRelinquishClickedHandler);

			context.ContextMenu.SetOptions(builder.Options);
		}

		/// <summary>
		/// Collects the loaded issues linked to the selected clashes and opens them together. The
		/// pooled HashSet drops duplicates when several clashes point to the same issue, and it is
		/// returned to the pool when the using block ends.
		/// </summary>
		private void BatchEditInIssueTackerClickHandler(IEnumerable<ClashBase> selection)
		{
			var issuesOpenData = new MultiEditIssuesOpenData();
			using (CollectionPool<HashSet<MarkerComponent>, MarkerComponent>.Get(out var selectedIssuesSet))
			{
				foreach (var clashPresenter in selection)
				{
					if (clashPresenter.TargetMarker != null
						&& clashPresenter.MarkerState == eMarkerState.Loaded)
					{
						MarkerComponent marker = Singleton<Markers2>.Instance.FindIssue(clashPresenter.TargetMarker.GUID);
						if (marker != null)
						{
							selectedIssuesSet.Add(marker);
						}
					}
				}

				issuesOpenData.SelectedIssues = selectedIssuesSet;
				MarkersHelper.OpenITWithMultiSelectInfoPanel(issuesOpenData);
			}
		}

		/// <summary>
		/// Clears each selected clash's camera and box, then flushes once rather than once per
		/// clash.
		/// </summary>
		private void ResetClashViewClickedHandler(IEnumerable<ClashBase> selectedClashes)
		{
			Statistics.AddStat(StatActionType.ClashResetClash);

			foreach (var clashPresenter in selectedClashes)
			{
				ClashHelper.ClearCameraAndBox(clashPresenter);
			}

			ClashTestsManager.Instance.CurrentTest_FlushChanges();
		}

		private void ExportClashesClickedHandler()
		{
			ClashTestsManager.Instance.ExportClashTests(new List<ClashTestDataWrapper>() { currentTest });
		}

		private void ImportSettingsFromAnotherTestClickedHandler()
		{
			var testList = new List<ClashTestDataWrapper>() { currentTest };
			// Settings are imported only when the dialog reports success. Cancelling or failing
			// leaves the test unchanged.
			ImportClashTestSettings.Instance.Open(testList, result =>
			{
				if (result.SuccessResult)
				{
					ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(testList, result);
				}
			});
		}

		private void VersionHistoryClickedHandler()
		{
			Statistics.AddStat(StatActionType.ClashVersionHistoryOpen);

			LSingleton<ShowSingleClashTestRevision>.Instance.Open(currentTest);
		}

		private void DiscardUnsyncedLocalChangesClickHandler()
		{
			// The count is formatted as 1 because this command always applies to the current test
			// alone.
			string warningCaption = string.Format(UserText.ClashDetection_DiscardUnsyncedChanges_WarningCaption, 1);

			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(warningCaption, (value) =>
			{
				if (value)
				{
					ClashTestsManager.Instance.RequestDiscardLocalChangesInCurrentTest(() =>
					{
						LoadClashesForCurrentTest(true).HandleExceptions();
					});
				}
			});
		}

		private void ForceRelinquishClickedHandler()
		{
			// Captured so that an error message names the test the request was made for, even if
			// currentTest changes before the callback runs.
			var captureClashTest = currentTest;
			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.ClashDetection_ResultPanel_ForceRelinquish_Single, UserText.Proceed, UserText.Cancel, (value) =>
			{
				if (value)
				{
					SetIsLoadingScreenEnabled(true);

					Statistics.AddStat(StatActionType.ClashForceRelinquishCurrent);

					ClashTestsManager.Instance.RequestForceRelinquishCurrentTest((result) =>
					{
						if (result.IsOk == false)
						{
							var message = string.Format(UserText.ClashDetection_CantForceRelinquishTest, captureClashTest.Name, result.UserInfo);
							SingletonShared<IMessageBoxPopup>.Instance.ShowError(message);
						}
						SetIsLoadingScreenEnabled(false);
					});
				}
			});
		}

		/// <summary>
		/// Handles marker changes for issues that point to clashes. With the window active, each
		/// change is applied at once. Otherwise it is queued. The filters are notified once after
		/// the loop, and only if something was applied.
		/// </summary>
		private void MarkersChangedHandler(List<IssueChange> changes, bool allIssuesPositionChanged)
		{
			bool gotAffectedClash = false;

			foreach (var issueChange in changes)
			{
				var rclash = issueChange?.issue?.data?.rclash;

				// A change without a clash reference can pass this test through its fields, but
				// the presenter lookup below then returns null and the change is dropped.
				bool needToAccumChanges = (rclash != null) || NeedToAccumChanges(issueChange.fields);

				if (needToAccumChanges)
				{
					var presenter = TryToFindPresenterByRClash(rclash);
					if (presenter != null)
					{
						AccumulatedChanges accumulatedChange = new AccumulatedChanges()
						{
							ClashGUID = rclash.GUID,
							MarkerGUID = issueChange.issue.data.GUID,
						};

						// A clash with no target marker has just gained an issue, so its marker
						// gets loaded. Otherwise only the issue columns need redrawing.
						if (presenter.TargetMarker == null)
						{
							accumulatedChange.AddedIssue = true;
						}
						else
						{
							accumulatedChange.MarkerFieldsChanged = true;
						}

						if (isWindowActive)
						{
							ApplyAccumulatedChanges(accumulatedChange);
							gotAffectedClash = true;
						}
						else
						{
							accumulatedChanges.Add(accumulatedChange);
						}
					}
				}
			}

			if (gotAffectedClash)
			{
				SendToFilterClashDataChanged();
			}
		}

		/// <summary>
		/// Same active-or-queued split as MarkersChangedHandler. Here every marker with a clash
		/// reference becomes a RemovedIssue update.
		/// </summary>
		private void MarkersDeletedHandler(List<MarkerComponent> markers)
		{
			bool gotAffectedClash = false;

			foreach (var marker in markers)
			{
				if(marker?.data?.rclash != null)
				{
					AccumulatedChanges accumulatedChanges = new AccumulatedChanges()
					{
						ClashGUID = marker.data.rclash.GUID,
						RemovedIssue = true,
						MarkerGUID = marker.data.GUID,
					};

					if (isWindowActive)
					{
						ApplyAccumulatedChanges(accumulatedChanges);
						gotAffectedClash = true;
					}
					else
					{
						this.accumulatedChanges.Add(accumulatedChanges);
					}
				}
			}

			if (gotAffectedClash)
			{
				SendToFilterClashDataChanged();
			}
		}

		/// <summary>
		/// Returns null for a null reference or for a GUID that is not in ClashesDict.
		/// </summary>
		private ClashBase TryToFindPresenterByRClash(Marker.RClash rclash)
		{
			if(rclash != null)
			{
				var rclashGUID = rclash.GUID;
				if (ClashTestsManager.Instance.ClashesDict.TryGetValue(rclashGUID, out var clashPresenter))
				{
					return clashPresenter;
				}
			}

			return null;
		}

		/// <summary>
		/// A pending change of current test takes priority: the full reload already includes the
		/// queued marker updates, so they are discarded. Otherwise the updates are replayed in
		/// arrival order, followed by one filter notification.
		/// </summary>
		private void ApplyAllAccumulatedChanges()
		{
			if(currentTestChanged)
			{
				accumulatedChanges.Clear();
				currentTestChanged = false;
				LoadClashesForCurrentTest(true).HandleExceptions();
			}
			else
			{
				if (accumulatedChanges.Count > 0)
				{
					foreach (var accumulatedChange in accumulatedChanges)
					{
						ApplyAccumulatedChanges(accumulatedChange);
					}
					accumulatedChanges.Clear();

					SendToFilterClashDataChanged();
				}
			}
		}

		/// <summary>
		/// The clash is looked up again at apply time. Updates for clashes that are no longer
		/// present are ignored. The three flags are applied independently.
		/// </summary>
		private void ApplyAccumulatedChanges(AccumulatedChanges changes)
		{
			if (ClashTestsManager.Instance.ClashesDict.TryGetValue(changes.ClashGUID, out var presenter))
			{
				if (changes.MarkerFieldsChanged)
				{
					presenter.RefreshColumnContent(eHeaderType.Status);
					presenter.RefreshColumnContent(eHeaderType.Stamp);
					presenter.RefreshColumnContent(eHeaderType.Priority);
					presenter.RefreshColumnContent(eHeaderType.Deadline);
					presenter.RefreshColumnContent(eHeaderType.Assignee);
				}

				if (changes.AddedIssue)
				{
					presenter.LoadMarker(changes.MarkerGUID);
				}

				if (changes.RemovedIssue)
				{
					presenter.SetMarkerAsDeleted();
				}
			}
		}

		/// <summary>
		/// True if any of the listed fields changed. A value of zero, meaning no specific field,
		/// also counts, so an unspecified change still refreshes the clash.
		/// </summary>
		private bool NeedToAccumChanges(Marker.Field field)
		{
			return field.HasFlag(Marker.Field.OverallStatus)
				|| field.HasFlag(Marker.Field.PriorityInfo)
				|| field.HasFlag(Marker.Field.AssigneeID)
				|| field.HasFlag(Marker.Field.Stamp)
				|| field.HasFlag(Marker.Field.deadline)
				|| field.HasFlag(Marker.Field.LockAuthorID)
				|| field == (Marker.Field)0;
		}

		/// <summary>
		/// With saveCast true, the current cast is stored before the results are requested. The
		/// request runs as a queued threading operation, and RefreshClashData runs once it
		/// completes. Most callers start this without awaiting and route errors through
		/// HandleExceptions.
		/// </summary>
		private async Task LoadClashesForCurrentTest(bool saveCast)
		{
			if (saveCast)
			{
				context.ResultPanel.CreateCastFromClashTest(currentTest.GUID);
			}

			await SceneOperationsQueue.Instance.EnqueueThreadingOperation("RequestGetClashTestResults", (token) => ClashTestsManager.Instance.RequestGetClashTestResults(token, currentTest));

			RefreshClashData();
		}

		private void ResultPanel_ApplicationExit()
		{
			SaveClashResultData();
		}

		private void ButtonBackClickedHandler()
		{
			OnExitFromModeAndSelectClashTestRequested?.Invoke(currentTest.GUID);
		}

		private void SaveClashResultData()
		{
		}

		private void LoadedProject_ProjectWasChanged(ralveto.Project from, ralveto.Project to)
		{
			// Only a change to no project, meaning the project was closed, triggers the save.
			if (to == null)
			{
				SaveClashResultData();
			}
		}

		/// <summary>
		/// Lock rights depend on permissions, so both the checkout panel and the toolbar are
		/// recomputed.
		/// </summary>
		private void ProjectPermissionChangedHandler()
		{
			RefreshCheckoutPanel();
			RefreshToolbar();
		}

		public void WindowChangedStateHandler(ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to)
		{
			// Only VisibleActivated counts as active. A visible but inactive window keeps
			// deferring updates.
			isWindowActive = (to == ClashDetectionWindowController.eWindowState.VisibleActivated);

			context.ResultPanel.SetIsActive(isWindowActive);

			if(isWindowActive)
			{
				// Queued updates are replayed before the filters are told about the activation, so
				// the filters see the updated data.
				ApplyAllAccumulatedChanges();
				context.Filters.ProcessWindowActivated();
			}
		}

		private void RecalcCurrentTestStats()
		{
			// Groups are the root items that carry ClashGroupData. The full clash list comes from
			// GetAllClashesEnumerable, which lists group children instead of the groups
			// themselves.
			IEnumerable<ClashBase> GetEnumOfGroups()
			{
				return ClashTestsManager.Instance.Clashes.Where(c => c.ClashGroupData != null);
			}

			ClashTestsManager.Instance.RecalculateCurrentTestStats(GetEnumOfGroups(), GetAllClashesEnumerable());
		}

		/// <summary>
		/// Stops as soon as a second item is seen, so a long lazy sequence is not fully enumerated.
		/// An empty sequence gives false, {x} gives true, and {x, y, …} gives false after two
		/// steps.
		/// </summary>
		private bool OnlyOne<T>(IEnumerable<T> enumerable)
		{
			int count = 0;
			foreach (var e in enumerable)
			{
				count++;
				if(count > 1)
				{
					return false;
				}
			}
			return count == 1;
		}

		/// <summary>
		/// Like OnlyOne, stops at the second item. Empty and single-item sequences give false.
		/// </summary>
		private bool MoreThanOne<T>(IEnumerable<T> enumerable)
		{
			int count = 0;
			foreach (var e in enumerable)
			{
				count++;
				if (count > 1)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Moves the selected clashes into one group
		/// </summary>
		/// <param name="onlyVisible"></param>
		private void GroupSelectedClashes(bool onlyVisible)
		{
			// The selection includes every child of a selected group, so children of selected
			// groups are moved too. Grouping is refused when a selected root item, or the parent
			// of a selected child, has a linked issue.
			Statistics.AddStat(StatActionType.ClashGroup);
			List<ClashBase> selection = GetSelectionList(onlyVisible).ToList();

			if (selection.Any() == false)
			{
				return;
			}

			if(HasFirstLockedClash(selection))
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
				return;
			}

			ClashBase group = null;

			// check if we already have only one selected group
			var listOfGroups = selection.Where(p => p.IsGroup).ToList();

			// Exactly one selected group becomes the target. With no group or with several, a new
			// uniquely named group is created and inserted at the first selected position. Any
			// selected groups are removed after their children have moved.
			if (listOfGroups.Count == 1)
			{
				group = listOfGroups[0];
			}

			
			// create group
			if (group == null)
			{
				group = ClashTestsManager.Instance.TryCreateGroup(context.ResultPanel.GetUniqueNewGroupName());
				if (group != null)
				{
					context.ResultPanel.AddedClashHandler(group);
					InsertOrAddGroup(group);
				}
			}

			if (group == null)
			{
				Debug.LogError("Group presenter is null");
				return;
			}

			// Starts with the target group. Old parents are added only when they are not selected
			// groups, since selected groups get removed and need no refresh.
			HashSet<ClashDetectionGroupDataWrapper> parentsToRefreshFilter = new HashSet<ClashDetectionGroupDataWrapper>() { group as ClashDetectionGroupDataWrapper };

			foreach (ClashBase presenter in selection)
			{
				if (presenter.IsGroup == false)
				{
					if (presenter.Parent != null && !listOfGroups.Contains(presenter.Parent))
					{
						parentsToRefreshFilter.Add(presenter.Parent);
					}

					context.ResultPanel.MoveClashTestIntoTheGroup(presenter, group);
					// Moved clashes are un-ignored, so a clash that was ignored before grouping
					// becomes active in its new group.
					presenter.SetIsIgnored(false);
				}
			}

			// With groups G1 and G2 selected, their children have already moved into the new
			// group, so G1 and G2 are empty here and RemoveGroup deletes them.
			if (listOfGroups.Count > 1)
			{
				foreach (var g in listOfGroups)
				{
					RemoveGroup(g);
				}
			}

			foreach (ClashDetectionGroupDataWrapper p in parentsToRefreshFilter)
			{
				p.ChildrenChangedHandler();
			}

			context.ResultPanel.SetListBuilderDirty();

			context.ResultPanel.ClearSelection();
			context.ResultPanel.SelectPresenterAndChangePivot(group, true);
			context.ResultPanel.ScrollToClash(group);

			RecalcCurrentTestStats();

			ClashTestsManager.Instance.CurrentTest_FlushChanges();

			SendToFilterClashDataChanged();
		}

		/// <summary>
		/// True when a selected root item has a linked issue, or a selected child's parent group
		/// has one.
		/// </summary>
		private bool HasFirstLockedClash(IEnumerable<ClashBase> clashes)
		{
			return clashes.Any(clash =>
			{
				return ((clash.Parent == null) && HasClashLinkedIssue(clash)) || ((clash.Parent != null) && HasClashLinkedIssue(clash.Parent));
			});
		}

		/// <summary>
		/// List that contains filtered and non-filtered clashes
		/// </summary>
		/// <param name="onlyVisibleClashes"></param>
		/// <returns></returns>
		internal static IEnumerable<ClashBase> GetSelectionList(bool onlyVisibleClashes)
		{
			// Walks the root list in order. A selected root item is yielded together with all of
			// its children. An unselected item yields only its selected children. With
			// onlyVisibleClashes, filtered root items are skipped, filtered children are skipped,
			// and children are visited only under selected or expanded parents.
			foreach (var presenter in ClashTestsManager.Instance.Clashes)
			{
				if (!onlyVisibleClashes || presenter.IsFiltered == false)
				{
					var parentSelected = presenter.IsSelected;

					if (parentSelected)
					{
						yield return presenter;
					}

					if (presenter.Children != null && (parentSelected || !onlyVisibleClashes || presenter.IsExpanded))
					{
						foreach (var child in presenter.Children)
						{
							var childVisible = (child.IsFiltered == false || onlyVisibleClashes == false);
							if (parentSelected || (child.IsSelected && childVisible))
							{
								yield return child;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Explode/Remove selected clashes from group
		/// </summary>
		/// <param name="onlyVisible"></param>
		private void UngroupSelectedClashes(bool onlyVisible)
		{
			// Refused when any selected item has a marker in any state. The per-item helpers then
			// also check the parent groups.
			Statistics.AddStat(StatActionType.ClashUngroup);
			var selection = context.ResultPanel.GetSelectedPresenters(onlyVisible).ToList();

			var affectedClashes = new List<ClashBase>();

			bool hasAnyLinkedIssues = selection.Any(clash => clash.MarkerState != eMarkerState.WithoutMarker);

			if (hasAnyLinkedIssues)
			{
				SingletonShared<IMessageBoxPopup>.Instance.ShowError(UserText.ClashDetection_ResultPanel_CantChangeClashWithIssue);
				return;
			}

			List<ClashDetectionGroupDataWrapper> affectedParents = new();
			// The index of the first parent met is used for every clash moved out. Children taken
			// from different groups all land at that one position.
			var oldListBuilderIndexToMove = -1;
			foreach (ClashBase presenter in selection)
			{
				if (presenter.IsGroup)
				{
					TryToExplodeGroupAndGetAffectedClashes(presenter, affectedClashes);
				}
				else
				{
					if (presenter.Parent != null)
					{
						affectedParents.Add(presenter.Parent);

						if ((oldListBuilderIndexToMove == -1))
						{
							oldListBuilderIndexToMove = ClashTestsManager.Instance.Clashes.IndexOf(presenter.Parent);
						}
						TryToMoveClashOutFromParentGroup(presenter, oldListBuilderIndexToMove);
						affectedClashes.Add(presenter);
					}
				}
			}

			context.ResultPanel.SetListBuilderDirty();

			// Moved clashes are deselected without raising an event per clash. A single
			// FireSelectionChangeHandler call afterwards then refreshes the toolbar once.
			foreach (var clash in affectedClashes)
			{
				context.ResultPanel.ToggleIsSelected(clash, false, true);
			}
			context.ResultPanel.FireSelectionChangeHandler();

			// Scrolls to whatever is still selected first, if anything remains selected.
			var newIndexOfSelected = context.ResultPanel.GetIndexOfFirstSelectedClashOrGroup();
			if (newIndexOfSelected > -1)
			{
				var presenterMoved = ClashTestsManager.Instance.Clashes[newIndexOfSelected];
				context.ResultPanel.ScrollToClash(presenterMoved);
			}

			// Parents that lost children recompute their state from the children left. A parent
			// can be listed more than once if several of its children moved.
			foreach (var group in affectedParents)
			{
				group.ChildrenChangedHandler();
			}

			RecalcCurrentTestStats();

			ClashTestsManager.Instance.CurrentTest_FlushChanges();
		}

		private async Task RegroupNonManualClashGroupsClickHandlerAsync()
		{
			// The loading screen covers both the regroup and the reload, and the finally block
			// hides it even if either throws.
			SetIsLoadingScreenEnabled(true);

			Statistics.AddStat(StatActionType.ClashSortGroups);

			try
			{
				await ClashTestsManager.Instance.RegroupClashTests(new() { currentTest.Data });
				// The reload is awaited, so the loading screen is hidden after it finishes.
				await LoadClashesForCurrentTest(true);
			}
			finally
			{
				SetIsLoadingScreenEnabled(false);
			}
		}

		private async Task RunClashTestClickedHandlerAsync()
		{
			// Only the next refresh applies the default sort. Set before the run so that the load
			// started below sees it.
			runDefaultSortComparerOnRefresh = true;

			// The test is closed without clearing before the run starts. The load afterwards
			// passes false, so no cast is saved.
			ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();

			Statistics.AddStat(StatActionType.ClashTestRun);
			await ClashTestsManager.Instance.RunClashTests(new() { currentTest.Data });

			LoadClashesForCurrentTest(false).HandleExceptions();
		}

		/// <summary>
		/// Set while a sync or run-and-sync is awaited so that intermediate clash data changes do
		/// not reach the filters; cleared when the awaited call ends, whether or not it throws.
		/// </summary>
		private bool blockSendClashDataChangedToFilter;
		/// <summary>
		/// Updated on every RefreshClashData. It holds the result state shown by the last refresh.
		/// </summary>
		private Guid lastResultGuid = Guid.Empty;
		private async Task RunClashTestAndSyncWithITClickedHandlerAsync()
		{
			runDefaultSortComparerOnRefresh = true;

			Statistics.AddStat(StatActionType.ClashTestRunSync);

			ClashTestsManager.Instance.CloseCurrentClashTestWithoutClearing();
			blockSendClashDataChangedToFilter = true;
			try
			{
				await ClashTestsManager.Instance.RunClashTestsAndSyncWithIT(new() { currentTest.Data });
			}
			finally
			{
				blockSendClashDataChangedToFilter = false;
			}
			// The reload happens only when the result state differs from the one last shown. An
			// unchanged result skips it, and runDefaultSortComparerOnRefresh then stays set until
			// a later refresh.
			Guid currentResultGuid = currentTest.Data.Revision?.ResultState ?? Guid.Empty;

			if (currentResultGuid.Equals(lastResultGuid) == false)
			{
				LoadClashesForCurrentTest(false).HandleExceptions();
			}
		}

		/// <summary>
		/// Groups themselves are never yielded. Children of non-empty groups are yielded in order,
		/// empty groups add nothing, and ungrouped root clashes are yielded directly.
		/// </summary>
		internal static IEnumerable<IClash> GetAllClashesEnumerable()
		{
			foreach (var presenter in ClashTestsManager.Instance.Clashes)
			{
				if (presenter.IsGroup && presenter.Children is { Count: > 0 })
				{
					foreach (var childPresenter in presenter.Children)
					{
						yield return childPresenter.ClashData;
					}
				}
				else if (presenter.IsGroup == false)
				{
					yield return presenter.ClashData;
				}
			}
		}
	}
}
