/*
 * Generic table logic shared by the cloud-specific galleries. It owns the row presenters, keeps
 * them sorted with the comparer, tracks a single current selection, forwards multiselect requests
 * and handles the arrow, Home, End, Page Up/Down and Enter hotkeys. Subclasses only turn models
 * into row presenters in CreatePresentersFor; AddItems then wires each row's events to the
 * handlers here, re-sorts the rows and sets their widths. SetView binds a MainGalleryTableView,
 * and replacing or clearing a bound view drops all rows and the selection. Multiselect state is
 * not changed here: OnMultiSelectItemsRequested asks the listener for a change, and the resulting
 * state comes back through RefreshMultiOperations.
 */
using System;
using System.Collections.Generic;
using aux;
using cde.multioperations;
using input2;

namespace cde.maingallery
{
    /// <summary>
    /// Generic table presenter to be inherited by different cloud apps.
    /// </summary>
    public abstract class MainGalleryTablePresenter<DATA, PRESENTER> : IMainGalleryTablePresenter, IToggleConsumer, IConsumer
        where DATA : class, IMainGalleryItemModel
        where PRESENTER : MainGalleryRowPresenter<DATA>
    {
        public event Action OnOpenSelectedItemRequested;
        public event Action OnItemsCountChanged;
        public event Action OnSelectedItemChanged;
        public event Action<List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;

        public int ItemsCount => presenters.Count;
        public IMainGalleryItemModel SelectedItem => selection.current?.Data;

        /// <summary>
        /// Holds the current row. A true result from Set is treated as a change of selection, and
        /// that is what gates OnSelectedItemChanged.
        /// </summary>
        private readonly ui6.SelectionHolder<PRESENTER> selection = new();
        /// <summary>
        /// Every row in sorted order. The view is given a holder built on this list, so a re-sort
        /// is followed by SetListDirty.
        /// </summary>
        private readonly List<PRESENTER> presenters = new List<PRESENTER>();

        private IComparer<DATA> comparer;
        /// <summary>
        /// Anchor for Shift range toggling. It is set by selection and multiselect actions and
        /// cleared when the view is replaced.
        /// </summary>
        private PRESENTER lastInteractedElement;
        private MainGalleryTableView view;
        private UpDownArrowsConsumer arrowsConsumer;
        private List<TriggerData> triggers;

        /// <summary>
        /// Hotkey triggers are built once here and live as long as the table, whatever view is
        /// bound.
        /// </summary>
        public MainGalleryTablePresenter(IComparer<DATA> comparer)
        {
            this.comparer = comparer;
            InitHotkeys();
        }

        protected abstract List<PRESENTER> CreatePresentersFor(List<DATA> items);

        public void AddItems(List<DATA> items)
        {
            // Null or empty input returns early, so no event fires and no re-sort happens.
            if (items is null || items.Count == 0)
            {
                return;
            }

            List<PRESENTER> newPresenters = CreatePresentersFor(items);
            presenters.AddRange(newPresenters);
            foreach (PRESENTER presenter in newPresenters)
            {
                // Each lambda captures its own presenter, so every handler knows which row raised
                // the event.
                presenter.OnClick += () => HandleItemClicked(presenter);
                presenter.OnDoubleClick += () => HandleItemDoubleClicked(presenter);
                presenter.OnDoubleShiftClick += () => HandleItemDoubleShiftClicked(presenter);
                presenter.OnMultiselectClick += () => HandleItemMultiSelectClicked(presenter);
                presenter.OnMultiselectShiftClick += () => HandleItemMultiSelectShiftClicked(presenter);
            }

            // Sorting happens before the widths are set and before the count event, so listeners
            // see the final order.
            ReSortPresenters();
            RefreshAvailableWidthForPresenters();
            OnItemsCountChanged?.Invoke();
        }

        public void ToggleCommonMultiSelectionState()
        {
            // Requests select-all if any selectable row is still unselected, otherwise
            // deselect-all. For example, rows (selected), (not selectable) and (selectable,
            // unselected) give true. The request lists every interactable row, whatever its
            // current state.
            var shouldSelectItems = !presenters.TrueForAll(x => (x.MultiSelectData.IsSelected) || (!x.MultiSelectData.IsSelectable));

            var list = new List<IMainGalleryItemModel>();

            foreach (var presenter in presenters)
            {
                if (presenter.MultiSelectData.IsInteractable)
                {
                    list.Add(presenter.Data);
                }
            }
            OnMultiSelectItemsRequested?.Invoke(list, shouldSelectItems);
        }

        /// <summary>
        /// Folders are skipped, and files keep the table's current sort order.
        /// </summary>
        public List<IMainGalleryItemModel> GetFileModelsWithCurrentSorting()
        {
            var models = new List<IMainGalleryItemModel>();
            foreach (PRESENTER presenter in presenters)
            {
                if (presenter.Data.IsFolder)
                {
                    continue;
                }
                models.Add(presenter.Data);
            }
            return models;
        }
        public void ReSortPresenters()
        {
            // Rows are compared by their Data. List.Sort is not stable, so rows the comparer rates
            // equal may change places.
            presenters.Sort((a, b) => comparer.Compare(a.Data, b.Data));
            if (view != null)
            {
                view.SetListDirty();
            }
        }

        public void SetView(MainGalleryTableView view)
        {
            // Unbinding a previous view releases its list and clears all rows, the anchor and the
            // selection. After a view switch, AddItems has to run again before any rows show.
            if (this.view != null)
            {
                Unsubscribe();
                this.view.ReleaseList();
                presenters.Clear();
                lastInteractedElement = null;
                // The selection event fires only if a row was selected before.
                if (selection.Set(null))
                {
                    OnSelectedItemChanged?.Invoke();
                }
                this.view.SetListDirty();
            }

            this.view = view;
            if (view != null)
            {
                Subscribe();

                // Widths are set before the holder is handed to the view, so the first layout
                // already uses them.
                RefreshAvailableWidthForPresenters();

                var holder = new ui6.ElementsHolderCustom<PRESENTER>(presenters);
                view.Refresh(holder);
            }
        }

        public void TrySelectItemById(NN<IMainGalleryItemId> id)
        {
            foreach (var presenter in presenters)
            {
                // Selects the first row whose data matches the id. If no row matches, nothing
                // changes.
                if (presenter.Data.IsThis(id))
                {
                    SelectItemByPresenter(presenter);
                    return;
                }
            }
        }

        public void TryRefreshSingleItemByData(IMainGalleryItemModel model)
        {
            // Matches by reference identity, so an equal but different model instance is not
            // found.
            var presenterToRefresh = presenters.Find(x => ReferenceEquals(x.Data, model));
            if (presenterToRefresh is null)
            {
                return;
            }
            presenterToRefresh.ForceRefresh();
        }

        public MultiSelectItemCount RefreshMultiOperations(MultiOperationType opType, IMultiOperationSelectionChecker dataProvider)
        {
            // The first pass recomputes every row's state for opType, and only then does the
            // second pass count. The counts overlap: for a row that is selected, selectable and
            // interactable plus a row that is only selectable, the result is selected 1,
            // selectable 2, interactable 1.
            foreach (var presenter in presenters)
            {
                var multiSelect = MultiSelectData.Get(presenter.Data, opType, dataProvider);

                presenter.SetMultiSelectData(multiSelect);
            }

            var result = new MultiSelectItemCount();
            foreach (var presenter in presenters)
            {
                var data = presenter.MultiSelectData;
                if (data.IsSelected)
                {
                    result.selected++;
                }
                if (data.IsSelectable)
                {
                    result.selectable++;
                }
                if (data.IsInteractable)
                {
                    result.interactable++;
                }
            }
            return result;
        }

        #region Inner interaction

        private void Subscribe()
        {
            Events.Subscribe<ResolutionChange>(Events_OnResolutionChanged);
        }

        private void Unsubscribe()
        {
            Events.Unsubscribe<ResolutionChange>(Events_OnResolutionChanged);
        }

        private void SelectItemByPresenter(PRESENTER presenter)
        {
            // If Set reports no change, for example a click on the row already selected, focus,
            // anchor and event are all skipped.
            if (selection.Set(presenter))
            {
                lastInteractedElement = presenter;
                if (view != null)
                {
                    view.FocusOnElement(presenter);
                }
                OnSelectedItemChanged?.Invoke();
            }
        }

        private void Events_OnResolutionChanged(ResolutionChange eventObject)
        {
            RefreshAvailableWidthForPresenters();
        }

        private void RefreshAvailableWidthForPresenters()
        {
            // Each row gets the UI screen width minus a fixed 255, so a width of 1920 gives 1665
            // to every row.
            float availableWidth = UnityHelpersShared.ui3ScreenWidth - 255f;

            foreach (PRESENTER item in presenters)
            {
                item.SetAvailableWidth(availableWidth);
            }
        }

        private void HandleItemClicked(PRESENTER presenter)
        {
            SelectItemByPresenter(presenter);
        }

        private void HandleItemDoubleClicked(PRESENTER presenter)
        {
            // Acts on the current selection, not on the clicked row, which the preceding single
            // click has normally selected.
            HandleEnterOperationOnSelectedItem();
        }

        private void HandleItemDoubleShiftClicked(PRESENTER presenter)
        {
            // Folders, or having no active multi-operation, behave like a plain double click.
            // Otherwise a row that is both selectable and interactable gets a Shift range toggle,
            // and any other row does nothing.
            if (presenter.Data.IsFolder || presenter.MultiSelectData.opType == MultiOperationType.None)
            {
                HandleEnterOperationOnSelectedItem();
            }
            else if (presenter.MultiSelectData.IsSelectable && presenter.MultiSelectData.IsInteractable)
            {
                HandleShiftEnterOperationOnItem(presenter);
            }
        }

        private void HandleItemMultiSelectClicked(PRESENTER presenter)
        {
            DispatchSingleItemMultiSelect(presenter);
        }

        private void HandleItemMultiSelectShiftClicked(PRESENTER presenter)
        {
            HandleShiftEnterOperationOnItem(presenter);
        }

        private void HandleArrowsHotkey(bool isDown, IReusableData reusableData)
        {
            // Steps to the next or previous row that is not filtered, starting from the current
            // selection. A null result leaves the selection unchanged.
            PRESENTER newSelectedPresenter = ListUtil.FindConsecutiveElem(presenters, selection.current, isDown, x => !x.isFiltered, true);
            if (!(newSelectedPresenter is null))
            {
                SelectItemByPresenter(newSelectedPresenter);
            }
        }
        private void HandleEnterHotkey()
        {
            if (SelectedItem != null)
            {
                HandleEnterOperationOnSelectedItem();
            }
        }

        private void HandleShiftEnterHotkey()
        {
            if (SelectedItem == null)
            {
                return;
            }

            // Follows the same branching as a Shift double click, applied to the selected row.
            if (SelectedItem.IsFolder || (selection.current.MultiSelectData.opType == MultiOperationType.None))
            {
                HandleEnterOperationOnSelectedItem();
            }
            else if (selection.current.MultiSelectData.IsSelectable && selection.current.MultiSelectData.IsInteractable)
            {
                HandleShiftEnterOperationOnItem(selection.current);
            }
        }

        private void HandleEnterOperationOnSelectedItem()
        {
            // Sends an open request for folders, or when no multi-operation is active. During a
            // multi-operation, a usable file toggles its own multiselect instead.
            if (SelectedItem.IsFolder || (selection.current.MultiSelectData.opType == MultiOperationType.None))
            {
                OnOpenSelectedItemRequested?.Invoke();
            }
            else if (selection.current.MultiSelectData.IsSelectable && selection.current.MultiSelectData.IsInteractable)
            {
                DispatchSingleItemMultiSelect(selection.current);
            }
        }

        private void DispatchSingleItemMultiSelect(PRESENTER presenter)
        {
            var list = new List<IMainGalleryItemModel>() { presenter.Data };
            // Asks for the opposite of the row's current multiselect state and makes the row the
            // new Shift anchor.
            OnMultiSelectItemsRequested?.Invoke(list, !presenter.MultiSelectData.IsSelected);
            lastInteractedElement = presenter;
        }

        private void HandleShiftEnterOperationOnItem(PRESENTER presenter)
        {
            // The range is taken among rows that are both selectable and interactable, from
            // lastInteractedElement to the target. ShiftToggle decides which rows are included and
            // whether to select them.
            UIHelperShared.ShiftToggle(
                presenters.FindAll(x => (x.MultiSelectData.IsSelectable && x.MultiSelectData.IsInteractable)),
                lastInteractedElement,
                presenter,
                out List<PRESENTER> selectedElements,
                out bool shouldSelectAnyElement
            );
            
            // A null range sends no request, but the anchor still moves to the target.
            if (selectedElements != null)
            {
                var list = new List<IMainGalleryItemModel>();
                foreach (var item in selectedElements)
                {
                    list.Add(item.Data);
                }
                OnMultiSelectItemsRequested?.Invoke(list, shouldSelectAnyElement);
            }
            lastInteractedElement = presenter;
        }
        #endregion

        /// <summary>
        /// The table counts as active only while a view is bound.
        /// </summary>
        public bool IsActive => view != null;

        #region Hotkeys

        private void InitHotkeys()
        {
            triggers = new List<TriggerData>();
            arrowsConsumer = new UpDownArrowsConsumer();
            arrowsConsumer.HandleArrow += HandleArrowsHotkey;
            triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(KeysPageUpDownHandler));
            // Home and End only scroll the view, leaving the selection as it is.
            triggers.Add(new TriggerData("Key Home", KeyHomeHandler, UnityEngine.KeyCode.Home));
            triggers.Add(new TriggerData("Key End", KeyEndHandler, UnityEngine.KeyCode.End));
            // Both Enter triggers fire only while a row is selected. The Shift variant adds
            // LeftShift as a modifier key.
            triggers.Add(new TriggerData("Enter - On Gallery Item", HandleEnterHotkey, () => SelectedItem != null,
                new HotKeyConfig(UnityEngine.KeyCode.Return, HotkeyOptions.Default, new UnityEngine.KeyCode[0])));
            triggers.Add(new TriggerData("Shift Enter - On Gallery Item", HandleShiftEnterHotkey, () => SelectedItem != null,
                new HotKeyConfig(UnityEngine.KeyCode.Return, HotkeyOptions.Default, new UnityEngine.KeyCode[] { UnityEngine.KeyCode.LeftShift })));
        }

        private void KeysPageUpDownHandler(bool down)
        {
            // Scrolls one page, using the viewport height as the page size, from the current top
            // offset.
            UIHelperShared.SetTopOffset(view.ScrollView,
                PageUpPageDownHelper.GetNextPagePos(down, UIHelperShared.TopOffset(view.ScrollView), view.ScrollView.viewport.rect.height));
        }

        private void KeyHomeHandler()
        {
            UIHelperShared.SetTopOffset(view.ScrollView, 0f);
        }

        private void KeyEndHandler()
        {
            UIHelperShared.SetTopOffset(view.ScrollView, view.ScrollView.content.rect.height);
        }

        public void Consume(IReusableData inputData)
        {
            // Arrow keys go to arrowsConsumer first, then Strategy matches the input against the
            // trigger list.
            arrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Table Presenter");
            arrowsConsumer.Fill(log);
        }

        #endregion
    }
}
