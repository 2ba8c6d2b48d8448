/*
 * Runs the issue list panel. It builds one MarkerElement6 row per MarkerComponent, keeps the rows
 * ordered by a Marker6Comparer and tracks a single selected row, and it can swap the row list for
 * a clash list when a clash-group issue is opened. Every selection change goes through
 * SelectMarkerInternal, which updates highlight and clash-group state, scrolls to the row and
 * raises OnStateChanged with a ChangeData saying what changed. Checkbox modes (delete, export,
 * metatag, multi-edit, select objects, QR codes) start through EnterToMode, and each mode's top
 * bar reports back through its own Done event. markerComparer is only created in Init, so the
 * sorting and insertion paths rely on Init having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using application.logic;
using aux;
using Localization;
using Newtonsoft.Json.Linq;
using QR;
using services;
using ui;
using ui.clashgroup;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;
using vim;
using vim.AppOp;

public partial class GUIMarkersList6 : MonoBehaviour, input2.IToggleConsumer
{
	public static GUIMarkersList6 Instance => Singleton<GUIMarkersList6>.Instance;

	[SerializeField]
	private GameObject searchBar;
	[SerializeField]
	private GUIIssuesListBar6 issuesCountLabel;
	[SerializeField]
	private LayoutElement markersContentLayoutElement;
	[SerializeField]
	private ui6.CustomHeightListBuilder5 viewBuilder;
	[SerializeField]
	private ScrollRect scrollView;
	[SerializeField]
	private Text noElementsLabel;
	[SerializeField]
	private MultiSelectTopBar metatagSelectBar;
	[SerializeField]
	private MultiSelectTopBar exportSelectBar;
	[SerializeField]
	private MultiSelectTopBar multiSelectBar;
	[SerializeField]
	private GameObject blockArea;
	[SerializeField]
	private MultiSelectTopBar deleteSelectBar;
	[SerializeField]
	private MultiSelectTopBar commonMultiSelectBar;
	[SerializeField]
	private MultiSelectTopBar generateQrCodesSelectBar;
	[SerializeField]
	private GameObject issuesIsLoadingIndicator;
	[SerializeField]
	private ui6.SimpleFilterViewImpl6 issuesFilterContainer;
	[SerializeField]
	private ui6.SimpleFilterViewImpl6 clashesFilterContainer;
	[SerializeField]
	private ui.clashgroup.GUIClashList6 clashList;
	
	[SerializeField]
	private MarkerElementView6 markerElementPrefab;
	
	/// <summary>
	/// NORMAL hides the row checkboxes; every other state shows them, which decides how the count
	/// label and the header checkbox are drawn.
	/// </summary>
	public MarkerElement6.State currentMode { get; private set; } = MarkerElement6.State.NORMAL;

	/// <summary>
	/// Rows in display order, also indexed by the issue GUID string (see MarkersContainer). Awake
	/// links viewBuilder to Items directly, so each change to Items is followed by
	/// viewBuilder.SetDirty.
	/// </summary>
	private readonly MarkersContainer markers = new MarkersContainer();
	/// <summary>
	/// Set when RebuildList has to choose a selection, so that AccountController_OnTeamReady
	/// selects the first row again after the assignee sort has reordered the list.
	/// </summary>
	private bool _needToReselectMarker;
	private issue.sorting.Marker6Comparer markerComparer;
	private input2.tools.ConsumersQueueAll queue;
	private List<input2.TriggerData> triggers;
	/// <summary>
	/// Set just before a keyboard-driven MarkersHelper.MarkerClicked call. SelectMarkerInternal
	/// reads it to focus without animation and then resets it.
	/// </summary>
	private bool selectedIssueByArrow;
	/// <summary>
	/// True only while OnMarkerAreaClicked is inside its MarkerClicked call, so that
	/// ChangeData.sameIssueClicked reports a click on the row that was already selected.
	/// </summary>
	private bool sameIssueClicked;
	/// <summary>
	/// Together with lastMarkerClick, detects a double click: a second click on the same component
	/// exactly one frame later.
	/// </summary>
	private int lastFrameCountClick;
	private MarkerComponent lastMarkerClick;
	/// <summary>
	/// Normalized scroll position saved when the clash group opens and restored when it closes, so
	/// the issue list comes back where it was.
	/// </summary>
	private float lastScrollposWhenOpenClashGroup;

	[Serializable]
	private struct MultiSelectTopBar
	{
		[SerializeField]
		public GameObject root;
		[SerializeField]
		public Button doneButton;
		[SerializeField]
		public Button cancelButton;

		public void SetDoneButtonAvailable(bool value)
		{
			doneButton.interactable = value;
		}

		public void Show()
		{
			root.SetActive(true);
		}

		/// <summary>
		/// With clearAllListeners, every listener on both buttons is removed, including any added
		/// in Awake, so only bars that are re-wired on each show are hidden this way.
		/// </summary>
		public void Hide(bool clearAllListeners = false)
		{
			root.SetActive(false);

			if (clearAllListeners)
			{
				doneButton.onClick.RemoveAllListeners();
				cancelButton.onClick.RemoveAllListeners();
			}
		}

		/// <summary>
		/// Adds to the existing listeners instead of replacing them, so each call stacks another
		/// handler until Hide(true) clears them.
		/// </summary>
		public void SetUpListeners(UnityEngine.Events.UnityAction onDoneClicked,
			UnityEngine.Events.UnityAction onCancelClicked)
		{
			doneButton.onClick.AddListener(onDoneClicked);
			cancelButton.onClick.AddListener(onCancelClicked);
		}
	}

	public ui6.SimpleFilterViewImpl6 IssuesFilter => issuesFilterContainer;

	public event Action OnDeleteDone;

	public event Action OnExportDone;

	public event Action OnMetatagDone;

	public event Action OnSelectObjectsDone;

	public event Action OnGenerateQrCodesDone;

	public event Action OnMultiSelectStartEdit;
	public event Action OnMultiSelectCancel;
	public event Action OnMultiSelectedMarkersChanged;
	public event Action<ChangeData> OnStateChanged;

	public MarkerElement6 selectedIssueElem { get; private set; }
	public MarkerElement6 lastMarkerToggled { get; private set; }

	/// <summary>
	/// Null when no row is selected.
	/// </summary>
	public MarkerComponent selectedIssue => selectedIssueElem?.markerComponent;
	public vim.Marker GetSelectedNotHistoryIssueData()
	{
		return selectedIssue?.selectedData;
	}

	/// <summary>
	/// Returns false with Guid.Empty when nothing is selected.
	/// </summary>
	public bool TryGetSelectedIssueGuid(out Guid guid)
	{
		guid = Guid.Empty;

		if (selectedIssueElem != null)
		{
			guid = selectedIssueElem.markerComponent.data.GUID;
			return true;
		}

		return false;
	}

	public List<MarkerElement6> MarkersList => markers.Items;
	/// <summary>
	/// Needs both a selected row and a visible clash list. CloseClashGroup hides the list, so
	/// clearing the selection also ends clash-group mode.
	/// </summary>
	public bool isClashGroupMode => selectedIssueElem != null && clashList.IsVisible;

	/// <summary>
	/// The clash members below are null outside clash-group mode, so callers must check
	/// isClashGroupMode or handle null.
	/// </summary>
	public ClashModel6 selectedClash => isClashGroupMode ? clashList.SelectedClash : null;

	public ClashPair? selectedClashId => isClashGroupMode && clashList.SelectedClash != null
		? clashList.SelectedClash.id
		: null;

	public List<ClashModel6> ClashesList => isClashGroupMode ? clashList.ClashesList : null;
	
	public bool isVisible()
	{
		return gameObject.activeInHierarchy;	
	}

	private void Awake()
	{
		// The holder wraps the same Items list instance, so the view sees list edits without any
		// copying.
		ui6.ElementsHolderCustom<MarkerElement6> markersHolder = new ui6.ElementsHolderCustom<MarkerElement6>(markers.Items);
		viewBuilder.LinkList(markersHolder);

		SceneLoader.Instance.SceneClosed += OnBeforeSceneUnload;

		metatagSelectBar.SetUpListeners(OnMetatagDoneClicked, OnMetatagCancelClicked);
		exportSelectBar.SetUpListeners(OnExportDoneClicked, OnExportCancelClicked);
		deleteSelectBar.SetUpListeners(DeleteSelected, OnDeleteCancel);
		multiSelectBar.SetUpListeners(FireMultiSelectStartEdit, FireMultiSelectCancelClicked);
		// When a list sync finishes, the empty-state label may need to swap from the loading
		// indicator to a message.
		Marker.api.OnSyncList += (ResultInfo _, int _) => RefreshNoElementsLabel();
		clashList.OnClashClicked += ClashList_OnClashClicked;
		clashList.OnListFilterChanged += ClashList_OnListFilterChanged;
		clashList.OnClashDoubleClicked += ClashList_OnClashDoubleClicked;
		clashList.OnMarkerAreaClicked += OnMarkerAreaClicked;
		clashList.OnMarkerAreaDoubleClicked += HandleonAreaDoubleClicked;
		issuesCountLabel.OnClashClickBack += HandleClashClickBack;
		issuesCountLabel.OnCheckboxClicked += SelectionCheckboxClickHandler;

		InitHotkeys();

		viewBuilder.IsActive = true;

		// Lets Marker.api ask this panel for the selected issue's data, or null when nothing is
		// selected.
		Marker.api.SetCurrentMarkerCallback(GetCurrentMarker);
		LocalizationImpl.Instance.OnLanguageWasChanged += LocalizationChangedHandler;

		// A UI scale change alters row heights, so every row measures itself again.
		RetinaSupport.OnUIScaleChanged += (_, _) =>
		{
			foreach (MarkerElement6 m in markers.Items)
				m.RefreshHeight();
		};

		// Looks the row up by GUID string. If the stashed issue has no row here, the change is
		// ignored.
		MarkersStash.Instance.OnStashedAttahmentChanged += guid =>
		{
			bool hasSavedAttaches = MarkersStash.Instance.HasAttachment(guid);
			markers.Find(guid.ToString())?.SetHasSavedAttaches(hasSavedAttaches);
		};

		TypeHelperShared.SetHandlerAndCall<bool>(CustomStatusHelper.IssueTypeEnabled, OnCustomIssueTypeEnabled_BeforeTeamReady);
		TypeHelperShared.SetHandlerAndCall(AccountController.Instance.IsTeamReady,
			AccountController_OnTeamReady);
		// Ends Awake explicitly so that the local function below is only a declaration.
		return;

		void OnCustomIssueTypeEnabled_BeforeTeamReady(bool enabled)
		{
			foreach (MarkerElement6 m in markers.Items)
				m.RefreshCustomTypeView();
		}
	}

	/// <summary>
	/// Assignee sorting only becomes valid once the team is ready, so the list is sorted again
	/// then. The first marker is selected if nothing is selected or RebuildList deferred its
	/// choice.
	/// </summary>
	private void AccountController_OnTeamReady(bool isReady)
	{
		if (isReady && markerComparer?.HasSortingOfType(issue.sorting.SortingType.Assignee) == true)
		{
			SortMarkers(false);
			
			if (selectedIssueElem == null || _needToReselectMarker)
			{
				SelectFirstMarker(true);
				_needToReselectMarker = false;
			}
			else
			{
				FireListChanged();
			}
		}
	}

	public void Init(issue.filter.IssueFilteringHost issueFilteringHost)
	{
		// Wraps the host's comparer. From here on the host's sorting changes re-sort the list and
		// raise a list change.
		markerComparer = new issue.sorting.Marker6Comparer(issueFilteringHost.markerComparer);
		issueFilteringHost.OnSortingChanged += IssueFilteringHost_OnSortingChanged;
	}

	private void IssueFilteringHost_OnSortingChanged()
	{
		SortMarkers(fireChange: true);
	}

	private Marker GetCurrentMarker()
	{
		return selectedIssue?.data;
	}

	/// <summary>
	/// The panel takes input only while its GameObject is active in the hierarchy.
	/// </summary>
	bool input2.IToggleConsumer.IsActive => isVisible();

	private void InitHotkeys()
	{
		// Only the arrow consumer is wrapped with CanUseHotkeys. The Page Up/Down, Home and End
		// triggers are registered through a separate TriggersContainer.
		var updownArrowsConsumer = new UpDownArrowsConsumer();
		updownArrowsConsumer.HandleArrow += HandleArrow;

		queue = new input2.tools.ConsumersQueueAll("Issues List", true);
		queue.Register(new input2.tools.ConsumerWrapper(updownArrowsConsumer, CanUseHotkeys));

		triggers = new List<input2.TriggerData>();
		triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(KeysPageUpDownHandler));
		triggers.Add(new input2.TriggerData("Key Home", KeyHomeHandler, KeyCode.Home));
		triggers.Add(new input2.TriggerData("Key End", KeyEndHandler, KeyCode.End));
		
		queue.Register(new input2.tools.TriggersContainer("Common", triggers));
	}

	private void KeysPageUpDownHandler(bool down)
	{
		// The next top offset comes from the current offset and one viewport height, in the
		// direction chosen by down.
		UIHelperShared.SetTopOffset(
			scrollView,
			PageUpPageDownHelper.GetNextPagePos(down, UIHelperShared.TopOffset(scrollView), scrollView.viewport.rect.height));	
	}

	private void KeyHomeHandler()
	{
		UIHelperShared.SetTopOffset(scrollView, 0f);
	}

	private void KeyEndHandler()
	{
		// A bottom offset of zero scrolls to the end of the list.
		UIHelperShared.SetBottomOffset(scrollView, 0);
	}

	void input2.IConsumer.Consume(input2.IReusableData inputData)
	{
		queue.Consume(inputData);
	}

	void input2.IConsumer.Fill(input2.Input2Log log)
	{
		queue.Fill(log);
	}

	private bool CanUseHotkeys()
	{
		// Hotkeys need the tracker screen shown, this panel active, and the blocking overlay from
		// ToggleBlock turned off.
		return IssueTrackerScreen.Instance.Visible && isVisible() && !blockArea.activeSelf;
	}

	private void HandleArrow(bool down, input2.IReusableData inputData)
	{
		// In clash-group mode the arrows move through clashes; otherwise they move through issues.
		if (isClashGroupMode)
		{
			HandleArrowsInClashGroupMode(down);
			return;
		}

		HandleArrowsInNormalMode(down);
	}

	private void HandleArrowsInNormalMode(bool down)
	{
		// Filtered rows are skipped. If no neighbour is found, the selection stays as it is.
		Predicate<MarkerElement6> filterFunction = m => !m.isFiltered;
		MarkerElement6 newSelected = ListUtil.FindConsecutiveElem(markers.Items, selectedIssueElem, down, filterFunction);

		if (newSelected != null)
		{
			selectedIssueByArrow = true;
			// Selection is requested through MarkersHelper.MarkerClicked instead of being set
			// directly, so the same camera and lock handling applies as for a mouse click.
			MarkersHelper.MarkerClicked(new issue.IssueClick(newSelected.markerComponent), issue.ApplyIssueView.ViewByLockAndCameraFly());
		}
	}

	public void ToggleBlock(bool blocked)
	{
		// Besides covering the list, an active blockArea also turns off the arrow hotkeys through
		// CanUseHotkeys.
		blockArea.SetActive(blocked);
	}

	public void ConnectClashFilerRequest(FilterRequest<ClashModel6> request)
	{
		this.clashList.ConnectFilerRequest(request);
	}

	public void RebuildList()
	{
		// Releases every row and drops the selection, which raises its own state change.
		Clear();

		foreach (MarkerComponent m in Markers2.Instance.issues)
		{
			MarkerElement6 markerElem = CreateMarker(m);
			
			if (markerElem != null)
			{
				markers.Add(markerElem);
			}
		}

		viewBuilder.SetDirty();

		// Sorts without firing, because the selection or FireListChanged below raises one event
		// for the rebuilt list.
		SortMarkers(fireChange: false);

		RefreshIssuesCountTextAndMainCheckboxState();
		RefreshNoElementsLabel();

		// Clear has already dropped the selection, so the first unfiltered row is picked.
		// _needToReselectMarker lets a later team-ready sort by assignee pick again.
		if (selectedIssueElem == null)
		{
			_needToReselectMarker = true;
			SelectFirstMarker(markersListChanged: true);
		}
		else
		{
			FireListChanged();
		}
	}
	
	private void FireListChanged()
	{
		viewBuilder.SetDirty();
		// Only visibleMarkersListChanged is set; selection, clash and mode flags stay false.
		OnStateChanged?.Invoke(new ChangeData(selectedIssueElem, selectedClashId, selectedIssueChanged: false, selectedClashChanged: false, clashModeChanged: false, visibleMarkersListChanged: true, visibleClashListChanged: false));
	}

	private void RefreshNoElementsLabel()
	{
		// An empty list counts as fully filtered. Rows that are all filtered show the active
		// filters; no rows shows the loading indicator while a sync runs, or the no-issues text
		// once it is done.
		bool everythingIsFiltered = markers.Items.Count == 0 || markers.Items.TrueForAll(m => m.isFiltered);
		bool listIsExecuting = Marker.api.IsSyncListExecuting;

		if (everythingIsFiltered)
		{
			if (markers.Items.Count > 0)
			{
				noElementsLabel.text = GUIMarkers.Instance.GetFiltersString();
				noElementsLabel.gameObject.SetActive(true);
				issuesIsLoadingIndicator.SetActive(false);
			}
			else
			{
				if (listIsExecuting)
				{
					issuesIsLoadingIndicator.SetActive(true);
					noElementsLabel.gameObject.SetActive(false);
				}
				else
				{
					noElementsLabel.text = UserText.ThereAreNoIssues;
					noElementsLabel.gameObject.SetActive(true);
					issuesIsLoadingIndicator.SetActive(false);
				}
			}
		}
		else
		{
			issuesIsLoadingIndicator.SetActive(false);
			noElementsLabel.gameObject.SetActive(false);
		}
	}

	public bool IsSubClashBubbleVisibleIn2d(ClashModel6 clash, bool passedFilter, bool showBubble2dSettingIsOn, bool issueTrakerVisible)
	{
		// A clash counts as belonging to the opened group when it is the selected clash, or when a
		// group is open with no clash chosen. The latter makes every bubble of that group visible
		// while the tracker is shown.
		bool subBubbleForOpenedClashGroup = issueTrakerVisible && (clash == selectedClash || (isClashGroupMode && selectedClash == null));

		if (showBubble2dSettingIsOn)
		{
			// With the 2D bubble setting on, clashes that pass the filter are shown as well; with
			// it off, only the opened group's bubbles are shown.
			return subBubbleForOpenedClashGroup || passedFilter;
		}

		return subBubbleForOpenedClashGroup;
	}

	private void OnBeforeSceneUnload()
	{
		// Resets the scroll to the top when a scene closes, except while the application is
		// quitting.
		if (!ApplicationQuitter.IsQuitting)
		{
			UIHelperShared.SetTopOffset(scrollView, 0f);
		}
	}

	private void RefreshIssuesCountTextAndMainCheckboxState()
	{
		if (isClashGroupMode)
		{
			// In clash-group mode the label shows the clash count instead of issue counts.
			this.issuesCountLabel.ShowClashView(ClashesList.Count);
		}
		else
		{
			int selectedCount = 0;
			int availableCount = 0;
			int totalCount = 0;

			// Example: 10 rows, 2 filtered, 1 visible row that cannot be selected, checkbox mode
			// on: totalCount is 8 and availableCount is 7. With 7 checked the state is All, with 3
			// it is Some, with 0 it is None.
			bool issueHasCheckbox = currentMode != MarkerElement6.State.NORMAL;

			foreach (MarkerElement6 m in this.markers.Items)
			{
				if (!m.isFiltered)
				{
					totalCount++;
				}

				if (issueHasCheckbox && m.canSelect && !m.isFiltered)
				{
					availableCount++;
				}

				// selectedCount includes checked rows that are filtered, while availableCount
				// includes only visible selectable rows.
				if (issueHasCheckbox && m.IsSelected())
				{
					selectedCount++;
				}
			}

			if (issueHasCheckbox)
			{
				this.issuesCountLabel.ShowSelectedView(selectedCount, totalCount);

				if (selectedCount == 0)
				{
					SetCheckboxState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None);
				}
				else if (selectedCount == availableCount)
				{
					SetCheckboxState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.All);
				}
				else
				{
					SetCheckboxState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.Some);
				}

				// Every mode's Done button needs at least one checked row.
				bool isDoneBtnEnabled = selectedCount > 0;
				exportSelectBar.SetDoneButtonAvailable(isDoneBtnEnabled);
				metatagSelectBar.SetDoneButtonAvailable(isDoneBtnEnabled);
				deleteSelectBar.SetDoneButtonAvailable(isDoneBtnEnabled);
				multiSelectBar.SetDoneButtonAvailable(isDoneBtnEnabled);
				generateQrCodesSelectBar.SetDoneButtonAvailable(isDoneBtnEnabled);
				commonMultiSelectBar.SetDoneButtonAvailable(isDoneBtnEnabled);
			}
			else
			{
				this.issuesCountLabel.ShowNormalView(totalCount);
			}
		}
	}

	private void OnMarkerAreaClicked(MarkerElement6 marker)
	{
		// A second click on the same component exactly one frame after the first is handled as a
		// double click, and the single-click path is skipped.
		if (lastMarkerClick == marker.markerComponent && (Time.frameCount - lastFrameCountClick) == 1)
		{
			HandleonAreaDoubleClicked(marker);
			return;
		}

		lastFrameCountClick = Time.frameCount;
		lastMarkerClick = marker.markerComponent;
		
		if (selectedIssueElem == marker)
		{
			// Lets SelectMarkerInternal report sameIssueClicked during the call below. The flag is
			// cleared right after the call.
			sameIssueClicked = true;
		}
		MarkersHelper.MarkerClicked(new issue.IssueClick(marker.markerComponent, isClashGroupMode: isClashGroupMode), issue.ApplyIssueView.ViewByLockAndCameraFly());
		sameIssueClicked = false;
	}

	private void HandleonAreaDoubleClicked(MarkerElement6 marker)
	{
		// Runs asynchronously; exceptions go to HandleExceptions instead of being lost.
		MarkersHelper.MarkerDoubleClickedInGUIAsync(marker.markerComponent).HandleExceptions();
	}

	private void HandleClashClickBack()
	{
		if (isClashGroupMode && selectedIssueElem != null)
		{
			// isClashGroupMode is true here, so HandleClashGroupClicked asks for the group to
			// close.
			HandleClashGroupClicked(selectedIssueElem);
		}
	}

	private void HandleOpenSelectedNamesClicked(MarkerElement6 issueElem)
	{
		// If the row is not selected yet, it is selected first (without a clash group), and the
		// scene logic is told that the selection changed.
		bool issueSelectionChanged = !ReferenceEquals(selectedIssue, issueElem.markerComponent);
		
		if (issueSelectionChanged)
		{
			SelectMarkerInternalNoClash(issueElem, markersListChanged: false);
		}
		ui.screens.SceneScreenLogic.Instance.OpenScene_AndTryOpenSelectedNamesByIssue(issueElem.markerComponent, issueSelectionChanged);
	}

	private void PresenterSelectedItemClickHandler(MarkerElement6 marker)
	{
		// The row's selected-item button opens or closes the clash group for clash issues, and
		// opens the selected names for any other issue.
		if (MarkersHelperShared.IsClash(marker.markerComponent.data))
		{
			HandleClashGroupClicked(marker);
		}
		else
		{
			HandleOpenSelectedNamesClicked(marker);
		}
	}

	private void HandleClashGroupClicked(MarkerElement6 marker)
	{
		// Works as a toggle: it opens the group when none is open and closes it when one is.
		bool openClashGroup = !isClashGroupMode;
		MarkersHelper.MarkerClashGroupIconClickedInGUI(marker.markerComponent, openClashGroup);
	}

	public void HandleCommentsReaded(MarkerComponent comp)
	{
		// A component with no row here is ignored.
		MarkerElement6 elem = FindBy(comp);
		
		if (elem != null)
		{
			elem.Refresh(comp);

			// Resets the notification baseline after the comments are marked read.
			comp.RefreshLastCheckedNotifications();
		}
	}

	public void DeleteMarkers(List<MarkerComponent> comps)
	{
		bool needClearSelectedMarker = false;
		bool isClashGroupOpenedAndChanged = false;

		foreach(MarkerComponent comp in comps)
		{
			// Rows are matched by component reference. Components with no row are skipped.
			int elemIndex = markers.Items.FindIndex(m => ReferenceEquals(m.markerComponent, comp));

			if (elemIndex >= 0)
			{
				MarkerElement6 markerElem = markers.Items[elemIndex];

				// The row is released before it is removed, so it gives up its view resources.
				markerElem.Release();

				if (selectedIssueElem == markerElem)
				{
					needClearSelectedMarker = true;
				}

				if (IsInMultiSelectMode() && markerElem.IsSelected())
				{
					// Set when a row checked in multi-edit mode is removed, so that
					// OnMultiSelectedMarkersChanged fires once after the loop.
					isClashGroupOpenedAndChanged = true;
				}

				markers.RemoveAt(elemIndex);
			}
		}

		if (needClearSelectedMarker)
		{
			// The selection is cleared only after the loop; FireListChanged below reports the
			// shortened list.
			ClearSelectedMarkerInternal(markersListChanged: false);
		}

		RefreshNoElementsLabel();
		FireListChanged();

		if (isClashGroupOpenedAndChanged)
		{
			this.OnMultiSelectedMarkersChanged?.Invoke();
		}

		RefreshIssuesCountTextAndMainCheckboxState();
	}

	public void SelectNextMarker(List<MarkerComponent> excludeMarkers)
	{
		// Example: rows [A,B,C,D], B selected, C excluded. The forward search from index 2 finds
		// D. If D were selected instead, the forward search fails and the backward search from
		// index 2 finds C. The current row itself is never re-chosen.
		Predicate<MarkerElement6> filterFunction = m => !m.isFiltered && !excludeMarkers.Contains(m.markerComponent);
		MarkerElement6 newSelectedMarker = null;

		if (selectedIssueElem == null)
		{
			newSelectedMarker = markers.Items.Find(filterFunction);
		}
		else
		{
			int i = markers.Items.FindIndex(m => ReferenceEquals(m, selectedIssueElem));

			if (i >= 0)
			{
				int foundExceptExcludedMarkers = markers.Items.FindIndex(i + 1, filterFunction);

				if (foundExceptExcludedMarkers >= 0)
				{
					newSelectedMarker = markers.Items[foundExceptExcludedMarkers];
				}
				else if (i > 0)
				{
					int foundInverseExceptExcludedMarkers = markers.Items.FindLastIndex(i - 1, filterFunction);

					if (foundInverseExceptExcludedMarkers >= 0)
					{
						newSelectedMarker = markers.Items[foundInverseExceptExcludedMarkers];
					}
				}
			}
			else
			{
				newSelectedMarker = markers.Items.Find(filterFunction);
			}
		}

		if (newSelectedMarker != null)
		{
			SelectMarkerInternalNoClash(newSelectedMarker, markersListChanged: false);
		}
	}

	public void HandleMarkersChanged(List<IssueChange> changes, bool allIssuesPositionChanged)
	{
		bool needsToUpdateElementsOrder = false;

		// The pooled list goes back to the pool when the method exits.
		using var _ = CollectionPool<List<UpdateMarkerWrap>,UpdateMarkerWrap>.Get(out var markersToMove);
		
		markersToMove.EnsureCapacity(changes.Count);

		foreach (IssueChange ch in changes)
		{
			MarkerElement6 elem = FindBy(ch.issue);
			
			if (elem != null)
			{
				elem.Refresh(ch.issue);

				bool hasNotificationsBecameTrue = false;
				// The notification baseline is refreshed only when the filter state did not
				// change. A change in filter state instead forces the list order to be updated.
				if (!ch.filteredChanged)
				{
					hasNotificationsBecameTrue = elem.markerComponent.RefreshLastCheckedNotifications();
				}

				// The flag needs both a notification state that just turned on and the component
				// still having notifications.
				markersToMove.Add(new UpdateMarkerWrap{Marker = elem, HasNotificationsBecameTrue = hasNotificationsBecameTrue && elem.markerComponent.HasNotifications});
				clashList.MarkerElementChangedHandler(elem);

				if (ch.filteredChanged)
				{
					needsToUpdateElementsOrder = true;
				}
			}
		}

		if (markersToMove.Count > 0)
		{
			RefreshIssuesCountTextAndMainCheckboxState();
			RefreshNoElementsLabel();

			// A row moved up in the list also counts as an order change.
			needsToUpdateElementsOrder |= TryMoveChangedElementsUpInList(markersToMove);

			viewBuilder.SetDirty();

			bool elementWasUpdated = false;
			if (TryGetSelectedIssueGuid(out Guid guid) && isClashGroupMode)
			{
				IssueChange c = changes.Find(ch => ch.issue.data.GUID == guid);
				
				// A change touching the RClash field of the issue whose clash group is open
				// selects that issue again with a forced clash list refresh. That call raises its
				// own state change, so FireListChanged is skipped.
				if (c != null && (c.fields & Marker.Field.RClash) != 0)
				{
					SelectMarkerInternal(selectedIssueElem, isClashGroupMode, selectedClashId,
						forceRefreshClashList: true, markersListChanged: needsToUpdateElementsOrder);
					
					elementWasUpdated = true;
				}
			}

			if (needsToUpdateElementsOrder && !elementWasUpdated)
			{
				FireListChanged();
			}
		}
	}

	private bool TryMoveChangedElementsUpInList(List<UpdateMarkerWrap> elems)
	{
		bool needFocus=false;
		
		bool hasUnreadFirst = markerComparer.IsUnreadFirst();
		bool hasUpdatedDate = markerComparer.HasSortingOfType(issue.sorting.SortingType.LastUpdateDate);
		bool hasCreateCommentDate = markerComparer.HasSortingOfType(issue.sorting.SortingType.LastCommentDate);

		// Rows are moved only when the sort uses unread-first, last update date or last comment
		// date, and only while the panel is on screen.
		if (hasUnreadFirst || hasUpdatedDate || hasCreateCommentDate)
		{
			if (IssueTrackerScreen.Instance.Visible && isVisible())
			{
				for (int i = 0; i < elems.Count; i++)
				{
					MarkerElement6 m = elems[i].Marker;

					//двигаем не выбранный маркер, т.к. при выборе он встанет вверх
					if (!ReferenceEquals(m, selectedIssueElem))
					{
						// The date checks compare against the values stored at the last refresh,
						// so RefreshCheckableValuesFromData runs after them to store the new
						// baseline.
						bool needsUpdateList = ((hasUnreadFirst && elems[i].HasNotificationsBecameTrue) ||
							(hasUpdatedDate && m.markerComponent.CheckUpdateDateChanged()) ||
							(hasCreateCommentDate && m.markerComponent.CheckCommentDateChanged()));

						m.markerComponent.RefreshCheckableValuesFromData();

						if (needsUpdateList)
						{
							needFocus |= TryMoveIssueHigherInTheList(m);
						}
					}
				}
			}
		}

		return needFocus;
	}

	private bool TryMoveIssueHigherInTheList(MarkerElement6 marker)
	{
		// Scans from the top for the first row the marker sorts before or ties with. Reaching the
		// marker itself first means it is already high enough, so rows only ever move up. Example:
		// [A,B,M] with M after A but not after B moves M to index 1, giving [A,M,B].
		for (int i = 0; i < markers.Items.Count; i++)
		{
			MarkerElement6 nextMarker = markers.Items[i];

			if (ReferenceEquals(nextMarker, marker))
			{
				return false;
			}
			
			if (markerComparer.Compare(marker, nextMarker) <= 0)
			{
				return MoveMarkerToPosition(marker, i);
			}
		}

		return false;
	}

	private bool MoveMarkerToPosition(MarkerElement6 marker, int i)
	{
		int prevIndex = markers.Items.IndexOf(marker);

		if (prevIndex >= 0)
		{
			// The target index comes from before the row's current position, so removing the row
			// first does not shift it; the clamp keeps the insert in range.
			markers.RemoveAt(prevIndex);

			i = Mathf.Clamp(i, 0, markers.Items.Count);

			markers.Insert(i, marker);

			if (ReferenceEquals(marker, selectedIssueElem))
			{
				viewBuilder.FocusOnElem(marker, 0);
			}
			else
			{
				// For a row that is not selected, the view adjusts its scroll for the move so the
				// visible content does not jump.
				viewBuilder.CompensateFromElementMove(prevIndex, i);
			}

			viewBuilder.SetDirty();
			return true;
		}

		return false;
	}

	public List<MarkerElement6> GetSelected()
	{
		// Returns checked rows, including filtered ones.
		return markers.Items.FindAll(m => m.IsSelected());
	}

	/// <summary>
	/// commonMultiSelectBar and generateQrCodesSelectBar get new listeners each time a mode shows
	/// them, so their listeners are cleared here to stop handlers from piling up. The other bars are wired once in Awake and
	/// keep theirs.
	/// </summary>
	public void HideCurrentMode()
	{
		// Already in NORMAL mode, so there is nothing to hide.
		if (currentMode == MarkerElement6.State.NORMAL)
		{
			return;
		}
		
		EnterToMode(MarkerElement6.State.NORMAL);

		exportSelectBar.Hide();
		metatagSelectBar.Hide();
		deleteSelectBar.Hide();
		multiSelectBar.Hide();
		generateQrCodesSelectBar.Hide(clearAllListeners: true);
		commonMultiSelectBar.Hide(clearAllListeners: true);

		SetIsSearchBarVisible(true);
	}

	private void LocalizationChangedHandler()
	{
		foreach (MarkerElement6 elem in this.markers.Items)
		{
			elem.RefreshLocalization();
		}
	}

	private void EnterToMode(MarkerElement6.State mode, bool selectMarkers = false)
	{
		currentMode = mode;

		foreach (MarkerElement6 m in markers.Items)
		{
			// With selectMarkers, filtered rows are left untouched and every visible row is
			// checked. Without it, every row is unchecked.
			if(!selectMarkers || !m.isFiltered)
			{
				m.ToggleSelect(currentMode, selectMarkers);
			}
		}

		SetCheckboxState(selectMarkers ? SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.All : SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None);

		// Recomputes the header checkbox from the real counts right after the preset state above.
		RefreshIssuesCountTextAndMainCheckboxState();
	}

	public bool IsInDeleteMode()
	{
		return currentMode == MarkerElement6.State.DELETE;
	}

	public void ShowDeleteView()
	{
		// Delete mode starts with nothing checked.
		EnterToMode(MarkerElement6.State.DELETE);

		deleteSelectBar.Show();
		SetIsSearchBarVisible(false);
	}

	private void OnDeleteCancel()
	{
		OnDeleteDone?.Invoke();
	}

	private void DeleteSelected()
	{
		List<MarkerElement6> markersToDelete = GetSelected();
		if (markersToDelete.Count > 0)
		{
			// The confirmation text includes the number of rows to delete. markersToDelete is
			// captured, so later checkbox changes do not affect what gets deleted.
			string msg = string.Format(UserText.DeleteIssues, markersToDelete.Count.ToString());

			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(msg, (Action<bool>)delegate (bool ok)
			{
				if (ok)
				{
					List<MarkerComponent> markerComps = markersToDelete.ConvertAll(m => m.markerComponent);
					Markers2.Instance.DeleteMarkers(markerComps);
				}

				// OnDeleteDone fires whether or not the user confirmed.
				OnDeleteDone?.Invoke();
			});
		}
		else
		{
			OnDeleteDone?.Invoke();
		}
	}

	public bool IsInMultiSelectMode()
	{
		return currentMode == MarkerElement6.State.MULTI_EDIT;
	}

	public void ShowMultiSelectView()
	{
		EnterToMode(MarkerElement6.State.MULTI_EDIT);

		ToggleMultiSelectBar(true);
		SetIsSearchBarVisible(false);
	}

	public void ToggleMultiSelectBar(bool visible)
	{
		multiSelectBar.root.SetActive(visible);
	}

	public void SelectMarkersForMultiEdit(HashSet<MarkerComponent> markers)
	{
		// The parameter hides the field, so the rows are read through this.markers. Rows in the
		// set are checked and all other rows are unchecked.
		bool someIssueFiltered = false;
		foreach (MarkerElement6 m in this.markers.Items)
		{
			bool isSelected = markers.Contains(m.markerComponent);
			m.ToggleSelect(MarkerElement6.State.MULTI_EDIT, isSelected);

			// A checked row that is filtered is hidden, so the user is told about it after the
			// loop.
			someIssueFiltered |= (isSelected && m.isFiltered);
		}

		if (someIssueFiltered)
		{
			MessageBoxPopup.Instance.ShowInformation(UserText.GetLocalizedString("SelectMarkersForMultiEdit.SomeIssueFiltered.Message"));
		}

		this.OnMultiSelectedMarkersChanged?.Invoke();
		RefreshIssuesCountTextAndMainCheckboxState();
	}

	private void FireMultiSelectStartEdit()
	{
		this.OnMultiSelectStartEdit?.Invoke();
	}
	private void FireMultiSelectCancelClicked()
	{
		this.OnMultiSelectCancel?.Invoke();
	}

	public bool IsInExportMode()
	{
		return currentMode == MarkerElement6.State.EXPORT;
	}

	public void ShowExportView()
	{
		// Export starts with every visible row checked.
		EnterToMode(MarkerElement6.State.EXPORT, true);

		exportSelectBar.Show();
		SetIsSearchBarVisible(false);
	}

	private void OnExportDoneClicked()
	{
		OnExportDone?.Invoke();
		RefreshIssuesCountTextAndMainCheckboxState();
	}

	private void OnExportCancelClicked()
	{
		// Unchecks every row and then runs the same completion path as Done.
		foreach (MarkerElement6 marker in markers.Items)
		{
			marker.ToggleSelect(MarkerElement6.State.EXPORT, selected: false);
		}

		OnExportDoneClicked();
	}

	public bool IsInMetatagMode()
	{
		return currentMode == MarkerElement6.State.METATAG;
	}

	public void ShowMetatagView()
	{
		// Metatag mode starts with every visible row checked.
		EnterToMode(MarkerElement6.State.METATAG, selectMarkers: true);

		metatagSelectBar.Show();
		SetIsSearchBarVisible(false);
	}

	private void OnMetatagDoneClicked()
	{
		List<MarkerElement6> selectedIssues = GetSelected();

		if (selectedIssues.Count > 0)
		{
			string message = string.Format(UserText.MetatagIssues, selectedIssues.Count.ToString());

			// With no 3D scene built, the confirmation adds a note that it will be loaded.
			if (SceneBuilder.Instance == null)
			{
				message += " " + UserText.WillLoad3D;
			}

			SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, async ok =>
			{
				if (ok)
				{
					// If the progress state is not opened, the handler returns without raising
					// OnMetatagDone. The same happens below when the app token is cancelled.
					if (!await (SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(
						    UserText.GetLocalizedString("Tagging issues with location."),
						    "", 0, true)))
					{
						return;
					}

					await ProgressHelperShared.RunInteractable(UserInfo.Project.Guard, "Create multiple stamps", 
						(ctx, pr) => MetatagIssues.Process(selectedIssues.ConvertAll(m => m.markerComponent),
							ctx,
							pr));

					if (ResourceGuard.App.Token.IsCancellationRequested)
					{
						return;
					}
					
					FeaturesController.Instance.RevertState();
				}

				OnMetatagDone?.Invoke();
			});
		}
		else
		{
			OnMetatagDone?.Invoke();
		}

		// Runs right away, before the user answers the confirmation.
		RefreshIssuesCountTextAndMainCheckboxState();
	}

	private void OnMetatagCancelClicked()
	{
		OnMetatagDone?.Invoke();
	}

	public bool IsInSelectObjectsMode()
	{
		return currentMode == MarkerElement6.State.SELECT_OBJECTS;
	}

	public void ShowSelectObjectsView()
	{
		EnterToMode(MarkerElement6.State.SELECT_OBJECTS, selectMarkers: true);

		// Listeners are added on each show; HideCurrentMode clears them when the mode closes.
		commonMultiSelectBar.SetUpListeners(SelectObjectsDoneClick, SelectObjectsCancelClick);
		commonMultiSelectBar.Show();
		SetIsSearchBarVisible(false);
	}

	private void SelectObjectsDoneClick()
	{
		List<MarkerElement6> selectedIssues = GetSelected();
		if (selectedIssues.Count < 1)
		{
			OnSelectObjectsDone?.Invoke();
			return;
		}

		RefreshIssuesCountTextAndMainCheckboxState();
		
		// The callback raises OnSelectObjectsDone whatever the load state.
		// SelectObjecstStep2UIOnce is async void, so it runs only up to its first await before
		// that event fires.
		Scene3DHelper.LoadTheSceneIfNotLoaded((SceneLoader.StateEnum state) =>
		{
			if (state == SceneLoader.StateEnum.Loaded)
			{
				if (HelperV5.IsAllModelsLoaded())
				{
					SelectObjecstStep2UIOnce(true);
				}
				else
				{
					// When some models are not loaded, the user decides whether to go on anyway.
					SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(UserText.SelectObjects_ModelsNotLoaded, SelectObjecstStep2UIOnce);
				}
			}
			this.OnSelectObjectsDone?.Invoke();
		});

		async void SelectObjecstStep2UIOnce(bool confirmed)
		{
			if (!confirmed)
			{
				return;
			}

			if (!(await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(UserText.SelectObjects_GettingObjects, "", 0f, true)))
			{
				return;
			}

			(bool completed, ResultInfo result) = await ProgressHelperShared.Run(
				"Select Objects In Issues",
				(ctx, pr) => SelectObjectsInIssuesProcess.Process(
					selectedIssues.ConvertAll(m => m.markerComponent),
					ctx,
					pr)
			);

			if (ResourceGuard.App.Token.IsCancellationRequested)
			{
				return;
			}

			// On success, the number of selected objects in the tree model is reported. Otherwise
			// the feature state is reverted.
			if (completed && result.IsOk)
			{
				ui.screens.SceneScreenLogic.Instance.Open3dIfLoaded_OrIssueTracker();

				SceneBuilder.ITreeModel model = SceneBuilder.Instance?.TreeModel;
				if (model != null)
				{
					int count = model.CountSelected;
					string msg = count >0 ? string.Format(UserText.SelectObjects_ResultFormat, count.ToString()) : UserText.SelectObjects_NothingSelected;
					SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(msg);
				}
			}
			else
			{
				FeaturesController.Instance.RevertState();
			}
		}
	}

	private void SelectObjectsCancelClick()
	{
		OnSelectObjectsDone?.Invoke();
	}

	public bool IsInGenerateQrCodesMode()
	{
		return currentMode == MarkerElement6.State.GENERATE_QR_CODES;
	}

	/// <summary>
	/// GENERATE_QR_CODES listeners are added every time this runs, and HideCurrentMode removes them
	/// when the mode closes.
	/// </summary>
	public void ShowGenerateQrCodesView()
	{
		EnterToMode(MarkerElement6.State.GENERATE_QR_CODES);

		generateQrCodesSelectBar.SetUpListeners(GenerateQrCodesDoneClick, GenerateQrCodesCancelClick);
		generateQrCodesSelectBar.Show();
		SetIsSearchBarVisible(false);
	}

	private void GenerateQrCodesDoneClick()
	{
		List<MarkerElement6> selectedIssues = GetSelected();
		if (selectedIssues.Count < 1)
		{
			OnGenerateQrCodesDone?.Invoke();
			return;
		}

		RefreshIssuesCountTextAndMainCheckboxState();

		// OnGenerateQrCodesDone fires from the popup's callback, not immediately.
		LinkToIssuePopup.Instance.Open(selectedIssues.ConvertAll(m => m.markerComponent.data), () => OnGenerateQrCodesDone?.Invoke());
	}

	private void GenerateQrCodesCancelClick()
	{
		OnGenerateQrCodesDone?.Invoke();
	}

	private void SetIsSearchBarVisible(bool value)
	{
		searchBar.SetActive(value);
	}

	private void Clear()
	{
		foreach (MarkerElement6 m in this.markers.Items)
		{
			m.Release();
		}

		this.markers.Clear();
		viewBuilder.SetDirty();

		// Clearing the selection raises a state change with markersListChanged set.
		ClearSelectedMarker();
	}

	/// <summary>
	/// A row for the issue, its clicks wired to the list: area clicks select or open it, the
	/// selected-items button opens its clash group or selected names, its checkbox toggles it in a
	/// checkbox mode.
	/// </summary>
	private MarkerElement6 CreateMarker(MarkerComponent m)
	{
		var markerElem = new MarkerElement6(m, markerElementPrefab);
		markerElem.onAreaClicked += OnMarkerAreaClicked;
		markerElem.onAreaDoubleClicked += HandleonAreaDoubleClicked;
		markerElem.onAreaSelectShiftClicked += HandleAreaSelectShiftClicked;
		markerElem.OnSelectedItemClicked += () => PresenterSelectedItemClickHandler(markerElem);
		markerElem.OnHeightChanged += viewBuilder.SetDirty;
		// Flips the row and makes it the anchor for the next shift-click range.
		markerElem.OnCheckboxClicked += () =>
		{
			markerElem.ToggleSelect(currentMode, !markerElem.isSelected);
			lastMarkerToggled = markerElem;
			RefreshIssuesCountTextAndMainCheckboxState();
			if (IsInMultiSelectMode())
			{
				OnMultiSelectedMarkersChanged?.Invoke();
			}
		};
		return markerElem;
	}

	public void AddNewMarkers(List<MarkerComponent> markerComps)
	{
		foreach (MarkerComponent m in markerComps)
		{
			MarkerElement6 markerElem = CreateMarker(m);

			if (markerElem != null)
			{
				// Assumes Items is already sorted by markerComparer. A negative result is the
				// complement of the insertion point, so -3 becomes index 2. On a tie, the new row
				// goes in before the matching row.
				int index = markers.Items.BinarySearch(markerElem, markerComparer);
				if (index < 0)
				{
					index = ~index;

					markers.Insert(index, markerElem);
				}
				else
				{
					markers.Insert(index, markerElem);
				}
			}	
		}

		viewBuilder.SetDirty();

		RefreshIssuesCountTextAndMainCheckboxState();
		RefreshNoElementsLabel();

		if (selectedIssueElem == null)
		{
			// The first new row becomes selected when nothing was selected before.
			SelectFirstMarker(markersListChanged: true);
		}
		else
		{
			FireListChanged();
		}
	}

	private void HandleAreaSelectShiftClicked(MarkerElement6 clickedMarker)
	{
		if (currentMode != MarkerElement6.State.NORMAL)
		{
			// The range starts at the last toggled row, or at the selected row when none was
			// toggled. ShiftToggle returns the rows in between and the state to give them.
			MarkerElement6 prevMarker = lastMarkerToggled ?? selectedIssueElem;
			UIHelperShared.ShiftToggle(markers.Items, prevMarker, clickedMarker,
				out List<MarkerElement6> markersBetweenClicks, out bool newSelectState);

			foreach (var marker in markersBetweenClicks)
			{
				marker.ToggleSelect(currentMode, newSelectState);
			}

			RefreshIssuesCountTextAndMainCheckboxState();
			lastMarkerToggled = clickedMarker;
		}

		if (IsInMultiSelectMode())
		{
			this.OnMultiSelectedMarkersChanged?.Invoke();
		}
	}
	public void SortMarkers(bool fireChange = true)
	{
		// Sorting moves rows in place, so the view is marked dirty and the selected row is focused
		// again without animation.
		markers.Items.Sort(markerComparer);
		viewBuilder.SetDirty();
		
		foreach (MarkerElement6 m in markers.Items)
		{
			// Stores every row's current date and notification values as the baseline for the
			// later change checks in TryMoveChangedElementsUpInList.
			m.markerComponent.RefreshCheckableValuesFromData();
		}

		viewBuilder.FocusOnElem(selectedIssueElem, 0);

		if (fireChange)
		{
			FireListChanged();
		}
	}

	private void SelectFirstMarker(bool markersListChanged)
	{
		if (markers.Items.Count == 0)
		{
			return;
		}
		
		// Picks the first unfiltered row. If every row is filtered, the selection stays unchanged.
		MarkerElement6 issueElem = markers.Items.Find(m => !m.isFiltered);
		
		if (issueElem != null)
		{
			SelectMarkerInternalNoClash(issueElem, markersListChanged);
		}
	}

	public void ClearSelectedMarker()
	{
		ClearSelectedMarkerInternal(markersListChanged: true);
	}

	private void ClearSelectedMarkerInternal(bool markersListChanged)
	{
		SelectMarkerInternalNoClash(null, markersListChanged: markersListChanged);
	}

	public void SelectIssueAndPreserveCurrentClashModeIfTheSame(MarkerComponent comp)
	{
		MarkerElement6 elem = FindBy(comp);
		
		if (elem != null)
		{
			// Selecting the issue that is already selected keeps its clash mode and clash id. Any
			// other issue is selected with the clash group closed.
			if (selectedIssueElem != null && ReferenceEquals(selectedIssueElem.markerComponent, comp))
			{
				SelectMarkerInternal(elem, isClashGroupMode, selectedClashId, forceRefreshClashList: false, markersListChanged: false);
			}
			else
			{
				SelectMarkerInternalNoClash(elem, markersListChanged: false);
			}
		}
	}

	public void ToggleClashMode(MarkerComponent comp, bool openClashMode)
	{
		MarkerElement6 elem = FindBy(comp);

		if (elem != null)
		{
			ClashPair? newSelectedClashId = null;

			if (openClashMode)
			{
				// Opening the group selects the clash built from the issue's selected data with
				// index 0.
				newSelectedClashId = MarkersHelperShared.CreateClashIDs(comp.selectedData, 0);
			}

			SelectMarkerInternal(elem, openClashMode, newSelectedClashId, false, markersListChanged: false);
		}
	}

	public void SelectMarker(MarkerComponent comp, bool openClashMode, ClashPair? clashId)
	{
		MarkerElement6 elem = FindBy(comp);
		
		if (elem != null)
		{
			SelectMarkerInternal(elem, openClashMode, clashId, forceRefreshClashList: false, markersListChanged: false);
		}
	}

	private void SelectMarkerInternalNoClash(MarkerElement6 marker, bool markersListChanged)
	{
		SelectMarkerInternal(marker, openClashMode: false, clashId: null, forceRefreshClashList: false, markersListChanged: markersListChanged);
	}

	private void SelectMarkerInternal(MarkerElement6 marker, bool openClashMode, ClashPair? clashId, bool forceRefreshClashList, bool markersListChanged)
	{
		MarkerElement6 prevIssue = this.selectedIssueElem;
		ClashModel6 prevClash = this.selectedClash;
		bool prevClashMode = isClashGroupMode;

		// Clearing when nothing is selected returns early and raises no event.
		if (ReferenceEquals(selectedIssueElem, marker) && marker == null)
		{
			return;
		}

		// A clash group opens only for a non-null row whose selected data is a clash.
		openClashMode = openClashMode && marker != null && MarkersHelperShared.IsClash(marker.markerComponent.selectedData);
		bool sameIssue = ReferenceEquals(selectedIssueElem, marker);

		if (!sameIssue && selectedIssueElem != null)
		{
			selectedIssueElem.SetIsHighlighted(false);
			selectedIssueElem.markerComponent.IsSelectedInMainList.Value = false;
		}

		this.selectedIssueElem = marker;
		// Resets the shift-click anchor to the new selection. OpenClashGroup below reads
		// lastMarkerToggled, so this assignment must come first.
		lastMarkerToggled = selectedIssueElem;

		if (this.selectedIssueElem != null)
		{
			selectedIssueElem.markerComponent.IsSelectedInMainList.Value = true;
			selectedIssueElem.SetIsHighlighted(selectedClash == null);

			if (openClashMode)
			{
				// The scroll position is saved only when entering clash-group mode, so moving
				// between clashes does not overwrite it.
				if (!prevClashMode)
				{
					lastScrollposWhenOpenClashGroup = viewBuilder.scrollView.verticalNormalizedPosition;
				}
				OpenClashGroup(selectedIssueElem,  clashId, forceRefreshClashList);
			}
			else
			{
				CloseClashGroup();
			}

			Markers2.Instance.SyncComments(selectedIssueElem.markerComponent.data, null);

			RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;

			// Smooth 0.2 s focus is used only for a selection that did not come from the arrows,
			// did not leave clash mode and did not open a group. Otherwise the focus is instant.
			bool needSmoothFocus = !selectedIssueByArrow && !prevClashMode && !selectedIssueElem.isClashGroupOpened;
			// On leaving clash-group mode, the saved issue-list scroll is restored before
			// focusing.
			if (prevClashMode && !selectedIssueElem.isClashGroupOpened)
			{
				viewBuilder.scrollView.verticalNormalizedPosition = lastScrollposWhenOpenClashGroup;
				lastScrollposWhenOpenClashGroup = 0f;
			}
			viewBuilder.FocusOnElem(selectedIssueElem,
				needSmoothFocus ? 0.2f : 0f);
			selectedIssueByArrow = false;
		}
		else
		{
			CloseClashGroup();
		}

		bool clashModeChanged = prevClashMode != isClashGroupMode;
		bool selectedIssueChanged = !ReferenceEquals(prevIssue, selectedIssueElem);

		// The counts and empty label change when the mode flips, or when a different issue's
		// clashes are now shown.
		if(clashModeChanged || (isClashGroupMode && selectedIssueChanged))
		{
			RefreshIssuesCountTextAndMainCheckboxState();
			RefreshNoElementsLabel();
		}

		// Only one filter view is shown at a time: clashes in clash-group mode, issues otherwise.
		clashesFilterContainer.gameObject.SetActive(isClashGroupMode);
		issuesFilterContainer.gameObject.SetActive(!isClashGroupMode);

		bool isSameIssueClicked = sameIssueClicked || sameIssue;
		sameIssueClicked = false;
		if (OnStateChanged != null)
		{
			// visibleClashListChanged is always true here. previousIssueWasNull is set through the
			// initializer because the constructor does not take it.
			ChangeData changeData = new ChangeData(selectedIssueElem, selectedClashId,
				selectedIssueChanged: selectedIssueChanged,
				selectedClashChanged: !ReferenceEquals(prevClash, this.selectedClash),
				clashModeChanged: clashModeChanged,
				visibleMarkersListChanged: clashModeChanged || markersListChanged,
				visibleClashListChanged: true,
				sameIssueClicked: isSameIssueClicked)
			{
				previousIssueWasNull = prevIssue == null
			};
			
			OnStateChanged(changeData);
		}
	}

	private void OpenClashGroup(MarkerElement6 clashGroupIssue, ClashPair? clashToSelect, bool forceRefreshClashList)
	{
		clashList.IsVisible = true;
		clashList.Refresh(lastMarkerToggled, clashGroupIssue.markerComponent, forceRefreshClashList);
		clashList.SelectClash(clashToSelect);
		// The issue rows are hidden, and the content keeps a minimum height equal to the selected
		// row's height.
		markersContentLayoutElement.flexibleHeight = 0;
		markersContentLayoutElement.minHeight = lastMarkerToggled.height;
		markersContentLayoutElement.gameObject.SetActive(false);
	}

	private void CloseClashGroup()
	{
		clashList.IsVisible = false;
		// Gives the issue rows back their flexible height and shows them again.
		markersContentLayoutElement.flexibleHeight = 1;
		markersContentLayoutElement.minHeight = 0;
		clashList.Clear();
		markersContentLayoutElement.gameObject.SetActive(true);
	}
	
	private void ClashList_OnListFilterChanged()
	{
		// Only the visible clash list is reported as changed.
		OnStateChanged?.Invoke(new ChangeData
			(
				selectedIssueElem,
				selectedClashId,
				selectedIssueChanged: false,
				selectedClashChanged: false,
				clashModeChanged: false,
				visibleMarkersListChanged: false,
				visibleClashListChanged: true
			));
	}

	private void ClashList_OnClashClicked(ClashModel6 clash)
	{
		if (selectedIssueElem == null || !isClashGroupMode)
		{
			return;
		}

		issue.IssueClick issueClick = new issue.IssueClick(selectedIssueElem.markerComponent, isClashGroupMode: true, newClashId: clash.id);
		// Clicking a clash keeps the camera still and does not apply the issue view.
		issue.ApplyIssueView view = new issue.ApplyIssueView(issue.IssueCameraOptions.DONT_MOVE, issue.IssueViewOptions.DONT_APPLY, true, false);
		MarkersHelper.MarkerClicked(issueClick, view);
	}
	
	private void HandleArrowsInClashGroupMode(bool down)
	{
		if (!isClashGroupMode)
		{
			return;
		}

		// Returns the clash to move to, or null when the arrow leaves the clashes.
		ClashPair? newClashSelectedId = clashList.HandleArrow(down);

		// при обработке esc/updownarrows событие OnClashListClicked может вызваться после
		// этого метода, что вызовет перезагрузку сцены, поэтому тут нужно проверять условия

		if (newClashSelectedId != null)
		{
			ClashPair newId = newClashSelectedId.Value;

			if (!selectedClashId.HasValue || !selectedClashId.Equals(newId))
			{
				selectedIssueByArrow = true;

				issue.IssueClick issueClick = new issue.IssueClick(selectedIssueElem.markerComponent, isClashGroupMode: true, newClashId: newId);
				issue.ApplyIssueView view = new issue.ApplyIssueView(issue.IssueCameraOptions.DONT_MOVE, issue.IssueViewOptions.DONT_APPLY, true, false);
				MarkersHelper.MarkerClicked(issueClick, view);
			}
		}
        else if (selectedClashId != null)
		{
			selectedIssueByArrow = true;
			issue.IssueClick issueClick = new issue.IssueClick(selectedIssueElem.markerComponent, isClashGroupMode: true);
			issue.ApplyIssueView view = new issue.ApplyIssueView(issue.IssueCameraOptions.DONT_MOVE, issue.IssueViewOptions.DONT_APPLY, true, false);
			MarkersHelper.MarkerClicked(issueClick, view);
		}
	}


	private void ClashList_OnClashDoubleClicked(ClashModel6 clash)
	{
		// Ignored when no group is open or the clash is null.
		if (selectedIssueElem == null || !isClashGroupMode || clash == null)
		{
			return;
		}

		MarkersHelper.ClashDoubleClickedInGUI(selectedIssueElem.markerComponent, clash.id);
	}

	private MarkerElement6 FindBy(MarkerComponent comp)
	{
		if(comp == null)
		{
			return null;
		}

		// Looks up by GUID string, so a new component object for the same issue still finds its
		// row.
		return this.markers.Find(comp.GuidString);
	}

	private void SelectionCheckboxClickHandler()
	{
		// The header checkbox checks every visible selectable row when it is None, and unchecks
		// them from Some or All. Example: Some becomes None.
		bool newCheckboxState = issuesCountLabel.CheckboxState == SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None;

		foreach (MarkerElement6 m in this.markers.Items)
		{
			if (!m.isFiltered && m.canSelect)
			{
				m.ToggleSelect(currentMode, newCheckboxState);
			}
		}

		RefreshIssuesCountTextAndMainCheckboxState();
		// After the counts are refreshed, the header checkbox is set straight to All or None to
		// match the click.
		SetCheckboxState(newCheckboxState ? SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.All : SearchSetPickerComponent.MultistateCheckbox.eCheckboxState.None);

		if (currentMode == MarkerElement6.State.MULTI_EDIT)
		{
			OnMultiSelectedMarkersChanged?.Invoke();
		}
	}

	private void SetCheckboxState(SearchSetPickerComponent.MultistateCheckbox.eCheckboxState state)
	{
		issuesCountLabel.RefreshCheckboxState(state);
	}

	public class ChangeData
	{
		/// <summary>
		/// The only field callers can set; SelectMarkerInternal fills it through an object
		/// initializer.
		/// </summary>
		public bool previousIssueWasNull;

		public MarkerElement6 issue { get; private set; }
		public ClashPair? clashId { get; private set; }
		
		public bool selectedIssueChanged { get; private set; }
		public bool selectedClashChanged { get; private set; }
		public bool clashModeChanged { get; private set; }
		public bool visibleMarkersListChanged { get; private set; }
		public bool visibleClashListChanged { get; private set; }
		

		public bool sameIssueClicked { get; private set; }

		/// <summary>
		/// True when either the issue or the clash selection changed.
		/// </summary>
		public bool SelectedChanged => selectedIssueChanged || selectedClashChanged;

		public ChangeData(MarkerElement6 issue, ClashPair? clashId,
			bool selectedIssueChanged, bool selectedClashChanged, bool clashModeChanged,
			bool visibleMarkersListChanged, bool visibleClashListChanged, bool sameIssueClicked = false)
		{
			this.issue = issue;
			this.clashId = clashId;
			this.selectedIssueChanged = selectedIssueChanged;
			this.selectedClashChanged = selectedClashChanged;
			this.clashModeChanged = clashModeChanged;
			this.visibleMarkersListChanged = visibleMarkersListChanged;
			this.visibleClashListChanged = visibleClashListChanged;
			this.sameIssueClicked = sameIssueClicked;
		}
	}

	/// <summary>
	/// Keys rows by their component's GUID string, which FindBy and the stash handler in Awake rely
	/// on. A null row gives a null key.
	/// </summary>
	private class MarkersContainer : MappedList<MarkerElement6>
	{
		protected override string GetKey(MarkerElement6 elt)
		{
			if (elt == null)
			{
				return null;
			}

			return elt.markerComponent.GuidString;
		}
	}

	/// <summary>
	/// Pairs a changed row with whether its notifications just became true, for the unread-first
	/// move in TryMoveChangedElementsUpInList.
	/// </summary>
	private struct UpdateMarkerWrap
	{
		public MarkerElement6 Marker;
		public bool HasNotificationsBecameTrue;
	}
}
