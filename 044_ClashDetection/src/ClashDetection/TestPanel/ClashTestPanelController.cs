/*
 * Drives the clash-test list panel: it binds a ClashTestPanelView to the list held by
 * ClashTestsManager, builds the column headers, keeps the selection and sort order, and routes
 * mouse gestures and hotkeys to the right handlers. Init must run first, because it subscribes to
 * view, manager and application events, loads the headers and sets up the hotkeys. After that the
 * owner calls Update each frame; while the panel is active it polls the content height and header
 * width and flushes deferred selection refreshes. Selection changes only set isSelectionDirty, so
 * RefreshSelection recomputes countSelected and the header toggle state once per frame. Sorting
 * reorders the list in place and marks the list builder dirty so it redraws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;
using aux;
using ClashDetection.ResultsPanel;
using Common;
using input2;
using ui6;
using UnityEngine.EventSystems;
using Cursor = UnityEngine.Cursor;
using Project = ralveto.Project;

namespace ClashDetection.TestPanel
{
    /// <summary>
    /// Update here is a plain method with no engine base class behind it, so the owner must call
    /// Init once and then Update every frame. The two interfaces let the input system send mouse
    /// gestures and keyboard data to this panel.
    /// </summary>
    public class ClashTestPanelController : IAdvancedGestureHandler, IToggleConsumer
    {
        private static bool contextInited;
        private ClashTestPanelView view;
        /// <summary>
        /// Ticked from Update; its OnChanged event keeps the side scroll contents as tall as the
        /// main scroll content.
        /// </summary>
        private HeightChangeObserver mainScrollContentHeightObs;
        /// <summary>
        /// Backing field for the lazily created toggleableGestureHandler property below.
        /// </summary>
        private ToggleableGestureHandler _toggleableGestureHandler;
        private List<ClashTestHeaderPresenter> headersPresenters = new List<ClashTestHeaderPresenter>();
        /// <summary>
        /// Set only when the headers builder accepts a drag in DragStart; Drag forwards to it, and
        /// FinishDrag forwards to it and then clears it.
        /// </summary>
        private IDragHandler dragStartHandler;
        public event Action OnTick;
        /// <summary>
        /// Index into TestsPresenters of the anchor row used by shift-range selection and arrow
        /// navigation. A value of -1, set when the project unloads, means there is no anchor.
        /// </summary>
        private int pivotIndex = 0;
        /// <summary>
        /// Number of selected rows among unfiltered rows only. Only RefreshSelection recomputes it,
        /// so it can lag behind a selection change until the next active Update.
        /// </summary>
        private int countSelected = 0;
        public int CountSelected
        {
            get { return countSelected; }
        }
        /// <summary>
        /// Every read goes through ClashTestsManager.Instance.ClashTests, and the sort methods
        /// reorder whatever list it returns in place with Reverse, Clear and AddRange.
        /// </summary>
        public List<ClashTestDataWrapper> TestsPresenters
        {
            get { return ClashTestsManager.Instance.ClashTests; }
        }
        public event Action<ClashTestDataWrapper> OnOpenClashTestRequested;
        public event Action OnSelectionChanged;
        public event Action OnOpenContextMenuRequested;
        public event Action OnInteracted;

        /// <summary>
        /// Defers the selection refresh, so many selection changes in one frame cost a single
        /// RefreshSelection in Update.
        /// </summary>
        private bool isSelectionDirty;

        /// <summary>
        /// Created on first use and wraps this instance. SetIsActive sets its IsActive together
        /// with the panel's own flag.
        /// </summary>
        private ToggleableGestureHandler toggleableGestureHandler
        {
            get
            {
                if (_toggleableGestureHandler == null)
                {
                    _toggleableGestureHandler = new ToggleableGestureHandler(this);
                }
                return _toggleableGestureHandler;
            }
        }

        private bool isActive;

        public bool IsActive => isActive;
        /// <summary>
        /// Last AddHeaderContentWidth seen by Update; the additional-column scroll content is
        /// resized only when the width differs from this value.
        /// </summary>
        private float prevAddHeaderContentWidth;
        private ColumnSortComparer columnComparer { get { return ColumnSortComparer.Instance; } }
        
        /// <summary>
        /// Vertical position that the pool release actions move elements to.
        /// </summary>
        private static float ViewVoidPosition { get { return -100; } }

        /// <summary>
        /// Last AddScroll position, so repeated onValueChanged calls with the same value do not
        /// disable pixel-perfect again.
        /// </summary>
        private Vector2 cachedScrollPosition;
        private ScrollRectVelocityController scrollRectVelocityController;
        /// <summary>
        /// Filled by InitHotkeys and passed to Strategy.Consume and UIHelperShared.Fill.
        /// </summary>
        private IEnumerable<TriggerData> triggers;
        /// <summary>
        /// Replaced by a new instance in InitHotkeys, which then attaches VerticalArrowsHandler to
        /// it.
        /// </summary>
        private UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();
        
        /// <summary>
        /// Precondition for the rest of the class: it stores the view, subscribes lambdas and
        /// handlers that this class never removes, and ends by building the hotkeys and the
        /// velocity controller that Update uses. Calling it twice would register every handler
        /// twice.
        /// </summary>
        public void Init(ClashTestPanelView view, PixelPerfectDisabler pixelPerfectDisabler)
        {
            this.view = view;
            ApplicationQuitAndPauseListener.Instance.Event_OnApplicationQuit += OnApplicationQuitHandler;
            ApplicationQuitAndPauseListener.Instance.Event_OnApplicationPause += OnApplicationPauseHandler;
            mainScrollContentHeightObs = new HeightChangeObserver(this.view.MainScroll.content);
            mainScrollContentHeightObs.OnChanged += MainScrollHeightChanged;
            // The list builder reads the same manager list through ElementsHolderCustom, so later
            // SetDirty calls redraw from the current order and contents of that list.
            this.view.ListBuilder.LinkList(new ElementsHolderCustom<ClashTestDataWrapper>(TestsPresenters));
            this.view.ListBuilder.scrollView.onValueChanged.AddListener((vector2) =>
            {
                pixelPerfectDisabler.DisablePixelPerfectTemporarily();
            });
            this.view.AddScroll.onValueChanged.AddListener(values =>
            {
                // Compares the new position with the cached one, so only a real move of the
                // additional-column scroll triggers the pixel-perfect disabling.
                if (cachedScrollPosition != values)
                {
                    cachedScrollPosition = values;
                    pixelPerfectDisabler.DisablePixelPerfectTemporarily();
                }
               
            });
            this.view.HeadersBuilder.LinkHeadersList(headersPresenters);
            
            this.view.UnselectAllClickArea.onClick.AddListener(() =>
            {
                ClearSelection(true);
            });
            this.view.NoWhereRightClickArea.onRightClick += NoWhereRightClickedHandler;
            // Only the new project is passed on; LoadedProjectChangeHandler acts only when it is
            // null.
            LoadedProject.OnProjectWasChanged += (was, now) => LoadedProjectChangeHandler(now);
            this.view.HeadersBuilder.OnSortByNameRequested +=  StartSortByName;
            this.view.HeadersBuilder.OnMainHeaderWidthChanged +=  HeadersBuilder_MainHeaderWidthChangeHandler;
            this.view.HeadersBuilder.OnAddHeadersContainerWidthChanged += HeadBuilder_AddColumnWidthChangeHandler;
            this.view.HeadersBuilder.OnHeadersChangedOrder += HeaderBuilder_ChangeColumnOrderHandler;
            this.view.HeadersBuilder.OnHeaderIsEnableChanged += HeaderBuilder_HeaderIsEnableChangeHandler;
            this.view.HeadersBuilder.OnSelectAllVisibleRequest += SelectAllVisibleRequestHandler;
            this.view.HeadersBuilder.OnUnselectAllVisibleRequest += UnselectAllVisibleRequestHandler;
            // Headers are loaded before MainScrollElement.minWidth is read from MainHeaderWidth.
            // The same width is copied again on each OnMainHeaderWidthChanged.
            LoadHeaders();
            this.view.MainScrollElement.minWidth = this.view.HeadersBuilder.MainHeaderWidth;
            ClashTestsManager.Instance.OnClashTestsLoaded += RefreshPresenters;
            ClashTestsManager.Instance.OnClashTestAdded += AddedClashTestHandler;
            
            InitHotkeys();
            // One controller serves both the main and the additional-column scroll rects, and
            // Update advances it each frame.
            scrollRectVelocityController = new ScrollRectVelocityController(new[] { this.view.MainScroll, this.view.AddScroll });
        }

        /// <summary>
        /// Returns at once while inactive, so height polling, width checks, selection refreshes,
        /// velocity updates and OnTick all pause. A dirty selection stays dirty until the panel is
        /// active again.
        /// </summary>
        public void Update()
        {
            if(!isActive) 
                return;
            mainScrollContentHeightObs.Tick();
            if (prevAddHeaderContentWidth != this.view.HeadersBuilder.AddHeaderContentWidth)
            {
                prevAddHeaderContentWidth = this.view.HeadersBuilder.AddHeaderContentWidth;
                RefreshAddViewContentSize();
            }

            // The flag is cleared before RefreshSelection runs.
            if (isSelectionDirty)
            {
                isSelectionDirty = false;
                RefreshSelection();
            }
            
            scrollRectVelocityController.Update();
            OnTick?.Invoke();
        }

        /// <summary>
        /// Builds a new context, with three new object pools, on every call; elements are never
        /// shared between pools of different contexts.
        /// </summary>
        public ClashTestDataWrapper.Context GetClashTestContext()
        {
            var context = new ClashTestDataWrapper.Context();

            // The headersPresenters list object itself is passed. RefreshHeaderPresenters clears
            // and refills that same object, so a context sees later header rebuilds.
            context.Headers = headersPresenters;

            context.MainRowPrefab = view.MainRowPrefab;
            context.AddRowElementPrefab = view.AddRowElementPrefab;
            context.ButtonRowPrefab = view.ButtonRowPrefab;

            context.MainRowParent = this.view.MainScroll.content;
            context.AddRowParent = this.view.AddRowsParent;
            context.ButtonRowParent = this.view.ButtonsOpenScroll.content;

            var mainCreate = new Func<MainRowElement>(MainRowCreateFunc);
            var mainDestroy = new Action<MainRowElement>(MainRowActionOnDestroy);
            
            
            var clashTestCreate = new Func<ClashTestRowElement>(ClashTestRowCreateFunc);
            var clashTestDestroy = new Action<ClashTestRowElement>(ClashTestRowActionOnDestroy);
            
            var btnCreate = new Func<ButtonOpenElement>(ButtonOpenCreateFunc);
            var btnDestroy = new Action<ButtonOpenElement>(ButtonOpenActionOnDestroy);
            

            // Each pool instantiates elements under the matching scroll parent on demand.
            // collectionCheck makes releasing an element that is already in the pool throw. Once
            // 10000 idle elements are held, further released ones go to the destroy action instead
            // of being kept.
            context.mainRowElementPool = new UnityEngine.Pool.ObjectPool<MainRowElement>(mainCreate,
                actionOnRelease: MainRowActionOnRelease, actionOnDestroy: mainDestroy,
                collectionCheck: true, defaultCapacity: 30, maxSize: 10000);

            context.clashTestRowElementPool = new UnityEngine.Pool.ObjectPool<ClashTestRowElement>(clashTestCreate,
                actionOnRelease: ClashTestRowActionOnRelease, actionOnDestroy: clashTestDestroy,
                collectionCheck: true, defaultCapacity: 30, maxSize: 10000);

            context.buttonOpenElementPool = new UnityEngine.Pool.ObjectPool<ButtonOpenElement>(btnCreate,
                actionOnRelease: ButtonOpenActionOnRelease, actionOnDestroy: btnDestroy,
                collectionCheck: true, defaultCapacity: 30, maxSize: 10000);


            return context;
        }

        /// <summary>
        /// Release only moves the element to y = ViewVoidPosition; it stays active and keeps its
        /// parent.
        /// </summary>
        private static void MainRowActionOnRelease(MainRowElement obj)
        {
            obj.SetPosition(0, ViewVoidPosition);
        }
        private static void ClashTestRowActionOnRelease(ClashTestRowElement obj)
        {
            obj.SetPosition(0, ViewVoidPosition);
        }

        private static void ButtonOpenActionOnRelease(ButtonOpenElement obj)
        {
            obj.SetPosition(0, ViewVoidPosition);
        }

        /// <summary>
        /// Called by the pool when a released element exceeds maxSize or the pool is cleared, and
        /// destroys the whole GameObject.
        /// </summary>
        private static void MainRowActionOnDestroy(MainRowElement obj)
        {
            UnityEngine.Object.Destroy(obj.gameObject);
        }
        private static void ClashTestRowActionOnDestroy(ClashTestRowElement obj)
        {
            UnityEngine.Object.Destroy(obj.gameObject);
        }
        private static void ButtonOpenActionOnDestroy(ButtonOpenElement obj)
        {
            UnityEngine.Object.Destroy(obj.gameObject);
        }
        /// <summary>
        /// The create functions use the same prefabs and parents that GetClashTestContext also
        /// stores in the context.
        /// </summary>
        private ButtonOpenElement ButtonOpenCreateFunc()
        {
            return UnityEngine.Object.Instantiate(view.ButtonRowPrefab, view.ButtonsOpenScroll.content);
        }

        private ClashTestRowElement ClashTestRowCreateFunc()
        {
            return UnityEngine.Object.Instantiate(view.AddRowElementPrefab, view.AddRowsParent);
        }

        private MainRowElement MainRowCreateFunc()
        {
            return UnityEngine.Object.Instantiate(view.MainRowPrefab, view.MainScroll.content);
        }


        /// <summary>
        /// Column data is saved on quit, and also when the app pauses, so header changes persist.
        /// </summary>
        public void OnApplicationQuitHandler()
        {
            TryToSaveHeadersData();
        }

        /// <summary>
        /// Only entering pause saves; resuming passes false and does nothing.
        /// </summary>
        public void OnApplicationPauseHandler(bool pause)
        {
            if (pause)
            {
                TryToSaveHeadersData();
            }
        }

        /// <summary>
        /// After a filter pass the list is redrawn and the selection recounted, since countSelected
        /// and the header toggle depend on which rows are unfiltered.
        /// </summary>
        public void HandleEndFiltering()
        {
            SetListBuilderDirty();
            SetIsSelectionDirty();
        }

        /// <summary>
        /// Scans the whole list, so it also returns selected rows that are currently filtered out,
        /// unlike GetEnumerationOfAllSelectedAndVisiblePresenters.
        /// </summary>
        public List<ClashTestDataWrapper> GetSelectedClashTests()
        {
            var list = new List<ClashTestDataWrapper>();
            for (int i = 0; i < TestsPresenters.Count; i++)
            {
                if (TestsPresenters[i].IsSelected)
                {
                    list.Add(TestsPresenters[i]);
                }
            }
            return list;
        }

        public void ClashTestAdminRightsChangedHandler()
        {
            foreach (var clashTest in ClashTestsManager.Instance.ClashTests)
            {
                clashTest.RefreshAccessState();
            }
        }

        /// <summary>
        /// Finds the list entry by Data.GUID and returns without work if it is not present. Each
        /// flag set in field is checked on its own, so several refreshes can run for one call.
        /// Example: field = Name | Editors runs RefreshName and then refreshes the Access column.
        /// </summary>
        public void ClashTestChangedHandler(ClashTestDataWrapper data, ClashTestsManager.eClashTestChangedField field, ClashTestsManager.eChangeFieldSource source)
        {
            var foundPresenter = TestsPresenters.Find(p => p.Data.GUID == data.GUID);
            if(foundPresenter == null) return;
            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.Other) ||
                field.HasFlag(ClashTestsManager.eClashTestChangedField.ResultState))
            {
                foundPresenter.RefreshVisual();
            }

            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.IssueStats))
            {
                foundPresenter.RefreshColumnVisual(eHeaderType.Issues);
            }

            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.ClashStats))
            {
                foundPresenter.RefreshClashStatsView();
            }
            
            // A lock change also marks the selection dirty, so the count and the header toggle are
            // recomputed on the next Update.
            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
            {
                foundPresenter.RefreshColumnVisual(eHeaderType.Access);
                foundPresenter.RefreshColumnVisual(eHeaderType.CreatedBy);
                foundPresenter.RefreshColumnVisual(eHeaderType.CreatedAt);
                SetIsSelectionDirty();
            }

            // Visibility is read again from the manager; a hidden test releases its view, and the
            // list builder is marked dirty in either case.
            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible))
            {
                var visible = ClashTestsManager.Instance.IsVisible(data);
                data.SetIsVisible(visible);
                if (!visible)
                {
                    data.Release();
                }


                view.ListBuilder.SetDirty();
            }

            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.LastITSyncResultState))
            {
                data.RefreshColumnVisual(eHeaderType.ITSync);
            }

            // LastITSyncResultState also enters this branch, so either flag refreshes both
            // SyncWithIT columns.
            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.SyncITAt) ||
                       field.HasFlag(ClashTestsManager.eClashTestChangedField.LastITSyncResultState))
            {
                data.RefreshColumnVisual(eHeaderType.SyncWithITAt);
                data.RefreshColumnVisual(eHeaderType.SyncWithITBy);
            }

            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.Customization))
            {
                foundPresenter.RefreshCustomizationView();
            }

            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.Name))
            {
                foundPresenter.RefreshName();
            }

            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.Editors))
            {
                foundPresenter.RefreshColumnVisual(eHeaderType.Access);
            }
            if (field.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocal))
            {
                foundPresenter.RefreshColumnVisual(eHeaderType.ITSync);
            }
        }

        public IGestureHandler GetGestureHandler()
        {
            return toggleableGestureHandler;
        }
        public IGestureHandler GetGestureBlockers()
        {
            return this.view.GestureBlockers;
        }
        /// <summary>
        /// Runs on OnClashTestsLoaded and subscribes click handlers on every wrapper in the list.
        /// Running it again on the same wrapper objects adds the handlers a second time.
        /// </summary>
        public void RefreshPresenters()
        {
            SetIsSelectionDirty();
            foreach (var clashTest in TestsPresenters)
            {
                SubscribeForClashTest(clashTest);
            }
            view.ListBuilder.SetDirty();
        }
        public void SetListBuilderDirty()
        {
            view.ListBuilder.SetDirty();
        }

        /// <summary>
        /// Deactivating releases the view of every test in the list. Activating resizes the
        /// additional-column content, because Update skipped its width checks while inactive.
        /// </summary>
        public void SetIsActive(bool value)
        {
            view.ListBuilder.IsActive = value;
            view.HeadersBuilder.SetIsActive(value);
            toggleableGestureHandler.IsActive = value;
            isActive = value;
            if (value)
            {
                RefreshAddViewContentSize();
            }
            else
            {
                foreach (var clashTest in TestsPresenters)
                {
                    clashTest.Release();
                }
            }
        }

        /// <summary>
        /// Copies the main content height to the additional-column and open-button scroll contents
        /// and keeps their widths, so all three scroll areas have the same height.
        /// </summary>
        private void MainScrollHeightChanged()
        {
            var scrollable = view.MainScroll.content.rect.height;
            view.AddScroll.content.sizeDelta = new Vector2(view.AddScroll.content.sizeDelta.x, scrollable);
            view.ButtonsOpenScroll.content.sizeDelta = new Vector2(view.ButtonsOpenScroll.content.sizeDelta.x, scrollable);
        }

        /// <summary>
        /// With no project loaded the anchor is reset to -1; ShiftSelection clamps it to 0, and
        /// VerticalArrowsHandler treats it as no anchor.
        /// </summary>
        private void LoadedProjectChangeHandler(Project to)
        {
            if (to == null)
            {
                pivotIndex = -1;
                SetIsSelectionDirty();
            }
        }

        public void SetIsSelectionDirty()
        {
            isSelectionDirty = true;
        }

        /// <summary>
        /// Runs as a coroutine on the view, since this class cannot start coroutines itself.
        /// </summary>
        public void ScrollTo(ClashTestDataWrapper clashTest)
        {
            this.view.StartCoroutine(ScrollToClashCrt(clashTest));
        }

        /// <summary>
        /// Waits one frame, then adds up the heights of the visible rows before the target to get
        /// its top y. A row above the viewport becomes the new top; a row at or below the viewport
        /// bottom is scrolled so its bottom meets the viewport bottom. Example: viewport 300,
        /// offset 0, rows 40 high, tenth row: currentHeight 360 &gt;= 300, new offset 360 - (300 -
        /// 40) = 100.
        /// </summary>
        private IEnumerator ScrollToClashCrt(ClashTestDataWrapper target)
        {
            yield return null;
            var topOffset = view.MainScroll.TopOffset();
            var scrollBottom = topOffset + view.MainScroll.viewport.rect.height;
            var currentHeight = 0f;
            foreach (var clashTest in GetEnumerationOfAllVisiblePresenters())
            {
                if (clashTest.GUID.Equals(target.GUID))
                {
                    if (topOffset > currentHeight)
                    {
                        view.MainScroll.SetTopOffset(currentHeight);
                        view.AddScroll.SetTopOffset(currentHeight);
                    }
                    else if (scrollBottom <= currentHeight)
                    {
                        currentHeight -= (view.MainScroll.viewport.rect.height - clashTest.height);
                        view.MainScroll.SetTopOffset(currentHeight);
                        view.AddScroll.SetTopOffset(currentHeight);
                    }

                    yield break;
                }
                currentHeight += clashTest.height;
            }
        }

        /// <summary>
        /// Right-clicking empty space clears the selection before asking for the context menu, so
        /// the menu opens with nothing selected.
        /// </summary>
        private void NoWhereRightClickedHandler()
        {
            OnInteracted?.Invoke();
            ClearSelection(true);
            OnOpenContextMenuRequested?.Invoke();
        }

        public void AddedClashTestHandler(ClashTestDataWrapper clashTest)
        {
            SubscribeForClashTest(clashTest);
            SetListBuilderDirty();
        }

        /// <summary>
        /// Each lambda captures its wrapper, so handlers always receive the row that raised the
        /// event.
        /// </summary>
        private void SubscribeForClashTest(ClashTestDataWrapper clashTest)
        {
            clashTest.OnClick += () => PresenterClickHandler(clashTest);
            clashTest.OnToggleClick += () => Presenter_ToggleClickHandler(clashTest);
            clashTest.OnOpenButtonClicked += () => Presenter_ButtonClickHandler(clashTest);
            clashTest.OnRightClicked += () => Presenter_RightClickedHandler(clashTest);
            clashTest.OnDoubleClicked += () => Presenter_DoubleClickedHandler(clashTest);
        }

        /// <summary>
        /// An unselected row becomes the only selection, while a row that is already selected keeps
        /// any existing multi-selection; either way that row is then opened.
        /// </summary>
        private void Presenter_DoubleClickedHandler(ClashTestDataWrapper presenter)
        {
            OnInteracted?.Invoke();
            if (!presenter.IsSelected)
            {
                ClearSelection(false);
                ToggleIsSelected(presenter, true, true);
            }

            OnOpenClashTestRequested?.Invoke(presenter);
        }

        /// <summary>
        /// Same rule as double-click, so the context menu acts on a multi-selection the user
        /// right-clicked inside.
        /// </summary>
        private void Presenter_RightClickedHandler(ClashTestDataWrapper presenter)
        {
            OnInteracted?.Invoke();
            if (!presenter.IsSelected)
            {
                ClearSelection(false);
                ToggleIsSelected(presenter, true, true);
            }

            OnOpenContextMenuRequested?.Invoke();
        }

        /// <summary>
        /// The row checkbox never clears other rows. With shift it applies a range from the anchor
        /// without moving it; otherwise it flips this row and makes it the anchor.
        /// </summary>
        private void Presenter_ToggleClickHandler(ClashTestDataWrapper presenter)
        {
            OnInteracted?.Invoke();
            if (InputHelper.IsAnyShiftPressed)
            {
                ShiftSelection(presenter, true);
            }
            else
            {
                ToggleIsSelected(presenter, true);
                pivotIndex = TestsPresenters.IndexOf(presenter);
            }
        }
        private void Presenter_ButtonClickHandler(ClashTestDataWrapper data)
        {
            OnInteracted?.Invoke();
            OnOpenClashTestRequested?.Invoke(data);
        }

        /// <summary>
        /// Clears all rows, including filtered ones, and selects only this one. pivotIndex is not
        /// changed here.
        /// </summary>
        public void SelectClashTest(ClashTestDataWrapper presenter)
        {
            ClearSelection(false);
            ToggleIsSelected(presenter, true, true);
        }

        /// <summary>
        /// Loops over the panel list, not the argument, so rows are selected in list order and
        /// entries missing from the list are ignored. List.Contains makes the cost grow with the
        /// size of both lists.
        /// </summary>
        public void SelectClashTests(List<ClashTestDataWrapper> clashTests)
        {
            ClearSelection(false);
            foreach (var clashTest in TestsPresenters)
            {
                if (clashTests.Contains(clashTest))
                {
                    ToggleIsSelected(clashTest, false, true);
                }
            }

            SetIsSelectionDirty();
        }
        /// <summary>
        /// A plain click clears the selection, selects the row, since clearing left it unselected,
        /// and makes it the anchor. Ctrl keeps the others and flips this row. Shift alone clears
        /// and then selects the range from the anchor. Shift with ctrl applies the range on top of
        /// the current selection.
        /// </summary>
        private void PresenterClickHandler(ClashTestDataWrapper presenter)
        {
            OnInteracted?.Invoke();
            bool ctrl = InputHelper.IsAnyControlPressed;
            bool shift = InputHelper.IsAnyShiftPressed;
            if (!ctrl)
            {
                ClearSelection(false);
            }
            if (shift)
            {
                ShiftSelection(presenter, ctrl);
            }
            else
            {
                ToggleIsSelected(presenter, true);
                pivotIndex = TestsPresenters.IndexOf(presenter);
            }
        }
        /// <summary>
        /// Every row from the anchor to the clicked row, both included and filtered rows too, gets
        /// the opposite of the clicked row's state before the call. Example: anchor 2, clicking
        /// unselected row 5 selects rows 2 to 5. An anchor of -1, or a row not found, is clamped to
        /// 0. The anchor itself is not moved, so further shift-clicks extend from the same row.
        /// </summary>
        private void ShiftSelection(ClashTestDataWrapper presenter, bool isCtrl)
        {
            bool pivotIndexValue = !presenter.IsSelected;
            
            pivotIndex = Mathf.Max(0, pivotIndex);
            
            var downIndex = TestsPresenters.IndexOf(presenter);
            downIndex = Mathf.Max(0, downIndex);

            var min = Mathf.Min(pivotIndex, downIndex);
            var max = Mathf.Max(pivotIndex, downIndex);
            for (int i = min; i <= max; i++)
            {
                ToggleIsSelected(TestsPresenters[i], false, pivotIndexValue);
            }

            SetIsSelectionDirty();
        }
        /// <summary>
        /// Flips the current state of the row.
        /// </summary>
        private void ToggleIsSelected(ClashTestDataWrapper presenter, bool refreshSelection)
        {
            ToggleIsSelected(presenter, refreshSelection, !presenter.IsSelected);
        }
        private void ToggleIsSelected(ClashTestDataWrapper presenter, bool refreshSelection, bool value)
        {
            presenter.SetIsSelected(value);
            if (refreshSelection)
            {
                SetIsSelectionDirty();
            }
        }
        /// <summary>
        /// Clears every row, filtered ones included.
        /// </summary>
        private void ClearSelection(bool refreshSelection)
        {
            foreach (var clashTest in TestsPresenters)
            {
                ToggleIsSelected(clashTest, false, false);
            }
            if (refreshSelection)
            {
                SetIsSelectionDirty();
            }
        }
        /// <summary>
        /// Only unfiltered rows are counted. Example: 10 visible rows with 3 selected gives
        /// SomeSelecte. With no visible rows, 0 equals 0 and the first branch gives NoneSelected.
        /// </summary>
        private void RefreshSelection()
        {
            var totalVisibles = 0;
            countSelected = 0;
            foreach (var clashTest in GetEnumerationOfAllVisiblePresenters())
            {
                totalVisibles++;
                if (clashTest.IsSelected) countSelected++;
            }

            var state = MainHeaderBase.eToggleState.NoneSelected;
            if (countSelected == 0)
            {
                state = MainHeaderBase.eToggleState.NoneSelected;
            }
            else if (countSelected < totalVisibles)
            {
                state = MainHeaderBase.eToggleState.SomeSelecte;
            }
            else if (countSelected == totalVisibles)
            {
                state = MainHeaderBase.eToggleState.AllSelected;
            }

            this.view.HeadersBuilder.SetMainSelectionToggleState(state);
            OnSelectionChanged?.Invoke();
        }


        /// <summary>
        /// A list already ordered by natural name order in either direction is reversed; any other
        /// list is sorted ascending. Empty lists, one-item lists and lists of equal names count as
        /// Asc, so they are reversed and reported as Descending.
        /// </summary>
        private void StartSortByName()
        {
            var currentDataOrderedBy = this.IsCurrentDataOrdered(p => p.Name, aux.NaturalOrderComparer.Instance);
            bool ascending = false;
            if (currentDataOrderedBy != eOrderedValue.None)
            {
                // Reverse also flips the relative order of rows with equal names.
                TestsPresenters.Reverse();
                ascending = currentDataOrderedBy == eOrderedValue.Desc;
            }
            else
            {
                // OrderBy is stable and is turned into a new list before Clear, so no entries are
                // lost while the list is refilled.
                var sorted = TestsPresenters.OrderBy(p => p.Name, NaturalOrderComparer.Instance).ToList();
                TestsPresenters.Clear();
                TestsPresenters.AddRange(sorted);
                ascending = true;
            }

            Statistics.AddStat(vim.StatActionType.SortClashTest, new Dictionary<string,string>
                {
                    {"FilterBy", "Name"},
                    {"Direction" ,ascending ? "Ascending" : "Descending"}
                }
            );
            
            // Name sorting saves eHeaderType.EnumLength as the type with a true last argument,
            // while header sorting passes the header's own type and false.
            columnComparer.SaveDefaultSorting(eHeaderType.EnumLength, ascending, true);
            view.ListBuilder.SetDirty();
        }

        /// <summary>
        /// Sets CurrentType on the shared comparer first, because both the order check and the sort
        /// compare whole wrappers through it.
        /// </summary>
        private void StartSortByHeader(ClashTestHeaderPresenter header)
        {
            columnComparer.CurrentType = header.Type;
            var currentDataOrderedBy = this.IsCurrentDataOrdered(test => test, columnComparer);

            // Builds the caption sent with the sort statistic; a type with no case logs an error
            // and sends "UnhandledType".
            string convertHeaderTypeToStatsCaption(eHeaderType type)
            {
                switch (type)
                {
                    case eHeaderType.CDStatus:
                        return "CDStatus";
                    case eHeaderType.ITSync:
                        return "ITSync";
                    case eHeaderType.Access:
                        return "Access";
                    case eHeaderType.Clashes:
                        return "Clashes";
                    case eHeaderType.Groups:
                        return "Groups";
                    case eHeaderType.Clashing:
                        return "Clashing";
                    case eHeaderType.Resolved:
                        return "Resolved";
                    case eHeaderType.NotReviewed:
                        return "NotReviewed";
                    case eHeaderType.New:
                        return "New";
                    case eHeaderType.Issues:
                        return "Issues";
                    case eHeaderType.Stamp:
                        return "StampDefault";
                    case eHeaderType.IssueCustomType:
                        return "CustomType";
                    case eHeaderType.Assignee:
                        return "AssigneeDefault";
                    case eHeaderType.Priority:
                        return "PriorityDefault";
                    case eHeaderType.Deadline:
                        return "DeadlineDefault";
                    case eHeaderType.CreatedAt:
                        return "CreatedDate";
                    case eHeaderType.CreatedBy:
                        return "CreatedBy";
                    case eHeaderType.ClashDetectionAt:
                        return "CDDate";
                    case eHeaderType.ClashDetectionBy:
                        return "DetectedBy";
                    case eHeaderType.SyncWithITAt:
                        return "SyncITDate";
                    case eHeaderType.SyncWithITBy:
                        return "SyncITBy";
                    case eHeaderType.OnHold:
                        return "OnHold";
                    case eHeaderType.Approved:
                        return "Approved";
                    case eHeaderType.Reviewed:
                        return "Reviewed";
                    default:
                        Debug.LogError("Unhandled header type " + type);
                        return "UnhandledType";
                }
            }

            bool ascending = false;
            if (currentDataOrderedBy != eOrderedValue.None)
            {
                TestsPresenters.Reverse();
                ascending = currentDataOrderedBy == eOrderedValue.Desc;
            }
            else
            {
                var sorted = TestsPresenters.OrderBy(p => p, columnComparer).ToList();
                TestsPresenters.Clear();
                TestsPresenters.AddRange(sorted);
                ascending = true;
            }
            
            columnComparer.SaveDefaultSorting(header.Type, ascending, false);
            view.ListBuilder.SetDirty();
            Statistics.AddStat(vim.StatActionType.SortClashTest, new Dictionary<string,string>
            {
                {"FilterBy", convertHeaderTypeToStatsCaption(header.Type)},
                {"Direction" , ascending ? "Ascending" : "Descending"}
            },
            default,
            default);
        }

        private enum eOrderedValue
        {
            None, Asc, Desc
        }

        /// <summary>
        /// Compares each adjacent pair and skips equal pairs; the first unequal pair sets the
        /// direction, and any later pair going the other way gives None. Example: a, b, b, c gives
        /// Asc; c, b, a gives Desc; a, c, b gives None. Lists with fewer than two items, or with
        /// all items equal, give Asc.
        /// </summary>
        private eOrderedValue IsCurrentDataOrdered<T>(Func<ClashTestDataWrapper, T> GetValue, IComparer<T> comparer)
        {
            var ascending = true;
            var isInitial = true;
            var result = true;

            for (int i = 0; i < TestsPresenters.Count - 1; i++)
            {
                var firstValue = GetValue(TestsPresenters[i]);
                var secondValue = GetValue(TestsPresenters[i + 1]);
                var comparedResult = comparer.Compare(firstValue, secondValue);
                if (comparedResult != 0)
                {
                    var isAscending = comparedResult <= -1;
                    if (isInitial)
                    {
                        isInitial = false;
                        ascending = isAscending;
                    }
                    else if (isAscending != ascending)
                    {
                        result = false;
                        break;
                    }
                }
            }

            if (result)
            {
                return ascending ? eOrderedValue.Asc : eOrderedValue.Desc;
            }

            return eOrderedValue.None;
        }
        
        /// <summary>
        /// Casts each integer from 0 through 23 to eHeaderType, orders the types by the Position
        /// stored for each column, and builds the presenters in that order. List.Sort is not
        /// stable, so the order of equal positions is not fixed.
        /// </summary>
        private void LoadHeaders()
        {
            var types = new List<eHeaderType>();
            for (var i = 0; i < 24; i++)
            {
                types.Add((eHeaderType)i);
            }
            
            types.Sort((a, b) =>
            {
                var dataA = ClashTestsColumnsHelper.GetData(a);
                var dataB = ClashTestsColumnsHelper.GetData(b);
                return dataA.Position.CompareTo(dataB.Position);
            });
            
            RefreshHeaderPresenters(types);
        }

        /// <summary>
        /// Old presenters are released before the list is cleared; the same list object is
        /// refilled, which keeps the reference held by the headers builder and contexts valid.
        /// </summary>
        private void RefreshHeaderPresenters(List<eHeaderType> headers)
        {
            headersPresenters.ForEach(h=>h.Release());
            headersPresenters.Clear();
            foreach (var type in headers)
            {
                var columnData = ClashTestsColumnsHelper.GetData(type);
                var headerPresenter = SpawnHeaderPresenter(type, columnData);
                headersPresenters.Add(headerPresenter);
            }
            this.view.HeadersBuilder.RebuildHeaders();
        }
        
        /// <summary>
        /// Each presenter's sort button is bound to a sort by that presenter's own type.
        /// </summary>
        private ClashTestHeaderPresenter SpawnHeaderPresenter(eHeaderType type, ClashTestsColumnsHelper.IColumnData data)
        {
            var presenter = new ClashTestHeaderPresenter(data, type, view.HeadersBuilder.HeaderPrefab);
            presenter.OnSortButtonClicked += () => StartSortByHeader(presenter);
            return presenter;
        }
        
        /// <summary>
        /// Re-lays out the columns of every test in the list, while a column reorder touches only
        /// rows whose view exists.
        /// </summary>
        private void HeadBuilder_AddColumnWidthChangeHandler()
        {
            RefreshAddViewContentSize();
            foreach (var clashTest in TestsPresenters)
            {
                clashTest.RefreshColumnSizeAndPosition();
            }
        }
        
        /// <summary>
        /// Only the width follows the headers; the height is kept, and MainScrollHeightChanged sets
        /// it.
        /// </summary>
        private void RefreshAddViewContentSize()
        {
            this.view.AddScroll.content.sizeDelta = new Vector2(this.view.HeadersBuilder.AddHeaderContentWidth, this.view.AddScroll.content.sizeDelta.y);
        }
        
        
        private void HeadersBuilder_MainHeaderWidthChangeHandler()
        {
            view.MainScrollElement.minWidth = view.HeadersBuilder.MainHeaderWidth;
        }
        private void HeaderBuilder_ChangeColumnOrderHandler()
        {
            TestsPresenters.ForEach(c =>
            {
                if (c.IsViewExist)
                {
                    c.RefreshColumnSizeAndPosition();
                }
            });
        }
        
        /// <summary>
        /// Only visible rows change, so selections on filtered rows are kept.
        /// </summary>
        private void SelectAllVisibleRequestHandler()
        {
            foreach (var clashTest in GetEnumerationOfAllVisiblePresenters())
            {
                ToggleIsSelected(clashTest, false, true);
            }

            SetIsSelectionDirty();
        }
        private void UnselectAllVisibleRequestHandler()
        {
            foreach (var clashTest in GetEnumerationOfAllVisiblePresenters())
            {
                ToggleIsSelected(clashTest, false, false);
            }

            SetIsSelectionDirty();
        }

        /// <summary>
        /// Copies IsEnabled from the stored column data onto each presenter, rebuilds the headers,
        /// and then refreshes the extra columns of visible rows only.
        /// </summary>
        private void HeaderBuilder_HeaderIsEnableChangeHandler()
        {
            foreach (var header in headersPresenters)
            {
                var columnData = ClashTestsColumnsHelper.GetData(header.Type);
                header.IsEnabled = columnData.IsEnabled;
            }

            view.HeadersBuilder.RebuildHeaders();
            foreach (var clashTest in GetEnumerationOfAllVisiblePresenters())
            {
                clashTest.RefreshAddColumnView();
            }
        }

        /// <summary>
        /// A lazy iterator: each enumeration scans the list again and reflects the current filter
        /// state.
        /// </summary>
        public IEnumerable<ClashTestDataWrapper> GetEnumerationOfAllVisiblePresenters()
        {
            foreach (var clashTest in TestsPresenters)
            {
                if (clashTest.isFiltered) continue;
                yield return clashTest;
            }
        }
        public IEnumerable<ClashTestDataWrapper> GetEnumerationOfAllSelectedAndVisiblePresenters()
        {
            foreach (var clashTest in TestsPresenters)
            {
                if (clashTest.isFiltered) continue;
                if (!clashTest.IsSelected) continue;
                yield return clashTest;
            }
        }

        private void TryToSaveHeadersData()
        {
            ClashTestsColumnsHelper.SaveData(headersPresenters);
        }
        /// <summary>
        /// The panel never blocks mouse down.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Click, double-click, wheel, zoom and right-click are consumed whenever the point lies
        /// inside the panel rect.
        /// </summary>
        public bool Click(Vector2 mouse)
        {
            return IsConsume(mouse);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return IsConsume(mouse);
        }

        /// <summary>
        /// A press inside the panel is consumed only if the headers builder also accepts it.
        /// </summary>
        public bool Press(Vector2 mouse)
        {
            var isConsume = IsConsume(mouse);
            if (isConsume)
            {
                isConsume = view.HeadersBuilder.Press(mouse);
            }

            return isConsume;
        }

        /// <summary>
        /// A hover inside the panel is always consumed, and the cursor follows the part of the
        /// header under the mouse; any other consumer value leaves the cursor unchanged.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            bool isConsume = false;
            if (IsConsume(mouse))
            {
                isConsume = true;
                switch (view.HeadersBuilder.GetHoverConsumer(mouse))
                {
                    case eHeaderGestureConsumer.HeaderBody:
                        CursorManager.SetCursor(CursorManager.CURSOR.LINK_SELECT);
                        break;
                    case eHeaderGestureConsumer.HeaderBorder:
                        CursorManager.SetCursor(CursorManager.CURSOR.RESIZE_WE);
                        break;
                    case eHeaderGestureConsumer.None:
                        CursorManager.SetCursor(CursorManager.CURSOR.ARROW);
                        break;
                }
                
            }

            return isConsume;
        }

        /// <summary>
        /// Clears any earlier handler first, so a drag refused by the headers builder leaves Drag
        /// and FinishDrag with nothing to do.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            dragStartHandler = null;
            if (IsConsume(mouseFrom) && view.HeadersBuilder.ConsumeDragStart(mouseFrom))
            {
                dragStartHandler = view.HeadersBuilder;
            }

            return dragStartHandler != null;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            dragStartHandler?.DragHandle(mouseFrom, delta);
        }

        public void FinishDrag()
        {
            dragStartHandler?.DragFinishHandle();
            dragStartHandler = null;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return IsConsume(center);
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return IsConsume(center);
        }

        private bool IsConsume(Vector2 mouse)
        {
            return UnityHelpersShared.RectangleContainsUIPoint(view.RectTransform, mouse);
        }

        /// <summary>
        /// Forwarded whether or not the press began inside the panel.
        /// </summary>
        public void PressUp()
        {
            view.HeadersBuilder.PressUp();
        }

        public bool RightClick(Vector2 mouse)
        { 
            return IsConsume(mouse);
        }
        
        /// <summary>
        /// Ctrl+A (A with LeftControl, as passed to HotKeyConfig) runs SelectAll, and Return opens
        /// the selected test; the up and down arrows go through verticalArrowsConsumer.
        /// </summary>
        private void InitHotkeys()
        {
            triggers = new List<TriggerData>
            {
                new TriggerData(
                    "Select All",
                    SelectAll,
                    new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
                new TriggerData(
                    "Open clash test",
                    OpenSelectedClashTest,
                    KeyCode.Return)
            };
            verticalArrowsConsumer = new UpDownArrowsConsumer();
            verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
        }

        private void OpenSelectedClashTest()
        {
            // Enter opens only when exactly one row is selected. It opens that selected visible row.
            if (countSelected == 1)
            {
                // countSelected comes from the last RefreshSelection, so the selected visible row
                // is looked up again and checked for null.
                var selected = GetEnumerationOfAllSelectedAndVisiblePresenters().FirstOrDefault();
                if (selected != null)
                {
                    OnOpenClashTestRequested?.Invoke(selected);
                }
            }
        }
        /// <summary>
        /// Clears every row, filtered ones too, before selecting all visible rows, unlike
        /// SelectAllVisibleRequestHandler, which keeps the other selections.
        /// </summary>
        private void SelectAll()
        {
            ClearSelection(false);
            foreach (var clashTest in GetEnumerationOfAllVisiblePresenters())
            {
                ToggleIsSelected(clashTest, false, true);
            }

            SetIsSelectionDirty();
        }

        /// <summary>
        /// Works in positions among visible rows: the anchor's list index becomes its visible
        /// position, moves by one, and is converted back. A missing, out-of-range or filtered
        /// anchor starts from -1, so Down picks the first visible row and Up finds nothing.
        /// Example: visible rows at list indices 0, 3, 5 with anchor 3 give position 1; Down gives
        /// position 2, which is list index 5.
        /// </summary>
        private void VerticalArrowsHandler(bool isDown, IReusableData inputData)
        {
            if (TestsPresenters.Count == 0)
            {
                return;
            }
            // This local shadows the field and holds a position among visible rows, not a list
            // index.
            var pivotIndex = -1;
            var enumeration = GetEnumerationOfAllVisiblePresenters();
            
            if (this.pivotIndex >= 0 && this.pivotIndex < TestsPresenters.Count && !TestsPresenters[this.pivotIndex].isFiltered)
            {
                pivotIndex = IndexOf(enumeration, TestsPresenters[this.pivotIndex]);
            }

            pivotIndex += isDown ? 1 : -1;

            var target = GetAt(enumeration, pivotIndex);
            if (target != null)
            {
                this.pivotIndex = TestsPresenters.IndexOf(target);
                SelectClashTest(target);
                ScrollTo(target);
            }
        }

        /// <summary>
        /// Returns null for a negative index or one past the end, which makes the arrow handler
        /// stop at the first and last visible rows.
        /// </summary>
        private ClashTestDataWrapper GetAt(IEnumerable<ClashTestDataWrapper> enumeration, int index)
        {
            var i = 0;
            foreach (var clashTest in enumeration)
            {
                if (i == index) return clashTest;
                i++;
            }

            return null;
        }
        /// <summary>
        /// Compares by reference and returns -1 when the row is not present.
        /// </summary>
        private int IndexOf(IEnumerable<ClashTestDataWrapper> enumeration, ClashTestDataWrapper clashTest)
        {
            var i = 0;
            foreach (var currentClashTest in enumeration)
            {
                if (currentClashTest == clashTest) return i;
                i++;
            }

            return -1;
        }
        
        /// <summary>
        /// The same input data goes first to the arrow consumer and then to the hotkey triggers.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            verticalArrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        /// <summary>
        /// Adds the panel's caption, the arrow bindings and the hotkey triggers to the input log.
        /// </summary>
        public void Fill(Input2Log log)
        {
            log.Add("Clash test panel");
            verticalArrowsConsumer.Fill(log);
            UIHelperShared.Fill(log, triggers, true);
        }
    }
}
