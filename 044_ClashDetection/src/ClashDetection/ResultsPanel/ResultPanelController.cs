/*
 * Drives the clash results table. It holds row selection, sorting, header columns, keyboard and
 * drag gestures, and the edits that change review status, ignore flags, group membership and issue
 * creation for clash rows. The rows are the shared list from ClashTestsManager.Instance.Clashes,
 * which the constructor also hands to the list builder and the drag-and-drop controller, so every
 * reorder works on that same list in place. Edits run inside ClashSetterLocker scopes, which count
 * nesting and OR together refresh, camera and section-box flags, so the 3D view is refreshed once,
 * when the outermost scope closes. Captions and the main header toggle are recounted lazily in
 * Tick, from a dirty flag that selection, filter and expansion changes set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Pool;
using System.Linq;
using aux;
using Common;
using static Evvirel.Clashes.ClashesAPI;
using vim;
using project.settings;
using input2;
using static ClashHelperShared;
using System.Text;
using Evvirel.Clashes;
using UnityEngine.Events;
using static ralveto.Project.Props5;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Serves as both gesture handler and toggle consumer. Gestures go first to the runtime view
    /// settings when they are visible, then to the headers, then to row drag-and-drop. Key input
    /// arrives through Consume. The active flag gates Tick and the automatic view refreshes.
    /// </summary>
    public class ResultPanelController : IAdvancedGestureHandler, IToggleConsumer
    {
        /// <summary>
        /// Snapshot of the row prefabs, header presenters, status dropdown and level-to-rank map,
        /// which row code reads through the static Context.
        /// </summary>
        public struct ClashContext
        {
            public MainRowElement MainRowPrefab;
            public RowElement RowPrefab;
            public List<ResultsPanelHeaderPresenter> Headers;
            public AppProfiler.Dropdown ClashStatusDropdown;
            public Dictionary<string, int> Level2Index;
        }

        /// <summary>
        /// Built lazily on first read from LSingleton&lt;ResultPanelController&gt;.Instance and
        /// never rebuilt. Headers and Level2Index are the same list and dictionary objects that the
        /// controller later clears and refills, so readers always see their current contents. The
        /// prefab and dropdown references stay as they were first captured.
        /// </summary>
        public static ClashContext Context
        {
            get 
            {
                if (contextInited == false)
                {
                    contextInited = true;
                    var panel = LSingleton<ResultPanelController>.Instance;
                    context = new ClashContext
                    {
                        MainRowPrefab = panel.view.MainRowElement,
                        RowPrefab = panel.view.RowElement,
                        Headers = panel.headersPresenters,
                        ClashStatusDropdown = panel.view.ClashStatusDropdown,
                        Level2Index = panel.level2Index
                    };
                }
                return context; 
            }
        }

        private static ClashContext context;
        /// <summary>
        /// Set before the snapshot is built, so a read of Context during that build returns the
        /// default struct instead of building again.
        /// </summary>
        private static bool contextInited = false;

        public event Action OnApplicationExit;
        public event Action OnSelectionChanged;
        public event Action OnOpenContextMenuRequested;
        public event Action OnRecalculateCurrentTestStatsRequested;
        public event Action OnRefreshFiltersRequested;
        public event Action<ClashesTestResult.OverrideClashIssueGeneration> OnClashesSelectedForSync;

        /// <summary>
        /// Written only by SetIsActive; while it is false, Tick and TryRefreshClashView do nothing.
        /// </summary>
        public bool IsActive { get { return isActive; } }
        bool isActive;
        private ResultPanelView view;
        /// <summary>
        /// Anchor for shift-range selection and arrow-key navigation. Plain, Ctrl and checkbox
        /// clicks and arrow keys set it; Clear resets it to null.
        /// </summary>
        private ClashBase pivot;

        private IDragHandler lastDragHandler;
        private RowsDragNDropController dragNDropComponent;
        private ToggleableGestureHandler togglebaleGestureHandler;
        /// <summary>
        /// Counters rebuilt by RefreshSelectionAndCaption. A selection counts as invisible when a
        /// filter hides the row or, for a sub-clash, when its parent is filtered or collapsed.
        /// </summary>
        private int selectedVisibleClashes, selectedVisibleSubClashes;
        private int selectedInvisibleClashes, selectedInvisibleSubClashes;
        private int allClashes, allSubClashes;
        /// <summary>
        /// Drained once per Tick, so many selection or expansion changes in one frame cause only
        /// one recount of captions and the main toggle.
        /// </summary>
        private bool isMainCheckboxOrSelectionDirty;
        /// <summary>
        /// Nesting depth of open ClashSetterLocker scopes. The three flags below collect the
        /// scopes' options and are reset when a new outermost scope opens.
        /// </summary>
        private int setCurrentClashesLockers;
        private bool clashesLockerRefreshView;
        private bool clashesLockerMoveCamera;
        private bool clashesLockerLockSectionBox;

        /// <summary>
        /// Last horizontal scroll value seen by the pixel-perfect listener, so repeated identical
        /// values do not disable pixel-perfect again.
        /// </summary>
        private Vector2 cachedScrollPosition;
        private MultiGestureHandler gestureBlockers; 
        private WidthChangeObserver mainContentWidthObs;
        private List<ResultsPanelHeaderPresenter> headersPresenters = new List<ResultsPanelHeaderPresenter>();
        private ScrollRectVelocityController scrollRectVelocityController;
        private ColumnSortComparer sortComparer = new ColumnSortComparer();
        private List<TriggerData> triggers = new List<TriggerData>();
        private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();
        /// <summary>
        /// Level name to sort rank, filled by BuildLevelDict and shared with the sort comparer and
        /// with Context.
        /// </summary>
        private Dictionary<string, int> level2Index = new Dictionary<string, int>();
        /// <summary>
        /// Compared with the level link chosen in BuildLevelDict; the rank dictionary is rebuilt
        /// only when the two differ.
        /// </summary>
        private EntityIdNamed lastLevelLinkIdNamed = EntityIdNamed.Empty;
        /// <summary>
        /// True when no selected clash or sub-clash is hidden. The counts come from the last
        /// RefreshSelectionAndCaption, so they can lag behind until the next Tick drains the dirty
        /// flag.
        /// </summary>
        public bool AllSelectedClashesAreVisible
        {
            get
            {
                return selectedInvisibleClashes + selectedInvisibleSubClashes == 0; 
            }
        }

        /// <summary>
        /// Top-level rows only, both clashes and groups; sub-clashes are reached through each row's
        /// Children.
        /// </summary>
        private List<ClashBase> clashes
        {
            get
            {
                return ClashTestsManager.Instance.Clashes;
            }
        }

        /// <summary>
        /// Wires the view, drag-and-drop, header, locale and model events, builds the headers and
        /// hotkeys, and creates the row pools. The clash list passed to the list builder and drag
        /// controller is the live manager list, and the sorts below clear and refill it rather than
        /// assign a new one, so both objects keep seeing the current order.
        /// </summary>
        public ResultPanelController()
        {
            view = Singleton<ClashDetectionWindow>.Instance.resultPanelView;
            view.OnTick += Tick;
            ApplicationQuitAndPauseListener.Instance.Event_OnApplicationQuit += OnApplicationQuitHandler;
            ApplicationQuitAndPauseListener.Instance.Event_OnApplicationPause += OnApplicationPauseHandler;
            dragNDropComponent = new RowsDragNDropController(clashes, view.DraggingGhost, view.MainScrollRect.viewport, view.DragableArea);

            dragNDropComponent.OnPresentersDropped += PresentersDroppedHandler;
            dragNDropComponent.SelectClashRequest += SelectClashRequestHandler;

            mainContentWidthObs = new WidthChangeObserver(view.MainContentRT);
            mainContentWidthObs.OnChanged += RefreshHorizontalScrollSize;

            view.ListBuilder.LinkList(clashes);
            view.HeadersBuilder.LinkHeadersList(headersPresenters);
            view.HeadersBuilder.OnSortByNameRequested += StartSortByName;
            view.HeadersBuilder.OnMainHeaderWidthChanged += HeadersBuilder_MainHeaderWidthChangeHandler;
            view.HeadersBuilder.OnAddHeadersContainerWidthChanged += HeadBuilder_AddColumnWidthChangeHandler;
            view.HeadersBuilder.OnHeadersChangedOrder += HeaderBuilder_ChangeColumnOrderHandler;
            view.HeadersBuilder.OnHeaderIsEnableChanged += HeaderBuilder_HeaderIsEnableChangeHandler;
            view.HeadersBuilder.OnSelectAllVisibleRequest += SelectAllVisibleRequestHandler;
            view.HeadersBuilder.OnUnselectAllVisibleRequest += UnselectAllVisibleRequestHandler;

            view.ButtonExpandCollapsAllGroup.onClick.AddListener(ExpandCollapseAllGroupButtonClickHandler);
            // Clicking empty list space clears every selection and raises the change event.
            view.UnselectAllClickArea.onClick.AddListener(() => ClearSelection(true));
            view.BodyRightClickArea.onRightClick += RightClickHandler;

            LoadHeaders();
            InitHotkeys();

            // The main column starts at the saved header width;
            // HeadersBuilder_MainHeaderWidthChangeHandler keeps it in sync afterwards.
            view.MainScrollLayoutElement.minWidth = ClashResultsColumnsHelper.MainHeaderWidth;
            VisualTabModelImpl.Instance.OnModelWasChanged += RefreshLevelList;
            // Hands the rank dictionary to the comparer once; RefreshLevelList later refills that
            // same dictionary.
            InitLevelList();
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;

            view.ContentLayout.Init(LSingleton<RuntimeClashViewSettingsController>.Instance);
            // Thirty instances of each row kind are made up front, parented to the main scroll
            // content and to the additional-columns row parent.
            ElementsPool.CreatePool(view.MainRowElement, 30, view.ListBuilder.MainScroll.content);
            ElementsPool.CreatePool(view.RowElement, 30, view.ListBuilder.AddRowParent);

            // Both scroll rects are given together so one controller updates their velocities in
            // step, once per Tick.
            scrollRectVelocityController = new ScrollRectVelocityController(new ScrollRect[] {view.MainScrollRect, view.ScrollRect});
        }


        /// <summary>
        /// Each real change of the horizontal scroll position briefly disables pixel-perfect
        /// rendering through the given disabler; repeated identical values are ignored.
        /// </summary>
        public void LinkPixelPerfectDisabler(PixelPerfectDisabler disabler)
        {
            view.ScrollRect.onValueChanged.AddListener((Vector2 values) =>
            {
                if(cachedScrollPosition != values)
                {
                    cachedScrollPosition = values;
                    disabler.DisablePixelPerfectTemporarily();
                }
            });
        }

        /// <summary>
        /// Rebinds the panel to a test. It clears the pivot, subscribes to events on every row and
        /// child, restores a saved selection cast if one exists for the test GUID, sorts, and then
        /// sets view-only mode. A normalized vertical position of 1 is the top of a Unity
        /// ScrollRect, which is where the list starts unless a cast supplies another position.
        /// </summary>
        public void Refresh(ClashDetection.TestPanel.ClashTestDataWrapper currentTest, bool runDefaultSortingAndScrollAfterCast)
        {
            Clear();
            view.ClashSettingsPanel.RefreshSelection(currentTest);
            foreach (var clash in clashes)
            {
                SubscribeForClashEvents(clash);
                if (clash.Children != null)
                {
                    foreach (var child in clash.Children)
                    {
                        SubscribeForClashEvents(child);
                    }
                }
            }
            float startVerticalScrollPosition = 1.0f;
            // A cast stored by CreateCastFromClashTest brings back selection and scroll position
            // and is removed as it loads, so it applies only once.
            if (ResultsSelectionCastManager.HasCast(currentTest.GUID))
            {
                ResultsSelectionCastManager.LoadCastAndRemove(currentTest.GUID, clashes, out startVerticalScrollPosition);
                // When asked, the default order replaces the cast's row order, and the restored
                // scroll position is dropped in favour of the top.
                if (runDefaultSortingAndScrollAfterCast)
                {
                    RunDefaultSorting();
                    startVerticalScrollPosition = 1.0f;
                }
            }
            else
            {
                RunDefaultSorting();
            }
            OnSelectionChanged?.Invoke();
            view.MainScrollRect.verticalNormalizedPosition = startVerticalScrollPosition;
            isMainCheckboxOrSelectionDirty = true;
            view.ListBuilder.SetIsDirty();

            // The panel is read-only unless the test is local or locked by the current user from
            // this device, and change operations are not disabled for the whole project.
            bool isViewOnlyMode = !ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest) || LoadedProject.AllChangeOperationsDisabled();
            SetIsViewOnlyMode(isViewOnlyMode);
        }

        /// <summary>
        /// Per-frame work, done only while active: watch the content width, drain the dirty flag
        /// into one caption and toggle refresh, and update the scroll velocities.
        /// </summary>
        private void Tick()
        {
            if (!IsActive)
            {
                return;
            }
            mainContentWidthObs.Tick();
            if (isMainCheckboxOrSelectionDirty)
            {
                // Cleared before the refresh, so a change raised during the refresh marks the next
                // frame dirty.
                isMainCheckboxOrSelectionDirty = false;
                RefreshMainToggleStateAndSelectionCaption();
            }
            scrollRectVelocityController.Update();
        }

        public void ClearSettingsPanel()
        {
            view.ClashSettingsPanel.ClearSelection();
        }

        public void RefreshSettingsPanel(ClashDetection.TestPanel.ClashTestDataWrapper test)
        {
            view.ClashSettingsPanel.ProcessTestChanged(test);
        }

        /// <summary>
        /// Drag-and-drop editing is the inverse of view-only. Every row and sub-clash gets the
        /// flag, visible or not.
        /// </summary>
        public void SetIsViewOnlyMode(bool value)
        {
            dragNDropComponent.SetIsEditMode(!value);
            foreach (var presenter in GetEnumerationOfAllClashPresenters())
            {
                presenter.SetIsViewOnlyMode(value);
            }
        }

        /// <summary>
        /// A null target is ignored. By default the scroll waits one frame in a coroutine; arrow
        /// keys pass true to act in the current frame.
        /// </summary>
        public void ScrollToClash(ClashBase presenter, bool scrollOnCurrentFram = false)
        {
            if (presenter == null)
            {
                return;
            }
            view.StartCoroutine(ScrollToClashCrt(presenter, scrollOnCurrentFram));
        }

        /// <summary>
        /// Expands the target's parent first, so the target appears in the visible enumeration. It
        /// then sums the heights of the rows above it, adding 3 for each row with a bold line, to
        /// get the target's top offset. If that offset is above the viewport top, the view scrolls
        /// up to it. If it is at or below the viewport bottom, the view scrolls so the row's bottom
        /// meets the viewport bottom. Otherwise nothing moves. Example: top 200, height 400, target
        /// at 1000 with height 30 gives 1000 - (400 - 30) = 630.
        /// </summary>
        private IEnumerator ScrollToClashCrt(ClashBase target, bool scrollOnThisFrame = false)
        {
            if (scrollOnThisFrame == false)
            {
                yield return null; // do only for user triggered action
            }
            target.Parent?.SetIsExpanded(true, false);
            float verticalViewport = UIHelperShared.TopOffset(view.ScrollRect);
            float bottomViewport = verticalViewport + view.ScrollRect.viewport.rect.height;

            float processedLastYPosition = 0.0f;
            foreach(var clash in GetEnumerationOfAllVisibleClashes())
            {
                if(clash.GUID.Equals(target.GUID))
                {
                    if(verticalViewport > processedLastYPosition)
                    {
                        UIHelperShared.SetTopOffset(view.ScrollRect, processedLastYPosition);
                        // Both scroll rects get the same top offset, so the main column and the
                        // additional columns stay aligned.
                        UIHelperShared.SetTopOffset(view.MainScrollRect, processedLastYPosition);
                    }
                    else if(bottomViewport <= processedLastYPosition)
                    {
                        processedLastYPosition -= view.ScrollRect.viewport.rect.height - clash.Height;
                        UIHelperShared.SetTopOffset(view.ScrollRect, processedLastYPosition);
                        UIHelperShared.SetTopOffset(view.MainScrollRect, processedLastYPosition);
                    }
                    yield break;
                }
                else
                {
                    // Rows before the target push its offset down by their height.
                    processedLastYPosition += clash.Height;
                    if(clash.BoldLineEnabled == true)
                    {
                        processedLastYPosition += 3.0f;
                    }
                }
            }
        }

        /// <summary>
        /// Index into the top-level list, not into the visible order: the first row that has a view
        /// and whose last laid-out Y is at or past the scroll top. Returns -1 when there is none.
        /// </summary>
        public int GetIndexOfFirstVisibleClashOrGroup()
        {
            var topOffset = UIHelperShared.TopOffset(view.MainScrollRect);
            for (int i = 0; i < clashes.Count; i++)
            {
                if(clashes[i].IsViewExist && clashes[i].LastPositionY >= topOffset)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A group counts when it or any of its children is selected. Returns -1 when nothing is
        /// selected.
        /// </summary>
        public int GetIndexOfFirstSelectedClashOrGroup()
        {
            for (int i = 0; i < clashes.Count; i++)
            {
                var presenter = clashes[i];
                if (presenter.IsSelected || IsAnyChildSelected(presenter))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first row that is selected or has a selected child; failing that, the first
        /// on-screen row met during the scan; otherwise -1. Example: a selection only at index 5
        /// and the first visible row at 2 gives 5.
        /// </summary>
        public int GetIndexOfFirstSelectedOrFirstVisibleClashOrGroup()
        {
            int firstVisibleIdx = -1;
            var topOffset = UIHelperShared.TopOffset(view.MainScrollRect);
            for (int i = 0; i < clashes.Count; i++)
            {
                var presenter = clashes[i];
                if (presenter.IsViewExist && presenter.LastPositionY >= topOffset && firstVisibleIdx == -1)
                {
                    firstVisibleIdx = i;
                }
                if (presenter.IsSelected || IsAnyChildSelected(presenter))
                {
                    return i;
                }
            }
            return firstVisibleIdx;
        }

        private bool IsAnyChildSelected(ClashBase clash)
        {
            if (clash.Children == null)
            {
                return false;
            }
            foreach (var child in clash.Children)
            {
                if (child.IsSelected == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Made on first request; it merges the panel's blockers with those of the settings panel.
        /// </summary>
        public IGestureHandler GetGestureBlockers()
        {
            if (gestureBlockers == null)
            {
                gestureBlockers = new MultiGestureHandler(view.GestureBlockers, view.ClashSettingsPanel.gestureBlockers);
            }
            return gestureBlockers;
        }

        public void SetIsEnabledViewSettings(bool value)
        {
            LSingleton<RuntimeClashViewSettingsController>.Instance.SetVisbile(value);
        }

        public bool IsEnabledViewSettings()
        {
            return LSingleton<RuntimeClashViewSettingsController>.Instance.IsVisbile();
        }

        public void SetIsEnabledClashSettings(bool value)
        {
            view.ClashSettingsPanel.Visible = value;
        }

        public bool IsEnabledClashSettings()
        {
            return view.ClashSettingsPanel.Visible;
        }

        /// <summary>
        /// Only top-level names take part, so a sub-clash name never blocks a default group name.
        /// </summary>
        public string GetUniqueNewGroupName()
        {
            string clashGroupDefaultName = "New group";
            List<string> names = new List<string>();
            foreach (var presenter in clashes)
            {
                names.Add(presenter.Name);
            }
            return DocumentHelperShared.GenerateNewName(clashGroupDefaultName, names);
        }

        public void SetListBuilderDirty()
        {
            view.ListBuilder.SetIsDirty();
        }

        public void OnApplicationQuitHandler()
        {
            // Header layout is saved before listeners react to the exit.
            TryToSaveHeadersData();
            OnApplicationExit?.Invoke();
        }

        /// <summary>
        /// Headers are saved only when the application pauses, not when it resumes.
        /// </summary>
        public void OnApplicationPauseHandler(bool pause)
        {
            if (pause)
            {
                TryToSaveHeadersData();
            }
        }

        /// <summary>
        /// Stores the current selection and vertical position under the test GUID, for the next
        /// Refresh of that test to restore.
        /// </summary>
        public void CreateCastFromClashTest(Guid guid)
        {
            ResultsSelectionCastManager.CreateCast(guid, view.MainScrollRect.verticalNormalizedPosition, clashes);
        }

        /// <summary>
        /// Lazy iterator: selection is read while the caller enumerates, so changes made during
        /// enumeration show up.
        /// </summary>
        public IEnumerable<ClashBase> GetSelectedPresenters(bool onlyVisible = false)
        {
            var enumeration = onlyVisible ? GetEnumerationOfAllVisibleClashes() : GetEnumerationOfAllClashPresenters();
            foreach (var presenter in enumeration)
            {
                if (presenter.IsSelected)
                {
                    yield return presenter;
                }
            }
        }

        /// <summary>
        /// With a sub-clash filter active, a row is expanded when it is not filtered itself and at
        /// least one of its children is; every other row is collapsed. Expansion is set with byUser
        /// false, and EndFilteringHandler later calls RestoreExpandedByUserStatus on each row.
        /// </summary>
        public void ApplyFilterHandler(bool anySubclashFilterActive)
        {
            foreach (var clash in clashes)
            {
                bool autoExpanded = anySubclashFilterActive && clash.IsFiltered == false && clash.Children != null && clash.Children.Any(x => x.IsFiltered);
                clash.SetIsExpanded(autoExpanded, false);
            }
            view.ListBuilder.SetIsDirty();
            TryRefreshClashView();
        }

        public void EndFilteringHandler()
        {
            foreach (var clash in clashes)
            {
                clash.RestoreExpandedByUserStatus();
            }
            view.ListBuilder.SetIsDirty();
            TryRefreshClashView();
        }

        /// <summary>
        /// Skipped while inactive or while a ClashSetterLocker is open, because the open scope
        /// decides the refresh when it closes. It also needs a current test and an existing
        /// automation operation.
        /// </summary>
        private async void TryRefreshClashView()
        {
            if (IsActive && setCurrentClashesLockers == 0)
            {
                if (ClashTestsManager.Instance.GetCurrentTest() != null && LSingleton<ClashOperation>.Instance.ExistsClashAutomationOperation)
                {
                    await ClashHelper.SetCurrentClashesV6View_WithBlockerUI(true, false);
                }
            }
        }

        /// <summary>
        /// Created on first call. SetIsActive writes through this field, so this method must have
        /// run before SetIsActive.
        /// </summary>
        public IGestureHandler GetGestureHandler()
        {
            if(togglebaleGestureHandler == null)
            {
                togglebaleGestureHandler = new ToggleableGestureHandler(this);
            }
            return togglebaleGestureHandler;
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
            view.ListBuilder.IsActive = value;
            view.HeadersBuilder.SetIsActive(value);
            togglebaleGestureHandler.IsActive = value;
        }

        /// <summary>
        /// If every group shares one expanded state, all rows flip to the opposite; if the groups
        /// are mixed, all rows collapse. Example: expanded and expanded collapse; collapsed and
        /// collapsed expand; expanded and collapsed collapse. With no groups, the target stays
        /// true. The change is recorded as made by the user.
        /// </summary>
        private void ExpandCollapseAllGroupButtonClickHandler()
        {
            bool targetExpandValue = true;
            bool hasTriedExpandedClash = false;
            bool isFirstGroup = true;
            foreach (var row in clashes)
            {
                if (row.IsGroup)
                {
                    if (isFirstGroup)
                    {
                        isFirstGroup = false;
                        hasTriedExpandedClash = row.IsExpanded;
                        targetExpandValue = !hasTriedExpandedClash;
                    }
                    else
                    {
                        if (hasTriedExpandedClash != row.IsExpanded)
                        {
                            targetExpandValue = false;
                            break;
                        }
                    }
                }
            }
            foreach (var row in clashes)
            {
                row.SetIsExpanded(targetExpandValue, true);
            }
            view.ListBuilder.SetIsDirty();
            isMainCheckboxOrSelectionDirty = true;
        }

        /// <summary>
        /// Sorts the top-level rows, then each group's children, with the default comparer. The
        /// list is cleared and refilled, so the list builder and drag controller, which hold this
        /// same instance, see the new order.
        /// </summary>
        public void RunDefaultSorting()
        {
            var sorted = clashes.OrderBy(p => p, sortComparer.DefaultSortComparer).ToList();
            clashes.Clear();
            clashes.AddRange(sorted);
            foreach (var clash in clashes)
            {
                if (clash is ClashDetectionGroupDataWrapper clashGroup)
                {
                    clashGroup.SortChildren(sortComparer.DefaultSortComparer);
                }
            }
        }

        /// <summary>
        /// Toggles name order. If the rows are already monotonic by natural name order in either
        /// direction, the list is simply reversed; otherwise it is sorted ascending. The logged
        /// direction comes from the out value, which describes the order found before this click.
        /// </summary>
        private void StartSortByName()
        {
            var descOrder = false;
            if (IsCurrentDataOrdered(p => p.Name, NaturalOrderComparer.Instance, out descOrder))
            {
                clashes.Reverse();
            }
            else
            {
                var sorted = clashes.OrderBy(p => p.Name, NaturalOrderComparer.Instance).ToList();
                clashes.Clear();
                clashes.AddRange(sorted);
            }

            view.ListBuilder.SetIsDirty();

            global::Statistics.AddStat(StatActionType.DynClash_ResultSorting, new Dictionary<string, string> { {"SortBy", "Name" }, {"Direction", descOrder ? "Ascending" : "Descending"} } );
        }

        /// <summary>
        /// Walks adjacent pairs and skips equal ones. The first unequal pair fixes the direction
        /// reported in isAscOrder, and any later pair running the other way makes the result false.
        /// Empty, one-row or all-equal lists return true with isAscOrder true. Example: 1,2,2,5
        /// gives true and ascending; 1,3,2 gives false with isAscOrder true from the first pair.
        /// </summary>
        private bool IsCurrentDataOrdered<T>(Func<ClashBase, T> GetValue, IComparer<T> comparer, out bool isAscOrder)
        {
            isAscOrder = true;
            bool isFirstCycle = true;
            bool isAscending = true;

            for (int clashInd = 0; clashInd < clashes.Count - 1; ++clashInd)
            {
                T curr = GetValue(clashes[clashInd]);
                T next = GetValue(clashes[clashInd + 1]);
                int compareResult = comparer.Compare(curr, next);
                if (compareResult != 0)
                {
                    // Any negative comparer result counts as ascending, not only -1.
                    var currAsc = compareResult <= -1;
                    if (isFirstCycle)
                    {
                        isFirstCycle = false;
                        isAscOrder = currAsc;
                    }
                    else if (currAsc != isAscOrder)
                    {
                        isAscending = false;
                        break;
                    }
                }
            }

            return isAscending;
        }

        /// <summary>
        /// Sets the comparer's column before the ordered check, so both the check and the sort
        /// compare by the clicked column. Group children keep their order here, unlike in
        /// RunDefaultSorting.
        /// </summary>
        private void StartSortByHeader(ResultsPanelHeaderPresenter header)
        {
            sortComparer.CurrentType = header.Type;
            var descOrder = false;

            if (IsCurrentDataOrdered<ClashBase>(p => p, sortComparer, out descOrder))
            {
                clashes.Reverse();
            }
            else
            {
                var sorted = clashes.OrderBy(p => p, sortComparer).ToList();
                clashes.Clear();
                clashes.AddRange(sorted);
            }

            view.ListBuilder.SetIsDirty();

            // Maps a column type to its statistics caption; an unknown type logs an error and
            // returns a placeholder caption.
            string convertHeaderTypeToStatsCaption(eHeaderType type)
            {
                switch (type)
                {
                    case eHeaderType.Group:
                        return "AutoManual";
                    case eHeaderType.Viewpoint:
                        return "Viewpoint";
                    case eHeaderType.Number:
                        return "Number";
                    case eHeaderType.Clashes:
                        return "Count";
                    case eHeaderType.Clashing:
                        return "Clashing";
                    case eHeaderType.New:
                        return "New";
                    case eHeaderType.Status:
                        return "Status";
                    case eHeaderType.Stamp:
                        return "Stamp";
                    case eHeaderType.Priority:
                        return "Priority";
                    case eHeaderType.Level:
                        return "Level";
                    case eHeaderType.Grid:
                        return "Grid";
                    case eHeaderType.Room:
                        return "Room";
                    case eHeaderType.Area:
                        return "Area";
                    case eHeaderType.Zone:
                        return "Zone";
                    case eHeaderType.Space:
                        return "Space";
                    case eHeaderType.ApprovedBy:
                        return "ApprovedBy";
                    case eHeaderType.ApprovedAt:
                        return "ApprovedAt";
                    case eHeaderType.FoundAt:
                        return "FoundAt";
                    case eHeaderType.Assignee:
                        return "Assignee";
                    case eHeaderType.Deadline:
                        return "Deadline";
                    default:
                        Debug.LogError("Unhandled header type " + type.ToString());
                        return "UnhandledType";
                }
            }
            global::Statistics.AddStat(StatActionType.DynClash_ResultSorting, new Dictionary<string, string> { { "SortBy", convertHeaderTypeToStatsCaption(header.Type) }, { "Direction", descOrder ? "Ascending" : "Descending" } });
        }

        /// <summary>
        /// Rows added after Refresh need the same event wiring as those present at refresh time.
        /// </summary>
        public void AddedClashHandler(ClashBase clash)
        {
            SubscribeForClashEvents(clash);
        }

        /// <summary>
        /// Each lambda captures its row, so the shared handlers know which row raised the event.
        /// </summary>
        private void SubscribeForClashEvents(ClashBase clash)
        {
            clash.OnClicked += () => Presenter_ClickHandler(clash);
            clash.OnDropdownMenuClicked += () => Presenter_DropdownMenuClickedHandler(clash);
            clash.OnExpandClicked += () => Presenter_ExpandClickHandler(clash);
            clash.OnToggleClicked += () => Presenter_ToggleClickHandler(clash);
            clash.OnIsFilteredChanged += Presenter_IsFilteredChangedHandler;
            clash.OnRightClicked += () => Presenter_RightClickedHandler(clash);
            clash.OnChangeClashReviewStatusRequested += (value) => Presenter_ChangeReviewStatusRequestHandler(clash, value);
            clash.OnIssuesCreateRequested += () => HandleCreateIssues(clash);
            clash.OnChangeSubClashIgnoreStateRequested += (value) => Presenter_ChangeSubClashIgnoreStateRequestedHandler(clash, value);
            clash.OnIssueLinkClicked += () => Presenter_IssueLinkClickedHandler(clash);
        }

        /// <summary>
        /// An unselected row is first selected as by a normal click, so Ctrl and Shift apply,
        /// before the menu opens. canSyncViaIT is true only when issue creation is enabled and the
        /// current test may be synced.
        /// </summary>
        private void Presenter_DropdownMenuClickedHandler(ClashBase presenter)
        {
            if (!presenter.IsSelected)
            {
                Presenter_ClickHandler(presenter);
            }
            var test = ClashTestsManager.Instance.GetCurrentTest();
            bool canSyncViaIT = RuntimeProperties.Instance.IsCreateIssueOperationEnabled.Value && ClashTestsRightsHelper.CanSyncClashTestWithIT(test);

            presenter.ShowDropdown(canSyncViaIT);
        }

        /// <summary>
        /// Looks up the loaded issue marker whose GUID matches the row's target marker. Nothing
        /// happens when the row has no marker or no such issue is loaded.
        /// </summary>
        private void Presenter_IssueLinkClickedHandler(ClashBase presenter)
        {
            var marker = presenter.TargetMarker;
            if (marker != null)
            {
                MarkerComponent issue = Singleton<Markers2>.Instance.issues.Find((MarkerComponent mrk) => mrk.data.GUID == marker.GUID);
                if (issue != null)
                {
                    MarkersHelper.OpenIssue(issue, global::issue.ApplyIssueView.ViewByLockAndCameraImmediately());
                }
            }
        }

        /// <summary>
        /// Saves the current view before the selection moves away. The clicked row then becomes the
        /// only selection unless it was already selected, so right-clicking inside a
        /// multi-selection keeps that selection.
        /// </summary>
        private void Presenter_RightClickedHandler(ClashBase presenter)
        {
            if (!presenter.IsSelected)
            {
                SaveViewForCurrentClashBySetting();
            }
            if (!presenter.IsSelected)
            {
                ClearSelection(refreshSelection: false);
                ToggleIsSelected(presenter, refreshSelection: true, true);
            }
            OnOpenContextMenuRequested?.Invoke();
        }

        /// <summary>
        /// Checkbox click: Shift extends a range from the pivot and keeps other selections (isCtrl
        /// true); otherwise only this row flips and becomes the pivot.
        /// </summary>
        private void Presenter_ToggleClickHandler(ClashBase presenter)
        {
            if (!presenter.IsSelected)
            {
                SaveViewForCurrentClashBySetting();
            }
            if (InputHelper.IsAnyShiftPressed)
            {
                ShiftSelection(presenter, isCtrl: true);
            }
            else
            {
                ToggleIsSelected(presenter, refreshSelection: true);
                pivot = presenter;
            }
        }

        private void Presenter_ChangeSubClashIgnoreStateRequestedHandler(ClashBase presenter, bool isIgnored)
        {
            SetIsIgnoredForSelectedSubClashPresenters(presenter, isIgnored);
        }

        /// <summary>
        /// If some selected rows are hidden, the user chooses between all and only the visible rows
        /// in a dialog, and the work runs from its callback; otherwise it runs at once over all
        /// rows.
        /// </summary>
        private void SetIsIgnoredForSelectedSubClashPresenters(ClashBase presenter, bool isApproved)
        {
            if (!AllSelectedClashesAreVisible)
            {
                ClashHelperShared.OpenSelectionAllOrOnlyVisibleClashesWindow((state) => Implementation(state == eAllOrOnlyVisibleState.OnlyVisible));
            }
            else
            {
                Implementation(onlyVisible: false);
            }

            void Implementation(bool onlyVisible)
            {
                // The view is refreshed only when the selected-clash colour setting is A_B_SOLVED.
                var varToTrueAndByCondToBool = LSingleton<RuntimeClashViewSettingsController>.Instance.SelectedClashColor == SelectedClashColor.A_B_SOLVED;

                // The camera stays put and the section box is locked while the edits run; any view
                // refresh happens once, when this scope closes.
                using (new ClashSetterLocker(this, moveCamera: false, refreshView: varToTrueAndByCondToBool, lockSectionBox: true))
                {
                    if (!presenter.IsSelected)
                    {
                        ClearSelection(refreshSelection: false);
                        ToggleIsSelected(presenter, refreshSelection: true);
                    }
                    using (CollectionPool<HashSet<ClashDetectionGroupDataWrapper>, ClashDetectionGroupDataWrapper>.Get(out var updatedGroups))
                    {
                        foreach (var testPresenter in onlyVisible ? GetEnumerationOfAllVisibleClashes() : GetEnumerationOfAllClashPresenters())
                        {
                            // A row may be edited when it is a sub-clash, or a top-level row whose
                            // marker state is New or Deleted.
                            bool holderIsNotLinkedWithIssue = testPresenter.Parent != null || testPresenter.MarkerState == eMarkerState.New || testPresenter.MarkerState == eMarkerState.Deleted;
                            if (testPresenter.IsSelected && holderIsNotLinkedWithIssue)
                            {
                                // Approving: a top-level clash gets the Approved review status; a
                                // sub-clash gets its ignored flag set and its group is queued;
                                // groups themselves are left alone.
                                if (isApproved)
                                {
                                    if (testPresenter.Parent == null && testPresenter.IsGroup == false)
                                    {
                                        // we can ignore clash if it is not approved 
                                        // then all its children receive approved status
                                        SetClashReviewStatusAndRemoveIssueIfExist(testPresenter, eReviewStatus.Approved);
                                    }
                                    else if (testPresenter.Parent != null)
                                    {
                                        testPresenter.SetIsIgnored(isApproved);
                                        updatedGroups.Add(testPresenter.Parent);
                                    }
                                }
                                else
                                {
                                    if (testPresenter.IsGroup == false && testPresenter.Parent != null) // group hasn't more statuses
                                    {
                                        testPresenter.SetIsIgnored(isApproved);
                                        updatedGroups.Add(testPresenter.Parent);
                                    }
                                }
                            }
                        }

                        // Each affected group recalculates once, after all of its children have
                        // changed.
                        foreach (var updatedGroup in updatedGroups)
                        {
                            updatedGroup.RecalculateReviewState();
                        }

                        // The test is flushed first; then stats and filters are refreshed to match
                        // the new statuses.
                        ClashTestsManager.Instance.CurrentTest_FlushChanges();
                        OnRecalculateCurrentTestStatsRequested?.Invoke();
                        OnRefreshFiltersRequested?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// Only rows in New or Deleted marker state change, and a Deleted row loses its linked
        /// issue first. Rows in any other state are left unchanged without notice.
        /// </summary>
        private void SetClashReviewStatusAndRemoveIssueIfExist(ClashBase clash, eReviewStatus newStatus)
        {
            if (clash.MarkerState == eMarkerState.Deleted || clash.MarkerState == eMarkerState.New)
            {
                if(clash.MarkerState == eMarkerState.Deleted)
                {
                    clash.RemoveLinkedIssue();
                }

                clash.SetReviewStatus(newStatus);
            }
        }

        private void Presenter_ChangeReviewStatusRequestHandler(ClashBase presenter, eReviewStatus status)
        {
            SelectIfNotSelectedAndChangeReviewStatusForSelectedPresenters(presenter, status);
        }

        /// <summary>
        /// Same all-or-visible choice as for ignore changes, but the new status goes through
        /// ChangeGroupsStatus, and the current view is saved once the change is flushed.
        /// </summary>
        private void SelectIfNotSelectedAndChangeReviewStatusForSelectedPresenters(ClashBase presenter, eReviewStatus status)
        {
            if (!AllSelectedClashesAreVisible)
            {
                ClashHelperShared.OpenSelectionAllOrOnlyVisibleClashesWindow((state) => Implementation(state == eAllOrOnlyVisibleState.OnlyVisible));
            }
            else
            {
                Implementation(onlyVisible: false);
            }

            void Implementation(bool onlyVisible)
            {
                var varToTrueAndByCondToBool = LSingleton<RuntimeClashViewSettingsController>.Instance.SelectedClashColor == SelectedClashColor.A_B_SOLVED;

                using (new ClashSetterLocker(this, moveCamera: false, refreshView: varToTrueAndByCondToBool, lockSectionBox: true))
                {
                    if (!presenter.IsSelected)
                    {
                        ClearSelection(refreshSelection: false);
                        ToggleIsSelected(presenter, refreshSelection: true);
                    }
                    // Deferred LINQ query, evaluated inside ChangeGroupsStatus after the clicked
                    // row has been selected.
                    var selectedPresentersEnumeration = (onlyVisible ? GetEnumerationOfAllVisibleClashes() : GetEnumerationOfAllClashPresenters())
                        .Where(clash => clash.IsSelected);

                    ChangeGroupsStatus(selectedPresentersEnumeration, status, varToTrueAndByCondToBool);
                    OnRecalculateCurrentTestStatsRequested?.Invoke();
                    OnRefreshFiltersRequested?.Invoke();
                    ClashTestsManager.Instance.CurrentTest_FlushChanges();
                    SaveViewForCurrentClashBySetting();
                }
            }
        }

        /// <summary>
        /// Applies a review status with different rules for each row kind. The clashes parameter
        /// hides the property of the same name. Top-level rows whose marker state is neither New
        /// nor Deleted are skipped. Touched groups are collected and recalculated after the inner
        /// locker has closed.
        /// </summary>
        private void ChangeGroupsStatus(IEnumerable<ClashBase> clashes, eReviewStatus status, bool refreshView)
        {
            using (CollectionPool<HashSet<ClashDetectionGroupDataWrapper>, ClashDetectionGroupDataWrapper>.Get(out var updatedGroups))
            {
                using (new ClashSetterLocker(this, moveCamera: false, refreshView: refreshView))
                {
                    foreach (var testPresenter in clashes)
                    {
                        if (testPresenter.Parent == null && testPresenter.MarkerState != eMarkerState.New && testPresenter.MarkerState != eMarkerState.Deleted)
                        {
                            continue; // It's a clash which is linked to an issue. You can't do anything with it now.
                        }
                        switch (status)
                        {
                            // NotReviewed, Reviewed and OnHold: sub-clashes are skipped; a
                            // top-level clash takes the status; a group leaving Approved has all
                            // its children un-ignored first.
                            case eReviewStatus.NotReviewed:
                            case eReviewStatus.Reviewed:
                            case eReviewStatus.OnHold:
                                if (testPresenter.IsGroup == false)
                                {
                                    if (testPresenter.Parent != null)
                                    {
                                        continue; // sub-clash can't change to common status
                                    }
                                    SetClashReviewStatusAndRemoveIssueIfExist(testPresenter, status);
                                }
                                else // is group
                                {
                                    if (testPresenter.ReviewStatus == eReviewStatus.Approved && testPresenter.Children != null)
                                    {
                                        foreach (var child in testPresenter.Children)
                                        {
                                            child.SetIsIgnored(false);
                                        }
                                    }
                                    SetClashReviewStatusAndRemoveIssueIfExist(testPresenter, status);
                                    updatedGroups.Add(testPresenter as ClashDetectionGroupDataWrapper); // subclash will being recalculated
                                }
                                break;
                            // Approved: a top-level clash takes the status; a sub-clash is only
                            // marked ignored; a group not yet approved has every child marked
                            // ignored.
                            case eReviewStatus.Approved:
                                if (testPresenter.IsGroup == false)
                                {
                                    if (testPresenter.Parent == null)
                                    {
                                        // we can ignore clash if it is not approved 
                                        // then its status channged to approved but it has not children
                                        SetClashReviewStatusAndRemoveIssueIfExist(testPresenter, status);
                                    }
                                    else
                                    {
                                        // sub-clash approving isn't changing parent status
                                        testPresenter.SetIsIgnored(true);
                                        updatedGroups.Add(testPresenter.Parent);
                                    }
                                }
                                else // is group 
                                {
                                    if (testPresenter.ReviewStatus != eReviewStatus.Approved && testPresenter.Children != null)
                                    {
                                        foreach (var child in testPresenter.Children)
                                        {
                                            child.SetIsIgnored(true);
                                        }
                                    }
                                    SetClashReviewStatusAndRemoveIssueIfExist(testPresenter, status);
                                    updatedGroups.Add(testPresenter as ClashDetectionGroupDataWrapper); // subclash will being recalculated
                                }
                                break;
                            default:
                                Debug.LogError("TODO unhandled review status = " + status);
                                break;
                        }
                    }
                }

                foreach (var group in updatedGroups)
                {
                    group.RecalculateReviewState();
                }
            }
        }

        /// <summary>
        /// Selects the clicked row if needed and opens the issue-creation popup with a count. On
        /// confirm, it marks the rows Reviewed and raises OnClashesSelectedForSync with the GUIDs
        /// of the rows that ended up Reviewed. The query is deferred, so it is evaluated again at
        /// each use, including in the popup callback, against the selection at that moment.
        /// </summary>
        public void HandleCreateIssues(ClashBase presenter)
        {
            if (!AllSelectedClashesAreVisible)
            {
                ClashHelperShared.OpenSelectionAllOrOnlyVisibleClashesWindow((state) => Implementation(state == eAllOrOnlyVisibleState.OnlyVisible));
            }
            else
            {
                Implementation(onlyVisible: false);
            }

            void Implementation(bool onlyVisible)
            {
                if (!presenter.IsSelected)
                {
                    ClearSelection(refreshSelection: false);
                    ToggleIsSelected(presenter, refreshSelection: true);
                }

                var enumeration = (onlyVisible ? GetEnumerationOfAllVisibleClashes() : GetEnumerationOfAllClashPresenters())
                    .Where(clash => clash.IsSelected && CanCreateIssueFromClash(clash));

                // Count shown in the popup; the query already filters with
                // CanCreateIssueFromClash.
                int issuesCount = enumeration.Count(CanCreateIssueFromClash);

                var varToTrueAndByCondToBool = LSingleton<RuntimeClashViewSettingsController>.Instance.SelectedClashColor == SelectedClashColor.A_B_SOLVED;

                ConfigureManualIssueCreationFromCD(ClashTestsManager.Instance.GetCurrentTest(), issuesCount, (issueTemplateData, comment) =>
                {
                    // The section box is not locked here, unlike the status and ignore edits.
                    using (new ClashSetterLocker(this, moveCamera: false, refreshView: varToTrueAndByCondToBool, lockSectionBox: false))
                    {
                        ChangeGroupsStatus(enumeration, eReviewStatus.Reviewed, varToTrueAndByCondToBool);

                        var syncRequest = new ClashesTestResult.OverrideClashIssueGeneration(issueTemplateData, comment);
                        foreach (var clash in enumeration)
                        {
                            // Only rows that ChangeGroupsStatus actually moved to Reviewed are
                            // synced; rows it skipped keep their old status and are left out.
                            if (CanCreateIssueFromClash(clash) && clash.ReviewStatus == eReviewStatus.Reviewed)
                            {
                                syncRequest.clashes.Add(clash.GUID);
                            }
                        }
                        OnRefreshFiltersRequested?.Invoke();
                        ClashTestsManager.Instance.CurrentTest_FlushChanges();
                        // When no row qualifies, no event is raised and no statistic is recorded.
                        if (syncRequest.clashes.Any())
                        {
                            OnClashesSelectedForSync?.Invoke(syncRequest);
                            global::Statistics.AddStat(StatActionType.DynClash_CDMTrigger, new Dictionary<string, string> { { "count", syncRequest.clashes.Count.ToString()}});
                        }
                    }
                });
            }
        }


        private void ConfigureManualIssueCreationFromCD(IClashesTest clashesTest, int issuesCount, Action<IssueTemplateData, string> createIssues)
        {
            Singleton<CreateIssuesFromClashTestPopup>.Instance.Open(clashesTest, issuesCount, createIssues);
        }

        /// <summary>
        /// Only groups and top-level clashes in New or Deleted marker state qualify; sub-clashes
        /// never do.
        /// </summary>
        private bool CanCreateIssueFromClash(ClashBase clash)
        {
            return (clash.IsGroup || clash.Parent == null) && (clash.MarkerState == eMarkerState.New || clash.MarkerState == eMarkerState.Deleted);
        }


        private void Presenter_ClickHandler(ClashBase presenter)
        {
            ClickOnPresenter(presenter);
        }

        private void Presenter_ExpandClickHandler(ClashBase presenter)
        {
            SetIsExpanded(presenter, !presenter.IsExpanded, byUser: true);
        }

        /// <summary>
        /// Both the list layout and the counters depend on expansion, so both are marked dirty.
        /// </summary>
        private void SetIsExpanded(ClashBase group, bool value, bool byUser)
        {
            group.SetIsExpanded(value, byUser);
            view.ListBuilder.SetIsDirty();
            isMainCheckboxOrSelectionDirty = true;
        }


        /// <summary>
        /// Filtering changes which rows are visible, so the list and the selection counts must be
        /// rebuilt.
        /// </summary>
        private void Presenter_IsFilteredChangedHandler()
        {
            view.ListBuilder.SetIsDirty();
            isMainCheckboxOrSelectionDirty = true;
        }

        /// <summary>
        /// Forgets only the pivot; the rows' selection flags stay as they are.
        /// </summary>
        public void Clear()
        {
            pivot = null;
        }

        private void RefreshHorizontalScrollSize()
        {
            // The horizontal scroll container takes the main content's width and keeps its own
            // height.
            view.HorizontalScrollContainerRT.sizeDelta = new Vector2(view.MainContentRT.rect.width, view.HorizontalScrollContainerRT.sizeDelta.y);
        }

        /// <summary>
        /// Right-clicking empty space drops the selection before the context menu opens.
        /// </summary>
        private void RightClickHandler()
        {
            ClearSelection(refreshSelection: true);
            OnOpenContextMenuRequested?.Invoke();
        }

        /// <summary>
        /// A plain click clears the selection and then toggles the now-unselected row on, so it
        /// always ends as the only selection. Ctrl-click flips just this row. Shift extends from
        /// the pivot and keeps other selections only when Ctrl is also held. The view is saved
        /// first when moving to an unselected row.
        /// </summary>
        private void ClickOnPresenter(ClashBase presenter)
        {
            if (!presenter.IsSelected)
            {
                SaveViewForCurrentClashBySetting();
            }
            bool ctrl = InputHelper.IsAnyControlPressed;
            if (InputHelper.IsAnyShiftPressed)
            {
                ShiftSelection(presenter, ctrl);
            }
            else
            {
                if (!ctrl)
                {
                    ClearSelection(refreshSelection: false);
                }
                ToggleIsSelected(presenter, refreshSelection: true);
                pivot = presenter;
            }
        }

        /// <summary>
        /// Every visible row between pivot and target, inclusive, is set to the opposite of the
        /// target's state before the click. Example: pivot at visible index 2 and an unselected
        /// target at 5 select rows 2 to 5. With no pivot, the missing index stays -1, so fromIndex
        /// is -1 and the range starts at row 0.
        /// </summary>
        private void ShiftSelection(ClashBase presenter, bool isCtrl)
        {
            if(!isCtrl)
            {
                ClearSelection(refreshSelection: false);
            }
            int pivotIndex = -1, targetIndex = -1;
            // Only the minimum and maximum of the two outputs are used, so it does not matter
            // which out receives which index.
            FoundPivotAndTargetIndex(presenter, out targetIndex, out pivotIndex);

            var fromIndex = Mathf.Min(pivotIndex, targetIndex);
            var toIndex = Mathf.Max(pivotIndex, targetIndex);

            var enumeration = GetEnumerationOfAllVisibleClashes();
            int i = 0;
            bool isPresenterSelected = !presenter.IsSelected;

            foreach (var processedPresenter in enumeration)
            {
                if (fromIndex <= i)
                {
                    ToggleIsSelected(processedPresenter, refreshSelection: false, isPresenterSelected);
                }
                i += 1;
                // Stops right after the row at toIndex.
                if (i > toIndex) break;
            }
            FireSelectionChangeHandler();
        }

        /// <summary>
        /// One pass over the visible rows that stops once both are found. Without a pivot, it
        /// returns as soon as the target is found, leaving the pivot index at -1. A pivot or target
        /// hidden by a filter or a collapsed group stays at -1.
        /// </summary>
        private void FoundPivotAndTargetIndex(ClashBase target, out int pivotIndex, out int targetIndex)
        {
            pivotIndex = -1;
            targetIndex = -1;
            int i = 0;
            foreach(var clash in GetEnumerationOfAllVisibleClashes())
            {
                if(clash == target)
                {
                    targetIndex = i;
                }
                if(clash == pivot)
                {
                    pivotIndex = i;
                }
                i += 1;
                if(targetIndex >= 0)
                {
                    if(pivotIndex >= 0)
                    {
                        break;
                    }
                    else if(pivot == null)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Each top-level row followed by its children, one level deep, regardless of filters or
        /// expansion.
        /// </summary>
        private IEnumerable<ClashBase> GetEnumerationOfAllClashPresenters()
        {
            foreach (var clash in clashes)
            {
                yield return clash;
                if (clash.Children != null)
                {
                    foreach (var child in clash.Children)
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Display order: unfiltered top-level rows, each followed by its unfiltered children only
        /// when expanded. Children of a filtered row are skipped even when they are unfiltered
        /// themselves.
        /// </summary>
        private IEnumerable<ClashBase> GetEnumerationOfAllVisibleClashes()
        {
            foreach (var clash in clashes)
            {
                if (clash.IsFiltered == false)
                {
                    yield return clash;
                    if (clash.IsExpanded == true && clash.Children != null)
                    {
                        foreach (var child in clash.Children)
                        {
                            if (child.IsFiltered == false)
                            {
                                yield return child;
                            }
                        }
                    }
                }
            }
        }

        public void SetMainCheckboxOrSelectionDirty()
        {
            isMainCheckboxOrSelectionDirty = true;
        }
        
        /// <summary>
        /// Clears every row, hidden ones too. The event fires only when asked, so callers can build
        /// a new selection first and fire once.
        /// </summary>
        public void ClearSelection(bool refreshSelection = false)
        {
            foreach (var clash in GetEnumerationOfAllClashPresenters())
            {
                clash.SetIsSelected(false);
            }
            if (refreshSelection)
            {
                FireSelectionChangeHandler();
            }
        }

        /// <summary>
        /// Always selects rather than toggles, and makes the row the pivot.
        /// </summary>
        public void SelectPresenterAndChangePivot(ClashBase clash, bool refreshSelection)
        {
            ToggleIsSelected(clash, refreshSelection: refreshSelection, true);
            pivot = clash;
        }

        public void ToggleIsSelected(ClashBase clash, bool refreshSelection)
        {
            ToggleIsSelected(clash, refreshSelection, !clash.IsSelected);
        }

        public void ToggleIsSelected(ClashBase clash, bool refreshSelection, bool value)
        {
            clash.SetIsSelected(value);
            if(refreshSelection)
            {
                FireSelectionChangeHandler();
            }
        }

        /// <summary>
        /// Raises OnSelectionChanged inside a locker that asks for a refresh with camera movement.
        /// At depth zero, the view refreshes after the listeners have run; inside an outer scope,
        /// the flags merge into that scope.
        /// </summary>
        public void FireSelectionChangeHandler()
        {
            using(new ClashSetterLocker(this, moveCamera: true))
            {
                isMainCheckboxOrSelectionDirty = true;
                OnSelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Called on every locker dispose; it acts only when no scope is open and at least one
        /// scope asked for a refresh, passing the merged camera and section-box flags.
        /// </summary>
        private async void TryRefreshViewByClashesLocker()
        {
            if (setCurrentClashesLockers == 0 && clashesLockerRefreshView)
            {
                await ClashHelper.SetCurrentClashesV6View_WithBlockerUI(clashesLockerMoveCamera, clashesLockerLockSectionBox);
            }
        }

        /// <summary>
        /// Saves the camera and box for the last calculated clash, but only when the auto-save
        /// setting allows it, no camera fly coroutine is running, and a last calculated clash
        /// exists.
        /// </summary>
        public static void SaveViewForCurrentClashBySetting()
        {
            if (LSingleton<RuntimeClashViewSettingsController>.Instance.AutoSaveViewpointAndTestEditable() && LSingleton<FlyCameraShared>.Instance.IsFlyCoroutineRunning == false)
            {
                if (ClashHelper.lastCalculated.HasValue)
                {
                    ClashHelper.TrySaveCameraAndBoxForCurrentClash(true, ClashHelper.lastCalculated);
                }
            }
        }

        /// <summary>
        /// Counter used through using blocks. The first scope resets the merged flags, each scope
        /// ORs in its own, and Dispose decrements and then tries the refresh. Example: an outer
        /// scope (refreshView false, lockSectionBox true) around a FireSelectionChangeHandler scope
        /// (moveCamera true, refreshView true) ends in one refresh that moves the camera and locks
        /// the section box.
        /// </summary>
        private class ClashSetterLocker : IDisposable
        {
            ResultPanelController panel;

            public ClashSetterLocker(ResultPanelController panel, bool moveCamera, bool refreshView = true, bool lockSectionBox = false)
            {
                if(panel.setCurrentClashesLockers == 0)
                {
                    panel.clashesLockerMoveCamera = false;
                    panel.clashesLockerLockSectionBox = false;
                    panel.clashesLockerRefreshView = false;
                }
                this.panel = panel;
                panel.setCurrentClashesLockers += 1;
                panel.clashesLockerMoveCamera |= moveCamera;
                panel.clashesLockerLockSectionBox |= lockSectionBox;
                panel.clashesLockerRefreshView |= refreshView;
            }
            public void Dispose()
            {
                panel.setCurrentClashesLockers -= 1;
                panel.TryRefreshViewByClashesLocker();
            }
        }

        /// <summary>
        /// Adds every visible row to the selection; hidden selections are kept.
        /// </summary>
        private void SelectAllVisibleRequestHandler()
        {
            foreach (var clash in GetEnumerationOfAllVisibleClashes())
            {
                clash.SetIsSelected(true);
            }
            FireSelectionChangeHandler();
        }

        /// <summary>
        /// Removes only visible rows from the selection; hidden selections stay.
        /// </summary>
        private void UnselectAllVisibleRequestHandler()
        {
            foreach (var clash in GetEnumerationOfAllVisibleClashes())
            {
                clash.SetIsSelected(false);
            }
            FireSelectionChangeHandler();
        }

        /// <summary>
        /// Counts visible rows and the selected ones. The loop stops early at a selected row that
        /// comes after an unselected one, because the state is then partial. Example: unselected
        /// then selected gives SomeSelecte after two rows; all selected gives AllSelected; none
        /// selected, or no visible rows, gives NoneSelected.
        /// </summary>
        private void RefreshMainSelectionToggleState()
        {
            int visibleClashesNumber = 0;
            // This local hides the field of the same name; the field is not changed here.
            int selectedVisibleClashes = 0;
            foreach(var clash in GetEnumerationOfAllVisibleClashes())
            {
                ++visibleClashesNumber;
                if (clash.IsSelected)
                {
                    ++selectedVisibleClashes;
                    if (visibleClashesNumber != selectedVisibleClashes)
                    {
                        break;
                    }
                }
            }
            var targetMainToggleState = MainHeaderBase.eToggleState.NoneSelected;
            if(visibleClashesNumber > 0 && selectedVisibleClashes > 0)
            {
                if(selectedVisibleClashes == visibleClashesNumber)
                {
                    targetMainToggleState = MainHeaderBase.eToggleState.AllSelected;
                }
                else
                {
                    targetMainToggleState = MainHeaderBase.eToggleState.SomeSelecte;
                }
            }
            view.HeadersBuilder.SetMainSelectionToggleState(targetMainToggleState);
        }

        /// <summary>
        /// Counts and captions come first, then the header toggle.
        /// </summary>
        private void RefreshMainToggleStateAndSelectionCaption()
        {
            RefreshSelectionAndCaption();
            RefreshMainSelectionToggleState();
        }

        /// <summary>
        /// Resets and recounts all six counters. A top-level row is visible when unfiltered; the
        /// sub-clash rules live in TestPresenter_CountSubclashesSelectedHelper.
        /// </summary>
        private void RefreshSelectionAndCaption()
        {
            selectedVisibleClashes = 0;
            selectedVisibleSubClashes = 0;
            selectedInvisibleClashes = 0;
            selectedInvisibleSubClashes = 0;
            allClashes = 0;
            allSubClashes = 0;
            foreach (var clash in clashes)
            {
                if (clash.IsFiltered == false)
                {
                    ++allClashes;
                }

                if (clash.IsSelected)
                {
                    if (clash.IsFiltered)
                    {
                        ++selectedInvisibleClashes;
                    }
                    else
                    {
                        ++selectedVisibleClashes;
                    }
                }
                ResultPanelController.TestPresenter_CountSubclashesSelectedHelper(clash, ref selectedVisibleSubClashes, ref selectedInvisibleSubClashes, ref allSubClashes);
            }

            RefreshSelectedCountCaption();
        }

        /// <summary>
        /// A selected child counts as hidden when its parent is filtered or collapsed or it is
        /// filtered itself. The total counts children whose parent and self are unfiltered, even
        /// when the parent is collapsed. Example: a collapsed, unfiltered group with 3 unfiltered
        /// children, one selected, adds 1 to selectedInvisible and 3 to allVisible.
        /// </summary>
        internal static void TestPresenter_CountSubclashesSelectedHelper(ClashBase presenter, ref int selectedVisible, ref int selectedInvisible, ref int allVisible)
        {
            var children = presenter.Children;
            if (children != null)
            {
                foreach (var child in children)
                {
                    if (child.IsSelected == true)
                    {
                        if (presenter.IsFiltered || !presenter.IsExpanded || child.IsFiltered)
                        {
                            ++selectedInvisible;
                        }
                        else
                        {
                            ++selectedVisible;
                        }
                    }
                    if (presenter.IsFiltered == false && child.IsFiltered == false)
                    {
                        allVisible += 1;
                    }
                }
            }
        }

        private void RefreshLocale()
        {
            // Captions are rebuilt because they use localized formats.
            view.ClashSettingsPanel.RefreshLocale();
            RefreshSelectedCountCaption();
        }

        /// <summary>
        /// Builds three captions from the localized singular or plural format. The visible and
        /// hidden selection captions appear only when non-zero, list only their non-zero parts, and
        /// join them with a separator only when both exist. The total caption always shows both
        /// parts. Example: 2 selected clashes and 0 sub-clashes show only the plural clash part.
        /// </summary>
        private void RefreshSelectedCountCaption()
        {
            // One builder is shared by the three captions and cleared at the start of each.
            var sb = new StringBuilder();

            string GetCountCaption(int clashes, int subClashes, bool showAll)
            {
                sb.Clear();
                if (showAll || clashes > 0)
                {
                    sb.AppendFormat(clashes == 1 ? UserText.ClashDetection_ResultPanel_XClashFormat : UserText.ClashDetection_ResultPanel_XClashesFormat, clashes);
                }
                if (showAll || (clashes > 0 && subClashes > 0))
                {
                    sb.Append(" | ");
                }
                if (showAll || subClashes > 0)
                {
                    sb.AppendFormat(subClashes == 1 ? UserText.ClashDetection_ResultPanel_XSubClashFormat : UserText.ClashDetection_ResultPanel_XSubClashesFormat, subClashes);
                }

                return sb.ToString();
            }

            if (selectedVisibleClashes + selectedVisibleSubClashes > 0)
            {
                view.VisibleSelectionTextObject.SetActive(true);
                view.VisibleSelectionCaption.text = GetCountCaption(selectedVisibleClashes, selectedVisibleSubClashes, showAll: false);
            }
            else
            {
                view.VisibleSelectionTextObject.SetActive(false);
            }
            
            if(selectedInvisibleClashes + selectedInvisibleSubClashes > 0)
            {
                view.InvisibleSelectionTextObject.SetActive(true);
                view.InvisibleSelectionCaption.text = GetCountCaption(selectedInvisibleClashes, selectedInvisibleSubClashes, showAll: false);
            }
            else
            {
                view.InvisibleSelectionTextObject.SetActive(false);
            }
            view.TotalElementsCaption.text = GetCountCaption(allClashes, allSubClashes, showAll: true);
        }

        /// <summary>
        /// Creates header types 0 through 19 and orders them by the position
        /// ClashResultsColumnsHelper reports for each, before building presenters.
        /// </summary>
        private void LoadHeaders()
        {
            var loadedHeaders = new List<eHeaderType>();
            var typesCount = 20;
            for(int i = 0; i < typesCount; ++i)
            {
                loadedHeaders.Add((eHeaderType)i);
            }
            loadedHeaders.Sort((a, b) =>
            {
                var aPos = ClashResultsColumnsHelper.GetPosition(a);
                var bPos = ClashResultsColumnsHelper.GetPosition(b);
                return aPos.CompareTo(bPos);
            });
            RefreshHeaderPresenters(loadedHeaders);
        }

        /// <summary>
        /// Each old presenter is released before the list is cleared and refilled. The list object
        /// itself is kept, so Context.Headers sees the new presenters. The header row is rebuilt
        /// once at the end.
        /// </summary>
        private void RefreshHeaderPresenters(List<eHeaderType> headers)
        {
            headersPresenters.ForEach(h => h.Release());
            headersPresenters.Clear();
            foreach(var headerType in headers)
            {
                var data = ClashResultsColumnsHelper.GetData(headerType);
                var headerPresenter = SpawnHeaderPresenter(data);
                headersPresenters.Add(headerPresenter);
            }
            view.HeadersBuilder.RebuildHeaders();
        }

        private ResultsPanelHeaderPresenter SpawnHeaderPresenter(HeaderData<eHeaderType> data)
        {
            ResultsPanelHeaderPresenter presenter = new ResultsPanelHeaderPresenter(data, data.Type, view.HeadersBuilder.HeaderPrefab);
            // Sort clicks on this header go to StartSortByHeader with the presenter captured here.
            presenter.OnSortButtonClicked += () => StartSortByHeader(presenter);
            return presenter;
        }

        private void HeadersBuilder_MainHeaderWidthChangeHandler()
        {
            // Keeps the main scroll column at least as wide as the main header.
            view.MainScrollLayoutElement.minWidth = view.HeadersBuilder.MainHeaderWidth;
        }

        /// <summary>
        /// The additional-columns content takes the headers' width; only visible rows refresh their
        /// extra columns here.
        /// </summary>
        private void HeadBuilder_AddColumnWidthChangeHandler()
        {
            view.ScrollRect.content.sizeDelta = new Vector2(view.HeadersBuilder.AddHeaderContentWidth, view.ScrollRect.content.sizeDelta.y);
            foreach (var clash in GetEnumerationOfAllVisibleClashes())
            {
                clash.RefreshAddColumnView();
            }
        }

        /// <summary>
        /// Reloads each header's enabled flag from the stored column data, rebuilds the headers,
        /// then rebuilds the columns of every row, hidden ones included.
        /// </summary>
        private void HeaderBuilder_HeaderIsEnableChangeHandler()
        {
            foreach (var headerPresenter in headersPresenters)
            {
                var headerData = ClashResultsColumnsHelper.GetData(headerPresenter.Type);
                headerPresenter.IsEnabled = headerData.IsEnabled;
            }
            view.HeadersBuilder.RebuildHeaders();
            foreach (var clash in GetEnumerationOfAllClashPresenters())
            {
                clash.RebuildColumns();
            }
        }

        /// <summary>
        /// A new column order needs the extra columns redrawn and the list marked for rebuild.
        /// </summary>
        private void HeaderBuilder_ChangeColumnOrderHandler()
        {
            foreach (var clash in GetEnumerationOfAllVisibleClashes())
            {
                clash.RefreshAddColumnView();
            }
            view.ListBuilder.SetIsDirty();
        }

        private void TryToSaveHeadersData()
        {
            ClashResultsColumnsHelper.SaveData(headersPresenters);
        }

        /// <summary>
        /// Returns false; this panel does not handle a mouse-down block.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;            
        }

        /// <summary>
        /// Offered first to the runtime view settings gesture handler when it is visible, then to
        /// the headers.
        /// </summary>
        public bool Press(Vector2 mouse)
        {
            if(HandledGestureByRuntimeViewSettings(g => g.Hover(mouse)))
            {
                return true;
            }
            return view.HeadersBuilder.Press(mouse);
        }

        /// <summary>
        /// The header hit decides the cursor: move over a header body, horizontal arrows over a
        /// border. Returns true only when a header part is hovered.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            if (HandledGestureByRuntimeViewSettings(g => g.Hover(mouse)))
            {
                return true;
            }
            var hover = view.HeadersBuilder.GetHoverConsumer(mouse);
            switch (hover)
            {
                case eHeaderGestureConsumer.HeaderBody:
                    CursorManager.SetCursor(CursorManager.CURSOR.cMOVE_TABLE);
                    break;
                case eHeaderGestureConsumer.HeaderBorder:
                    CursorManager.SetCursor(CursorManager.CURSOR.cHOR_ARROW);
                    break;
            }
            return hover != eHeaderGestureConsumer.No;
        }

        /// <summary>
        /// Priority: runtime view settings, then header drag, then row drag-and-drop. The chosen
        /// handler is kept for Drag and FinishDrag; null means the drag was not consumed here.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if(HandledGestureByRuntimeViewSettings(g => g.DragStart(mouseFrom, delta)))
            {
                return true;
            }
            IDragHandler current = null;
            if (view.HeadersBuilder.ConsumeDragStart(mouseFrom))
            {
                current = view.HeadersBuilder;
            }
            if(current == null && dragNDropComponent.DragStart(mouseFrom))
            {
                current = dragNDropComponent;
                SendEndDragToScrolls();
            }
            lastDragHandler = current;
            return current != null;
        }

        /// <summary>
        /// Ends any drag the two scroll rects were tracking, so they stop scrolling while rows are
        /// dragged. The button is Left because ScrollRect ignores end-drag events from other
        /// buttons.
        /// </summary>
        private void SendEndDragToScrolls()
        {
            PointerEventData eventData = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left
            };
            view.ScrollRect.OnEndDrag(eventData);
            view.MainScrollRect.OnEndDrag(eventData);
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // Does nothing when DragStart consumed no drag.
            lastDragHandler?.DragHandle(mouseFrom, delta);
        }

        public void FinishDrag()
        {
            lastDragHandler?.DragFinishHandle();
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        public void PressUp()
        {
            view.HeadersBuilder.PressUp();
        }

        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Returns false without calling the action while the runtime view settings are hidden.
        /// </summary>
        private bool HandledGestureByRuntimeViewSettings(Func<IGestureHandler, bool> action)
        {
            if (IsEnabledViewSettings())
            {
                return action?.Invoke(LSingleton<RuntimeClashViewSettingsController>.Instance.GetGestureHandler()) ?? false;
            }
            return false;
        }

        /// <summary>
        /// Right arrow, left arrow and Ctrl+A are matched by Strategy.Consume in Consume; up and
        /// down arrows go through the arrows consumer.
        /// </summary>
        private void InitHotkeys()
        {
            triggers.Add(new TriggerData(
                "Right Arrow",
                KeyRightArrowHandler,
                new HotKeyConfig(KeyCode.RightArrow)
                ));
            triggers.Add(new TriggerData(
                "Left Arrow",
                KeyLeftArrowHandler,
                new HotKeyConfig(KeyCode.LeftArrow)
                ));
            triggers.Add(new TriggerData("Select all", SelectAll, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)));
            verticalArrowsConsumer.HandleArrow += VerticalArrowHandled;
        }

        /// <summary>
        /// Hidden rows are cleared too, so Ctrl+A leaves exactly the visible rows selected, with
        /// one change event.
        /// </summary>
        private void SelectAll()
        {
            ClearSelection(refreshSelection: false);

            foreach (var clash in GetEnumerationOfAllVisibleClashes())
            {
                ToggleIsSelected(clash, refreshSelection: false, value: true);
            }

            FireSelectionChangeHandler();
        }

        /// <summary>
        /// Expands a collapsed pivot group and scrolls to it in the same frame; it does nothing
        /// otherwise.
        /// </summary>
        private void KeyRightArrowHandler()
        {
            if (clashes.Count > 0)
            {
                if (pivot != null)
                {
                    if (pivot.IsGroup && !pivot.IsExpanded)
                    {
                        SetIsExpanded(pivot, true, byUser: true);
                        ScrollToClash(pivot, true);
                    }
                }
            }
        }

        /// <summary>
        /// Collapses an expanded pivot group. On a sub-clash, it moves the selection and the pivot
        /// up to the parent group. A collapsed group or a top-level clash does nothing.
        /// </summary>
        private void KeyLeftArrowHandler()
        {
            if (clashes.Count > 0)
            {
                if (pivot != null)
                {
                    if (pivot.IsGroup)
                    {
                        if (pivot.IsExpanded)
                        {
                            SetIsExpanded(pivot, value: false, byUser: true);
                            ScrollToClash(pivot, true);
                        }
                    }
                    else
                    {
                        if (pivot.Parent != null)
                        {
                            ClearSelection(refreshSelection: false);
                            ToggleIsSelected(pivot.Parent, refreshSelection: true, true);
                            pivot = pivot.Parent;
                            ScrollToClash(pivot, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a single selection through the visible order. Without a pivot, the first visible
        /// row is chosen. Down picks the row after the pivot, and up the row before it. At either
        /// end, the pivot stays selected. A pivot that is no longer visible also falls back to the
        /// first visible row. The new row becomes the pivot and is scrolled to in the current
        /// frame.
        /// </summary>
        private void VerticalArrowHandled(bool isDown, IReusableData inputData)
        {
            if (clashes != null && clashes.Count > 0)
            {
                bool foundChosen = false;

                IEnumerable<ClashBase> enumeration = GetEnumerationOfAllVisibleClashes();

                bool nextOneMustBeSelected = pivot == null;

                ClashBase presenterForSelect = null;
                ClashBase lastClash = null;
                foreach (var processedPresenter in enumeration)
                {
                    if (nextOneMustBeSelected)
                    {
                        presenterForSelect = processedPresenter;
                        break;
                    }
                    if(processedPresenter == pivot)
                    {
                        foundChosen = true;
                        if(isDown)
                        {
                            nextOneMustBeSelected = true;
                        }
                        else
                        {
                            presenterForSelect = lastClash;
                            break;
                        }
                    }
                    lastClash = processedPresenter;
                }

                if (foundChosen && presenterForSelect == null)
                {
                    presenterForSelect = pivot;
                }
                if (!foundChosen && presenterForSelect == null)
                {
                    // The lazy enumeration starts over here from the first visible row.
                    foreach (var processedPresenter in enumeration)
                    {
                        presenterForSelect = processedPresenter;
                        break;
                    }
                }
                if (presenterForSelect != null)
                {
                    ClearSelection(refreshSelection: false);
                    ToggleIsSelected(presenterForSelect, refreshSelection: true, true);
                    pivot = presenterForSelect;
                    ScrollToClash(presenterForSelect, true);
                }
            }
        }

        /// <summary>
        /// The settings panel sees input first when it is active. Vertical arrows are skipped while
        /// an input field has focus; hotkey triggers go to Strategy.Consume without that check.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            if(view.ClashSettingsPanel.IsActive)
            {
                view.ClashSettingsPanel.Consume(inputData);
            }
            if (inputData.anyInputFocused == false)
            {
                verticalArrowsConsumer.Consume(inputData);
            }
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {

        }

        /// <summary>
        /// Applies a row drop after the same all-or-visible choice used for the other edits. The
        /// target decides the destination: a group takes the clashes, a sub-clash places them in
        /// its parent, a top-level clash places them in the root list, and no target appends them
        /// to the root.
        /// </summary>
        private void PresentersDroppedHandler(List<ClashBase> dragged, ClashBase target)
        {
            if (!AllSelectedClashesAreVisible)
            {
                ClashHelperShared.OpenSelectionAllOrOnlyVisibleClashesWindow((state) => Implementation(state == eAllOrOnlyVisibleState.OnlyVisible));
            }
            else
            {
                Implementation(onlyVisible: false);
            }

            void Implementation(bool onlyVisible)
            {
                if (onlyVisible)
                {
                    // When the user picked only visible rows, hidden ones are removed from the
                    // dragged list.
                    dragged.RemoveAll(c => c.IsVisible == false);
                }
                if (dragged.Count == 0)
                {
                    return;
                }
                
                bool changedHolder = false;
                int index = 0;
                ClashDetectionGroupDataWrapper targetGroup = null;

                if (target != null)
                {
                    if (target.IsGroup)
                    {
                        targetGroup = target as ClashDetectionGroupDataWrapper;
                    }
                    else if (target.Parent != null)
                    {
                        targetGroup = target.Parent;
                        // For a group target the index stays 0, so the clashes go to the front of
                        // that group.
                        index = GetDropIndex(target.Parent.Children, target);
                    }
                    else if (target.Parent == null)
                    {
                        index = GetDropIndex(clashes, target);
                    }
                }
                // A target not found in its list gives -1, clamped here to 0.
                index = Mathf.Max(0, index);

                // A group counted by HasLinkedIssue accepts no drops.
                if (targetGroup != null && HasLinkedIssue(targetGroup))
                {
                    return; // target group already is a holder of another issue 
                }

                // Collects the target group and every group a clash leaves, so each gets one
                // ChildrenChangedHandler call after all moves.
                using (CollectionPool<HashSet<ClashDetectionGroupDataWrapper>, ClashDetectionGroupDataWrapper>.Get(out var previousGroups))
                {
                    if (targetGroup != null)
                    {
                        previousGroups.Add(targetGroup);
                    }

                    foreach (var clash in dragged)
                    {
                        if (HasLinkedIssue(clash))
                        {
                            continue; // a clash linked with an issue can't be moved 
                        }

                        if (clash.Parent != null)
                        {
                            previousGroups.Add(clash.Parent);
                        }
                        if (targetGroup != null) // move into group
                        {
                            // A clash already in the target group is not moved or reordered.
                            if (clash.Parent != targetGroup) // if the parent is the same nothing happens
                            {
                                RemoveFromPreviousHolder(clash);
                                MoveClashTestIntoTheGroup(clash, targetGroup, index);
                                changedHolder = true;
                            }
                        }
                        else // move to clash tests list
                        {
                            // With no target, the clash is appended; otherwise it is inserted at
                            // the index computed against the root list. A clash already at the
                            // root is removed and reinserted, which reorders it.
                            MoveClashToRoot(clash, add: target == null, index);
                        }
                    }

                    if (changedHolder && targetGroup != null)
                    {
                        // A group that received at least one clash becomes manual.
                        targetGroup.SetGroupAsManual();
                    }

                    foreach (var previousGroup in previousGroups)
                    {
                        previousGroup.ChildrenChangedHandler();
                    }

                    // The selection event also refreshes the view through the locker; then stats
                    // are recalculated and the test is flushed.
                    FireSelectionChangeHandler();
                    OnRecalculateCurrentTestStatsRequested?.Invoke();
                    ClashTestsManager.Instance.CurrentTest_FlushChanges();
                }
            }
        }

        /// <summary>
        /// Detaches the clash from its current holder, releases it, and adds it to the group, with
        /// its ignored flag following the group's Approved status. A target that is not a group
        /// only logs an error.
        /// </summary>
        public void MoveClashTestIntoTheGroup(ClashBase clash, ClashBase group, int insertPosition = -1)
        {
            if (!group.IsGroup)
            {
                Debug.LogError("Trying move the clash into the another clash");
                return;
            }

            if (clash.Parent != null)
            {
                clash.Parent.RemoveChild(clash);
            }
            else
            {
                clashes.Remove(clash);
            }

            clash.Release(false);

            if (group is ClashDetectionGroupDataWrapper clashGroup)
            {
                clash.SetParent(clashGroup);
                // A negative or too-large position appends the clash instead of inserting it.
                if (insertPosition < 0 || insertPosition >= group.Children?.Count)
                {
                    clashGroup.AddChild(clash, true);
                }
                else
                {
                    clashGroup.InsertChild(insertPosition, clash, true);
                }
                // just check status ignored flag
                if (group.ReviewStatus == eReviewStatus.Approved)
                {
                    clash.SetIsIgnored(true);
                }
                else
                {
                    clash.SetIsIgnored(false);
                }
            }
            else
            {
                Debug.LogError("Trying drop to not-group clash!");
            }

            view.ListBuilder.SetIsDirty();
        }

        /// <summary>
        /// A sub-clash leaves its parent group; a top-level row leaves the root list.
        /// </summary>
        private void RemoveFromPreviousHolder(ClashBase clash)
        {
            if (clash.Parent != null)
            {
                SetCurrentParentToNull(clash);
            }
            else
            {
                clashes.Remove(clash);
            }
        }

        /// <summary>
        /// Returns the index the target will have once the selected rows are removed, by counting
        /// the unselected rows before it. Example: [A selected, B, C target] gives 1. Returns -1
        /// when the target is not in the list.
        /// </summary>
        private int GetDropIndex(List<ClashBase> list, ClashBase target)
        {
            int dstIndex = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == target)
                {
                    return dstIndex;
                }
                else if (!list[i].IsSelected)
                {
                    ++dstIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Groups and top-level clashes count as linked whenever their marker state is not New, so
        /// Deleted counts too. A sub-clash takes the answer from its parent. Null is not linked.
        /// </summary>
        private bool HasLinkedIssue(IClashData target)
        {
            if (target == null)
            {
                return false;
            }

            if (target.IsGroup || target.Parent == null)
            {
                return target.MarkerState != eMarkerState.New;
            }

            return HasLinkedIssue(target.Parent);
        }

        /// <summary>
        /// Removes the child from its group, clears its parent, and releases it; it does nothing
        /// for a top-level row.
        /// </summary>
        private void SetCurrentParentToNull(ClashBase clash)
        {
            if (clash.Parent != null)
            {
                clash.Parent.RemoveChild(clash);
                clash.SetParent(null);
                clash.Release(false);
            }
        }

        /// <summary>
        /// A clash leaving a group is reset to NotReviewed. insertIndex must lie between 0 and the
        /// list count after removal, because List.Insert throws otherwise.
        /// </summary>
        public void MoveClashToRoot(ClashBase clash, bool add, int insertIndex = -1)
        {
            if (clash.Parent != null)
            {
                clash.SetReviewStatus(eReviewStatus.NotReviewed);
            }
            RemoveFromPreviousHolder(clash);
            if (add)
            {
                clashes.Add(clash);
            }
            else
            {
                clashes.Insert(insertIndex, clash);
            }
            view.ListBuilder.SetIsDirty();
        }

        /// <summary>
        /// Drag-and-drop asks for a single selection; the view refresh comes from the selection
        /// event.
        /// </summary>
        private void SelectClashRequestHandler(ClashBase clash)
        {
            ClearSelection(refreshSelection: false);
            ToggleIsSelected(clash, refreshSelection: true, value: true);
        }

        private void InitLevelList()
        {
            sortComparer.SetLevelOrderDict(level2Index);
        }

        /// <summary>
        /// Re-applies the level ranks and refreshes each top-level row's levels list, but only when
        /// BuildLevelDict rebuilt the dictionary.
        /// </summary>
        public void RefreshLevelList()
        {
            if(BuildLevelDict())
            {
                sortComparer.SetLevelOrderDict(level2Index);
                foreach (var clash in clashes)
                {
                    clash.RefreshLevelsList();
                }
            }
        }

        /// <summary>
        /// Picks the level link from the current test's customization first, then from the visual
        /// tab model, and rebuilds the ranks from that link's ordered levels. Returns false when
        /// the scene is not built yet, when no valid non-empty link exists, when the link matches
        /// the last one, or when the scene has no levels for it.
        /// </summary>
        private bool BuildLevelDict()
        {
            if (SceneBuilder.Instance == null)
            {
                // not loaded vim yet
                return false;
            }

            var levelmodelFromCurrentTest = Evvirel.Clashes.ClashesAPI.Instance?.currentTest?.Revision?.Customization?.LevelModel;
            var levelModel = VisualTabModelImpl.Instance?.Level;
            bool testUsesLevel = levelmodelFromCurrentTest.HasValue && levelmodelFromCurrentTest.Value.LinkIdNamed.HasValue;
            bool configUsesLevel = levelModel.HasValue && levelModel.Value.LinkIdNamed.EntityId.IsValid && !levelModel.Value.LinkIdNamed.EntityId.IsEmpty;

            EntityIdNamed targetEntityIdNamed = EntityIdNamed.Empty;
            if (testUsesLevel)
            {
                targetEntityIdNamed = levelmodelFromCurrentTest.Value.LinkIdNamed.Value;
            }
            else if (configUsesLevel)
            {
                targetEntityIdNamed = levelModel.Value.LinkIdNamed;
            }

            if (targetEntityIdNamed.EntityId.IsValid)
            {
                if (!targetEntityIdNamed.EntityId.IsEmpty)
                {
                    if (!targetEntityIdNamed.Equals(this.lastLevelLinkIdNamed))
                    {
                        level2Index.Clear();
                        // The dictionary is already cleared at this point, so a link missing from
                        // the scene's map leaves it empty and the method returns false.
                        if(SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(targetEntityIdNamed.EntityId, out var meta))
                        {
                            var levels = visual.scene.DBScenesManager.FormOrderedLevelsList(meta);
                            for (int i = 0; i < levels.Count; i++)
                            {
                                var levelName = ((LevelDef)levels[i]).name;
                                if (levelName != null)
                                {
                                    // The first level in the ordered list gets the highest rank:
                                    // with 3 levels the ranks are 3, 2 and 1. A repeated name
                                    // keeps the rank of its last occurrence.
                                    level2Index[levelName] = levels.Count - i;
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
