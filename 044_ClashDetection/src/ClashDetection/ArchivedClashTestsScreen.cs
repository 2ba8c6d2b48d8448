/*
 * Drives a screen that lists archived clash tests. It loads them from ClashTestsManager into row
 * presenters and lets the user select rows by clicking with modifier keys, by Ctrl+A and by arrow
 * keys. It then sends the selected tests to be restored. One presenters list is shared by
 * reference with the list builder and the search component, so it is only cleared and refilled,
 * never replaced. Rows are split into a main name column and a horizontally scrolling block of
 * additional columns, and observers plus the resizable header builder keep both parts matched in
 * height and width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using ClashDetection.ArchivedTestsScreen;
using ui6;
using ClashDetection;
using input2;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using UnityEngine.UI;
using ArchivedTestPresenter = ClashDetection.ArchivedTestsScreen.ArchivedTestPresenter;

namespace ClashDetection
{
    public class ArchivedClashTestsScreen : MonoBehaviour, IAdvancedGestureHandler, IToggleConsumer
    {
        [SerializeField]
        private ArchivedClashTestsScreenView view;
        
        private HeaderPresenter mainHeader;
        private List<HeaderPresenter> headers;
        private ArchivedTestPresenter.Context presenterContext;
        private HeightChangeObserver mainScrollContentHeightObs;
        private ResizableColumnBuilder resizableHeadersBuilder = new();
        private List<ArchivedTestPresenter> presenters = new List<ArchivedTestPresenter>();
        private SearchComponent searchComponent;
        /// <summary>
        /// Anchor row for Shift range selection and arrow navigation. It is set after each click,
        /// toggle or arrow move, and dropped whenever the presenters are released.
        /// </summary>
        private ArchivedTestPresenter pivot;
        private WidthChangeObserver addScrollViewportWidthObs;
        private Action onCloseRequested;
        private UpDownArrowsConsumer verticalArrowsConsumer;
        /// <summary>
        /// Hotkey triggers built in InitHotkeys and checked on every Consume call.
        /// </summary>
        private IEnumerable<TriggerData> triggers;

        public bool IsActive { get; private set; }

        private void Awake()
        {
            // The main list's content height is copied onto the additional-columns content, so
            // both scroll views cover the same rows and scroll range.
            mainScrollContentHeightObs = new HeightChangeObserver(view.MainScrollRect.content);
            mainScrollContentHeightObs.OnChanged += () =>
            {
                view.AddScrollRect.content.sizeDelta = new Vector2(
                    view.AddScrollRect.content.sizeDelta.x,
                    view.MainScrollRect.content.sizeDelta.y);
            };

            // When the additional-columns viewport changes width, the column content widths are
            // recomputed so they still fill at least the viewport.
            addScrollViewportWidthObs = new WidthChangeObserver(view.AddScrollRect.viewport);
            addScrollViewportWidthObs.OnChanged += () =>
            {
                RefreshMainAndAddHeadersWidth();
            };

            view.GestureSystem.Refresh(new List<IGestureHandler> { this });

            resizableHeadersBuilder.OnMainHeaderWidthChanged += RefreshMainAndAddHeadersWidth;
            resizableHeadersBuilder.OnHeaderWidthChanged += HeaderChangedWidthHandler;

            // The search component filters the shared presenters list. When a search ends, the
            // list builder is marked dirty so the visible rows are redrawn.
            searchComponent = new SearchComponent(view.Filter, presenters);
            searchComponent.OnSearchingEnded += () =>
            {
                view.ListBuilder.SetDirty();
            };

            // Headers must be built before the context below, which hands the same headers list to
            // every presenter for its column layout.
            BuildHeadersAndHolder();
            SetupListBuilder();
            presenterContext = new ArchivedTestPresenter.Context
            {
                Headers = headers,
                MainViewPrefab = view.ArchiverPresenterMainViewPrefab,
                AddViewPrefab = view.ArchiverPresenterAddViewPrefab,
                AddViewParent = view.PresentersAddViewParent,
            };

            view.ButtonClose.onClick.AddListener(() => { onCloseRequested?.Invoke(); });
            view.ButtonRestore.onClick.AddListener(ButtonRestoreClickHandler);

            InitHotkeys();
            
            aux.LSingleton<Input2>.Instance.RegisterBlocker(this);
        }

        private void Update()
        {
            // The size observers are polled only while the screen is open.
            if (IsActive)
            {
                mainScrollContentHeightObs.Tick();
                addScrollViewportWidthObs.Tick();
            }
        }

        public void Open(Action onCloseRequestHandler)
        {
            // The order matters: old presenters are released before activation, so the
            // asynchronous load fills an empty list. The search filter is reset after the request
            // is sent. The stored callback serves the Close button, Escape and Restore.
            onCloseRequested = onCloseRequestHandler;
            ClearPreviousData();
            SetIsActive(true);
            LoadArchivedTests();
            searchComponent.Clear();
        }

        public void Close()
        {
            ClearPreviousData();
            SetIsActive(false);
        }

        /// <summary>
        /// Releases each presenter and empties the shared list in place, which keeps the reference
        /// held by the list builder and the search component. The pivot is dropped because it would
        /// point to a released row.
        /// </summary>
        private void ClearPreviousData()
        {
            pivot = null;
            
            foreach (var presenter in presenters)
            {
                presenter.Release();
            }
            presenters.Clear();
        }

        /// <summary>
        /// Switches gesture input, list building and canvas rendering together with the flag that
        /// Update checks.
        /// </summary>
        private void SetIsActive(bool value)
        {
            IsActive = value;
            
            view.GestureSystem.SetActive(value);
            view.ListBuilder.IsActive = value;
            view.Canvas.enabled = value;
        }

        private void LoadArchivedTests()
        {
            // Runs while the list is still empty, so its only effect is to disable the Restore
            // button.
            ClearSelection(true);
            // Presenters are spawned inside the callback. A null result spawns none and shows a
            // count of 0 in the caption.
            ClashTestsManager.Instance.RequestGetArchivedTests(listOfData =>
            {
                int countOfTests = 0;
                if (listOfData != null)
                {
                    countOfTests = listOfData.Count;
                    
                    foreach (var data in listOfData)
                    {
                        SpawnPresenter(data);
                    }
                }

                view.ClashTestsCaption.text = string.Format(UserText.ArchivedClashTest_ArchivedClashTests, countOfTests);
            });
        }

        /// <summary>
        /// Each presenter's events are wired to the handlers below with that presenter captured.
        /// The list builder is marked dirty once per added row.
        /// </summary>
        private void SpawnPresenter(ArchivedTestData data)
        {
            var presenter = new ArchivedTestPresenter(data, presenterContext);
            presenter.OnClicked += () => PresenterClickHandler(presenter);
            presenter.OnToggleClicked += () => PresenterToggleClickHandler(presenter);
            
            presenters.Add(presenter);
            view.ListBuilder.SetDirty();
        }

        /// <summary>
        /// Ctrl+Shift flips a range without clearing other rows, and Ctrl alone flips one row.
        /// Shift alone clears first and then applies the range. A plain click clears and then
        /// selects the single row. The pivot is updated after the range is computed, so a Shift
        /// range runs from the previously clicked row.
        /// </summary>
        private void PresenterClickHandler(ArchivedTestPresenter presenter)
        {
            bool isControl = InputHelper.IsAnyControlPressed;
            bool isShift = InputHelper.IsAnyShiftPressed;

            if (isControl)
            {
                if (isShift)
                {
                    ShiftSelection(presenter);
                }
                else
                {
                    ToggleIsPresenterSelected(presenter, false);
                }
            }
            else if (isShift)
            {
                ClearSelection(false);
                ShiftSelection(presenter);
            }
            else
            {
                ClearSelection(false);
                ToggleIsPresenterSelected(presenter, false);
            }

            pivot = presenter;
            
            RefreshSelection();
        }
        
        /// <summary>
        /// Works on visible rows only. Example: a pivot at visible index 5 and a clicked row at 2
        /// give the range 2..5. If all four rows are selected they are all deselected, otherwise
        /// all four become selected. With no pivot its index is -1, so the range starts at the
        /// first visible row. The lazy visible sequence is enumerated several times, so the filter
        /// must not change in between.
        /// </summary>
        private void ShiftSelection(ArchivedTestPresenter presenter)
        {
            var enumOfVisiblePresenters = GetAllVisiblePresenters();
            
            int indexOfPivot = GetIndexOrZero(enumOfVisiblePresenters, pivot);
            int indexOfPresenter = GetIndexOrZero(enumOfVisiblePresenters, presenter);

            int minIndex = Mathf.Min(indexOfPivot, indexOfPresenter);
            int maxIndex = Mathf.Max(indexOfPivot, indexOfPresenter);
                    
            // Step 1: Determine the selection state of all presenters within the range
            bool allSelected = true;
            int index = 0;
            foreach (var p in enumOfVisiblePresenters)
            {
                if (index >= minIndex && index <= maxIndex)
                {
                    if (!p.IsSelected)
                    {
                        allSelected = false;
                        break; // No need to check further if one is not selected
                    }
                }
                
                index++;
            }

            // Step 2: Toggle presenters based on the collective state
            index = 0;
            foreach (var p in enumOfVisiblePresenters)
            {
                if (index >= minIndex && index <= maxIndex)
                {
                    ToggleIsPresenterSelected(p, false, !allSelected);
                }
                
                index++;
            }
        }

        /// <summary>
        /// Returns the presenter's position in the sequence, or -1 when it is null or absent. In
        /// ShiftSelection, Mathf.Min then lets that -1 widen the range down to the first row.
        /// </summary>
        private int GetIndexOrZero(IEnumerable<ArchivedTestPresenter> enumOfPresenters, ArchivedTestPresenter presenter)
        {
            if (presenter == null) return -1;
            
            int index = 0;
            // ReSharper disable once PossibleMultipleEnumeration
            foreach (var p in enumOfPresenters)
            {
                if (p == presenter)
                {
                    return index;
                }
                
                index++;
            }

            return -1;
        }

        /// <summary>
        /// A click on a row's toggle never clears other rows: with Shift it applies the range from
        /// the pivot, otherwise only this row flips.
        /// </summary>
        private void PresenterToggleClickHandler(ArchivedTestPresenter presenter)
        {
            if (InputHelper.IsAnyShiftPressed)
            {
                ShiftSelection(presenter);
                RefreshSelection();
            }
            else
            {
                ToggleIsPresenterSelected(presenter, true);
            }

            pivot = presenter;
        }

        private void SetupListBuilder()
        {
            // The holder wraps the shared presenters list itself, so rows added or cleared later
            // are picked up after SetDirty.
            var holder = new ElementsHolderCustom<ArchivedTestsScreen.ArchivedTestPresenter>(presenters);
            view.ListBuilder.LinkList(holder);
        }

        private void BuildHeadersAndHolder()
        {
            // The name header is kept apart as the main column. The other eight form the
            // additional columns in this order, and the same list reaches every presenter through
            // the context.
            mainHeader = new HeaderPresenter(view.NameHeader, HeaderPresenter.eHeaderType.Name);
            
            headers = new List<HeaderPresenter>
            {
                new (view.NumberHeader, HeaderPresenter.eHeaderType.Number),
                new (view.DeletedAtHeader, HeaderPresenter.eHeaderType.DeletedAt),
                new (view.DeletedByHeader, HeaderPresenter.eHeaderType.DeletedBy),
                new (view.CreatedAtHeader, HeaderPresenter.eHeaderType.CreatedAt),
                new (view.CreatedByHeader, HeaderPresenter.eHeaderType.CreatedBy),
                new (view.TotalClashesHeader, HeaderPresenter.eHeaderType.TotalClashes),
                new (view.ClashGroupsHeader, HeaderPresenter.eHeaderType.ClashGroups),
                new (view.IssuesHeader, HeaderPresenter.eHeaderType.Issues)
            };
            
            var holder = new HeadersHolder(headers);
            resizableHeadersBuilder.LinkHeaders(mainHeader, holder);
        }

        private void HeaderChangedWidthHandler()
        {
            // After any column resize, the additional content width and every row's column
            // positions are recomputed.
            RefreshAdditionalColumnsViewWidth();

            foreach (var presenter in presenters)
            {
                presenter.RefreshColumnsSizeAndPosition();
            }
        }
        
        private void RefreshMainAndAddHeadersWidth()
        {
            // The main scroll area is made exactly as wide as the name header, and then the
            // additional block is resized.
            view.MainScrollLayoutElement.preferredWidth = mainHeader.Width;
            RefreshAdditionalColumnsViewWidth();
        }

        private void RefreshAdditionalColumnsViewWidth()
        {
            // Sums the widths of all headers except the main one and widens both the row content
            // and the header strip to at least the viewport width. Example: columns totalling 600
            // in an 800-wide viewport give content 800, with nothing to scroll; a total of 1000
            // gives 1000 and scrolls horizontally.
            float sumWidth = 0;
            foreach (var h in headers)
            {
                if (h.Type != mainHeader.Type)
                {
                    sumWidth += h.Width;
                }
            }
            
            var viewport = view.AddScrollRect.viewport;
            float viewportWidth = viewport.rect.width;
            view.AddScrollRect.content.sizeDelta = 
                new Vector2(Mathf.Max(sumWidth, viewportWidth), view.AddScrollRect.content.rect.height);
            view.AddHeadersHorizontalScrollRect.content.sizeDelta = 
                new Vector2(Mathf.Max(sumWidth, viewportWidth), view.AddHeadersHorizontalScrollRect.content.sizeDelta.y);
        }

        /// <summary>
        /// Lazy: each enumeration rechecks IsSelected on the presenters present at that moment,
        /// including rows hidden by the filter.
        /// </summary>
        private IEnumerable<ArchivedTestPresenter> GetAllSelectedTests()
        {
            foreach (var presenter in presenters)
            {
                if (presenter.IsSelected)
                {
                    yield return presenter;
                }
            }
        }

        /// <summary>
        /// Visible rows are those whose isFiltered flag is false. This sequence is also lazy.
        /// </summary>
        private IEnumerable<ArchivedTestPresenter> GetAllVisiblePresenters()
        {
            foreach (var presenter in presenters)
            {
                if (!presenter.isFiltered)
                {
                    yield return presenter;
                }
            }
        }

        /// <summary>
        /// With nothing selected the click does nothing. The selected tests are copied into a list
        /// before the close callback runs, because a close that goes through Close releases and
        /// clears the presenters this lazy query reads. The restore request is sent after the
        /// screen closes, and its message reports how many tests were requested.
        /// </summary>
        private void ButtonRestoreClickHandler()
        {
            var allSelected = GetAllSelectedTests();
            if (allSelected.Any())
            {
                Statistics.AddStat(vim.StatActionType.ClashTestRestoreScreen_RestoreButton_Clicked);
                
                var listOfSelected = allSelected
                    .Select(d => d.Data.ClashTest)
                    .ToList();

                onCloseRequested?.Invoke();
                ClashTestsManager.Instance.RequestRestoreArchivedTests(
                    listOfSelected,
                    result => { AfterRestoringAction(result, listOfSelected.Count); });
                
                return;
            }
        }

        /// <summary>
        /// Only a successful result shows a message; other results show nothing here.
        /// </summary>
        private static void AfterRestoringAction(ResultInfo result, int countOfSelected)
        {
            if (result.IsOk)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(
                    string.Format(UserText.ArchivedClashTest_AfterRestoringMessage, countOfSelected));
            }
        }

        private void ToggleIsPresenterSelected(ArchivedTestPresenter presenter, bool refreshSelection)
        {
            ToggleIsPresenterSelected(presenter, refreshSelection, !presenter.IsSelected);
        }

        private void ToggleIsPresenterSelected(ArchivedTestPresenter presenter, bool refreshSelection, bool isSelected)
        {
            presenter.SetIsSelected(isSelected);

            if (refreshSelection)
            {
                RefreshSelection();
            }
        }

        /// <summary>
        /// Deselects every presenter, including rows hidden by the filter.
        /// </summary>
        private void ClearSelection(bool refreshSelection)
        {
            foreach (var presenter in presenters)
            {
                presenter.SetIsSelected(false);
            }
            
            if (refreshSelection)
            {
                RefreshSelection();
            }
        }

        /// <summary>
        /// Restore is enabled only while at least one presenter, visible or hidden, is selected.
        /// </summary>
        private void RefreshSelection()
        {
            var anySelected = GetAllSelectedTests().Any();
            view.ButtonRestore.interactable = anySelected;
        }

        #region Gesture

        /// <summary>
        /// These gesture members return false or do nothing. Only hover and dragging are used, and
        /// only for resizing columns.
        /// </summary>
        public void PressUp() { }
        public bool RightClick(Vector2 mouse) { return false; }
        public bool BlockMouseDown(Vector2 mouse) { return false; }
        public bool Click(Vector2 mouse) { return false; }
        public bool DoubleClick(Vector2 mouse) { return false; }
        public bool Press(Vector2 mouse) { return false; }

        /// <summary>
        /// Returns whether the resizable header builder claims the pointer. It sets the RotateZ
        /// cursor when it does and the Pan cursor otherwise.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            var r = resizableHeadersBuilder.ConsumeHover(mouse);
            if (r)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.RotateZ);
                return r;
            }

            CursorManager.SetCursor(CursorManager.CURSOR.Pan);
            return r;
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            // A drag is accepted only when the resizable header builder claims its start point.
            // Drag and FinishDrag then forward to that builder.
            return resizableHeadersBuilder.ConsumeDragStart(mouseFrom);
        }
        
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            resizableHeadersBuilder.ConsumeDrag(mouseFrom);
        }
        
        public void FinishDrag()
        {
            resizableHeadersBuilder.ConsumeDragEnd();
        }

        public bool Wheel(Vector2 center, float value) { return false; }

        public bool ZoomGesture(Vector2 center, float value) { return false; } 

        #endregion

        #region Hotkeys

        private void InitHotkeys()
        {
            // Ctrl+A selects all visible rows, and Escape and Return are tied to the Close and
            // Restore buttons. The up and down arrows are handled separately by the arrow
            // consumer.
            triggers = new List<TriggerData>
            {
                new TriggerData(
                    "Select all", SelectAllTriggerHandler,
                    new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)),

                UIHelperShared.Generate(view.ButtonClose, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                UIHelperShared.Generate(view.ButtonRestore, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };
            
            verticalArrowsConsumer = new UpDownArrowsConsumer();
            verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
        }

        /// <summary>
        /// Clears every row, including filtered ones, and then selects only the visible rows, so
        /// hidden rows never stay selected after Ctrl+A.
        /// </summary>
        private void SelectAllTriggerHandler()
        {
            var enumOfVisiblePresenters = GetAllVisiblePresenters();
            ClearSelection(false);
            
            foreach (var p in enumOfVisiblePresenters)
            {
                ToggleIsPresenterSelected(p, false, true);
            }
            
            RefreshSelection();
        }

        /// <summary>
        /// Moves a single selection among the visible rows. With no pivot the first visible row is
        /// chosen; otherwise ClashHelperShared picks the row after or before the pivot. The chosen
        /// row becomes the pivot and is focused in the list. With no visible rows nothing changes.
        /// </summary>
        private void VerticalArrowHandler(bool isDown, IReusableData inputData)
        {
            var visiblePresenters = GetAllVisiblePresenters();

            ArchivedTestPresenter toSelect = null;
            if (pivot == null)
            {
                // if pivot is null, will take first presenter
                toSelect = visiblePresenters.FirstOrDefault();
            }
            else
            {
                if (isDown)
                {
                    toSelect = ClashHelperShared.FindNextOrFirst(visiblePresenters, pivot);
                }
                else
                {
                    toSelect = ClashHelperShared.FindPreviousOrFirst(visiblePresenters, pivot);
                }
            }

            if (toSelect != null)
            {
                ClearSelection(false);
                ToggleIsPresenterSelected(toSelect, true, true);
                pivot = toSelect;
                view.ListBuilder.FocusOnElem(toSelect, 0.0f, false, false, false);
            }
        }

        public void Consume(IReusableData inputData)
        {
            // Arrow keys are offered first, and then the hotkey triggers.
            verticalArrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }
        
        public void Fill(Input2Log log)
        {
            log.Add("Clash test revisions screen");
        }

        #endregion

        /// <summary>
        /// Exposes the additional headers to the resizable column builder by index.
        /// </summary>
        public class HeadersHolder : ResizableColumnBuilder.IHeadersHolder
        {
            private readonly List<HeaderPresenter> headers;
            
            public int Count => headers?.Count ?? 0;

            public HeadersHolder(List<HeaderPresenter> headers)
            {
                this.headers = headers;
            }

            public ResizableColumnBuilder.IHeader Get(int index)
            {
                // An empty or null list gives null.
                if (Count == 0) return null;
                
                // Out-of-range indices are clamped. With eight headers, index 10 returns the last
                // header and -1 returns the first.
                index = Mathf.Clamp(index, 0, headers.Count - 1);
                return headers[index];
            }
        }
    }
}
