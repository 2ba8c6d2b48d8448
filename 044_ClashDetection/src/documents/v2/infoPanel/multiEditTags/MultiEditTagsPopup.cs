/*
 * Lets the user add tags to several sheets at once and remove tags from them. Open stores the
 * sheets and a result callback, then shows a caption of the tags those sheets already carry. Each
 * edit button opens one shared dropdown, run by the nested DropdownConnector. An applied selection
 * replaces the pending add or remove list and is taken out of the other list. Confirming removes
 * and then adds tags on each sheet, saves the sheets that report a change and sends statistics
 * before closing; cancelling hides the popup and clears the pending lists.
 */
using aux;
using ClashDetection.GroupingPopupComponents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ui;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.Pool;
using Group = ui.groups_list.Group;

namespace documents.v2.infoPanel.multiEditTags
{
    public class MultiEditTagsPopup: PopupBase
    {
        /// <summary>
        /// Every dropdown row lives in this one group. Its order key is a string, like the keys of
        /// the rows.
        /// </summary>
        private const string COMMON_GROUP_ID = "COMMON";
        private const string COMMON_GROUP_ORDER = "0";

        /// <summary>
        /// Order key prefixes. The new-tag row gets "0" on its own, while GetItemOrder puts "2" or
        /// "3" before a tag name depending on toggle state.
        /// </summary>
        private const string ORDER_NEW_ITEM = "0";
        private const string ORDER_TOGGLED_IN_GROUP = "2";
        private const string ORDER_NOT_TOGGLED_IN_GROUP = "3";

        [SerializeField]
        private MultiEditTagsPopupView view;
        private DropdownConnector dropdownConnector = null;
        private List<ralveto.Project.Sheet> sheets;
        private Action<bool> resultHandler;
        /// <summary>
        /// Pending edits for the open session, emptied by Clear. Applying a selection to one list
        /// removes the chosen tags from the other, so a tag is not both added and removed.
        /// </summary>
        private List<string> tagsToAdd = new List<string>();
        private List<string> tagsToRemove = new List<string>();

        protected override PopupBaseView baseView => view;

        /// <summary>
        /// The connector is built once and reused by both edit buttons; the buttons differ only in
        /// the pending list and mode they pass.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            dropdownConnector = new DropdownConnector(view.Dropdown, view.DropdownItemPrefab);
            view.AddTagsGroup.EditButton.onClick.AddListener(StartEditAddTagsGroup);
            view.RemoveTagsGroup.EditButton.onClick.AddListener(StartEditRemoveTagsGroup);
        }

        /// <summary>
        /// The sheet objects in this list are changed in place when the user confirms, and the same
        /// list is read again at that point.
        /// </summary>
        public void Open(List<ralveto.Project.Sheet> sheets, Action<bool> resultHandler = null)
        {
            this.sheets = sheets;
            this.resultHandler = resultHandler;
            RefreshCurrentTags(sheets);
            SetIsActive(true);
        }

        public void Close()
        {
            OnCloseWithCancelHandler();
        }

        /// <summary>
        /// Tags from all sheets go into one pooled list with duplicates kept, because BuildCaption
        /// counts occurrences to show how many sheets carry each tag. A sheet with null tags adds
        /// nothing.
        /// </summary>
        private void RefreshCurrentTags(List<ralveto.Project.Sheet> sheets)
        {
            using var _ = CollectionPool<List<string>, string>.Get(out var allTags);
            foreach (var sheet in sheets)
            {
                if (sheet.tags != null)
                {
                    allTags.AddRange(sheet.tags);
                }
            }
            var caption = BuildCaption(allTags, sheets.Count);
            view.CurrentTagsGroup.Refresh(caption);
        }

        private void Clear()
        {
            tagsToAdd.Clear();
            tagsToRemove.Clear();
            view.Reset();
        }

        /// <summary>
        /// ChangeTags and SendStatistic must run before Close, because Close goes through the
        /// cancel path, which empties tagsToAdd and tagsToRemove.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            ChangeTags();
            SendStatistic();
            Close();
            resultHandler?.Invoke(true);
        }

        /// <summary>
        /// Close also routes here, so every way of closing hides the popup and resets the pending
        /// lists and the view.
        /// </summary>
        protected override void OnCloseWithCancelHandler()
        {
            StatisticController.Event_MultipleTags(false, StatisticController.TagsActions.Both);
            SetIsActive(false);
            Clear();
            resultHandler?.Invoke(false);
        }

        protected override void OnClose()
        {
            base.OnClose();
            view.Dropdown.Expanded = false;
        }

        /// <summary>
        /// Removal runs before addition on each sheet. Example: tags [A,B] with remove [B] and add
        /// [C,A] end as [A,C]: B is dropped, C is appended and A is skipped because it is already
        /// present.
        /// </summary>
        private void ChangeTags()
        {
            bool isChanged = false;
            foreach (var sheet in sheets)
            {
                sheet.tags?.RemoveAll(t => tagsToRemove.Contains(t));
                // A null tag list is replaced only when something will be added. Otherwise the add
                // loop below is empty, so Contains is never called on null.
                if (tagsToAdd.Count > 0 && sheet.tags == null)
                {
                    sheet.tags = new List<string>();
                }
                foreach (var tag in tagsToAdd)
                {
                    if (!sheet.tags.Contains(tag))
                    {
                        sheet.tags.Add(tag);
                    }
                }
                // Only sheets whose IsChanged reports true are saved, and the TagsChanged
                // statistic is recorded once if at least one sheet changed.
                var wasChanged = sheet.IsChanged();
                isChanged |= wasChanged;
                if (wasChanged)
                {
                    sheet.SaveChanges();
                }
            }
            if (isChanged) Statistics.AddStat(vim.StatActionType.TagsChanged);
        }

        /// <summary>
        /// Maps pending counts to the reported action: nothing pending sends with the send flag
        /// false, additions only give Add, removals only give Remove, and both give Both.
        /// </summary>
        private void SendStatistic()
        {
            bool isNeedToSendStat = true;
            var statTagsActions = StatisticController.TagsActions.Both;
            int addedTagsCount = tagsToAdd.Count;
            int removedTagsCount = tagsToRemove.Count;
            if (addedTagsCount == 0 && removedTagsCount == 0)
            {
                isNeedToSendStat = false;
            }
            else if (addedTagsCount > 0 && removedTagsCount == 0)
            {
                statTagsActions = StatisticController.TagsActions.Add;
            }
            else if (addedTagsCount == 0)
            {
                statTagsActions = StatisticController.TagsActions.Remove;
            }
            StatisticController.Event_MultipleTags(isNeedToSendStat, statTagsActions);
        }

        private void StartEditAddTagsGroup()
        {
            StartEditGroup(tagsToAdd, view.AddTagsGroup, true);
        }

        private void StartEditRemoveTagsGroup()
        {
            StartEditGroup(tagsToRemove, view.RemoveTagsGroup, false);
        }

        /// <summary>
        /// The pending list is copied into a pooled list because the connector removes matched tags
        /// from the list it receives. The copy goes back to the pool when this method returns,
        /// after the connector has built its rows from it.
        /// </summary>
        private void StartEditGroup(List<string> tags, MultiEditTagsPopupView.Group group, bool addMode)
        {
            using var _ = CollectionPool<List<string>, string>.Get(out var selectedTags);
            selectedTags.AddRange(tags);
            void ResultHandler(bool result, List<string> selectedTags)
            {
                if (result == false)
                {
                    return;
                }
                // A reference comparison picks the other pending list. Tags chosen here are
                // stripped from it.
                var oppositeList = tags == tagsToAdd ? tagsToRemove : tagsToAdd;
                oppositeList.RemoveAll(t => selectedTags.Contains(t));
                // Contents are copied instead of keeping the list, because the list the connector
                // hands over is pooled and reclaimed once the callback returns.
                tags.Clear();
                tags.AddRange(selectedTags);
                RefreshGroupsView();
            }

            // Only add mode lets the user create a tag that is not yet known.
            if (addMode)
            {
                dropdownConnector.OpenToAdd(selectedTags, ResultHandler);
            }
            else
            {
                dropdownConnector.OpenToRemove(selectedTags, ResultHandler);
            }
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(view.Dropdown.RectTransform, group.EditButton.transform as RectTransform);
        }

        private void RefreshGroupsView()
        {
            view.AddTagsGroup.Refresh(tagsToAdd);
            view.RemoveTagsGroup.Refresh(tagsToRemove);
        }

        /// <summary>
        /// Input reaches the dropdown's list first, then the popup's own handling.
        /// </summary>
        public override void Consume(input2.IReusableData inputData)
        {
            dropdownConnector.Consume(inputData);
            base.Consume(inputData);
        }

        /// <summary>
        /// With one sheet, the caption is just that sheet's tags. With several sheets, each
        /// distinct tag is shown with how many sheets carry it, or the localized "all" word when
        /// that count equals the sheet count. The count is wrapped in rich-text color tags.
        /// Example: three sheets tagged [A,B], [A], [A,B] show A with "all" and B with 2.
        /// </summary>
        private string BuildCaption(List<string> tags, int sheetsCount)
        {
            if (sheetsCount == 1)
            {
               return ListUtil.FormString(tags);
            }
            var tagFormat = "DocumentsGallery.EditTagsPopup.TagFormat".LocalizeString();
            var openTag = $"<color={view.CurrentTagsGroup.TagsNumCaptionColorCode}>";
            var closeTag = "</color>";

            string CountFormat(int count)
            {
                if (count == sheetsCount)
                {
                    return "DocumentsGallery.EditTagsPopup.all".LocalizeString();
                }
                return count.ToString();
            }
            return ListUtil.FormString(ListUtil.GetOccurrences(tags).Select(o => tagFormat.FormatString(o.Item1, CountFormat(o.Item2), openTag, closeTag)));
        }

        /// <summary>
        /// Runs one dropdown session at a time. Open builds rows from the tags the collector
        /// reports plus the pending ones, search text hides rows that fail a wildcard match, and
        /// Apply or Cancel reports back through the callback saved at Open. A single reusable
        /// new-tag row mirrors the search text; in add mode, clicking it turns that text into a
        /// toggled row.
        /// </summary>
        private class DropdownConnector
        {
            private const string NO_TAGS_IN_PROJ_CAPTION_ADDMODE = "DocumentsGallery.TagsEditor.NoTagsInProject.AddCaption";
            private const string NO_TAGS_IN_PROJ_CAPTION_REMOVEMODE = "DocumentsGallery.TagsEditor.NoTagsInProject.RemoveCaption";

            private TagsPickerDropdown dropdown;
            private ElementView itemPrefab;
            private string _lastSearchValue;
            private Presenter newTagPresenter;
            private bool canAddNewTag;
            private GroupsListGeneric<Presenter> _itemsList;

            /// <summary>
            /// Starts from an empty pattern and is rebuilt only through the lastSearchValue setter.
            /// </summary>
            private Regex wildcardRegex = TypeHelperShared.WildcardToRegex(string.Empty, RegexOptions.IgnoreCase);
            private Mode mode;
            private Action<bool, List<string>> resultHandler;

            /// <summary>
            /// The setter skips rebuilding the regex when the text has not changed.
            /// </summary>
            private string lastSearchValue
            {
                get => _lastSearchValue;
                set
                {
                    if (_lastSearchValue == value)
                    {
                        return;
                    }
                    _lastSearchValue = value;
                    wildcardRegex = TypeHelperShared.WildcardToRegex(value, RegexOptions.IgnoreCase);
                }
            }
            private List<Presenter> presenters = new List<Presenter>();

            /// <summary>
            /// Built lazily on first access, during the first Open, with the common group created
            /// and ordered once.
            /// </summary>
            private GroupsListGeneric<Presenter> itemsList
            {
                get
                {
                    if (_itemsList == null)
                    {
                        _itemsList = new GroupsListGeneric<Presenter>(dropdown.ListBuilder, DelimeterBuilder);
                        _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                        _itemsList.SetGroup(COMMON_GROUP_ID, new Group(COMMON_GROUP_ORDER), false, false);
                        _itemsList.ReOrder();
                    }
                    return _itemsList;
                }
            }

            /// <summary>
            /// This reads the backing field, so it stays null until the list is first built, and
            /// Consume drops input before then.
            /// </summary>
            private input2.IConsumer itemsListConsumer => _itemsList;

            public DropdownConnector(TagsPickerDropdown dropdown, ElementView itemPrefab)
            {
                this.dropdown = dropdown;
                this.itemPrefab = itemPrefab;

                dropdown.OnApplyClicked += ApplyClicked;
                dropdown.OnCancelClicked += CancleClicked;
                dropdown.OnSearchViewValueChanged += HandleSearchValueChanged;

                // The new-tag row is created once and kept across sessions; only its text and
                // filtered flag change.
                newTagPresenter = CreateNewTagPresenter();
            }

            #region Open
            public void OpenToAdd(List<string> selectedTags, Action<bool, List<string>> resultHandler)
            {
                mode = Mode.Add;
                Open(selectedTags, true, resultHandler);
            }

            public void OpenToRemove(List<string> selectedTags, Action<bool, List<string>> resultHandler)
            {
                mode = Mode.Remove;
                Open(selectedTags, false, resultHandler);
            }

            /// <summary>
            /// Order matters here: rows must exist before the search is cleared and filtering runs,
            /// and the empty view is judged from the filtered result.
            /// </summary>
            private void Open(List<string> selectedTags, bool canAddNewTag, Action<bool, List<string>> resultHandler)
            {
                this.resultHandler = resultHandler;
                this.canAddNewTag = canAddNewTag;
                RefreshPresentersList(selectedTags);
                dropdown.Expanded = true;
                dropdown.ClearSearch(false);
                FilterItems();
                RefreshEmptyView();
            }

            /// <summary>
            /// Releases the previous session's rows, then makes one row per known tag, toggled when
            /// the tag is in selectedTags. Matched tags are removed from selectedTags, so the ones
            /// left are pending tags the collector does not know, and each becomes an extra toggled
            /// row. Example: known [A,B,C] with selected [B,X] gives A and C off, B on, then X on.
            /// </summary>
            private void RefreshPresentersList(List<string> selectedTags)
            {
                presenters.ForEach(p => p.Release());
                presenters.Clear();

                foreach (var tag in GetAllTags())
                {
                    var isToggled = selectedTags?.Contains(tag) ?? false;
                    var presenter = CreatePresenter(tag, isToggled);
                    presenters.Add(presenter);
                    if (isToggled)
                    {
                        selectedTags.Remove(tag);
                    }
                }
                if (!selectedTags.IsNullOrEmpty())
                {
                    foreach (var tag in selectedTags)
                    {
                        var presenter = CreatePresenter(tag, isToggled: true);
                        presenters.Add(presenter);
                    }
                }
                // The new-tag row goes into the list alongside the tag rows through
                // GetAllPresenters.
                itemsList.FullRefresh(GetAllPresenters(), true);
                RefreshApplyButtonInteractableState();
            }

            /// <summary>
            /// The order key comes from GetItemOrder. Clicking the new-tag row creates a tag
            /// instead of toggling anything.
            /// </summary>
            private Presenter CreatePresenter(string tag, bool isToggled, bool isNew = false)
            {
                var presenter = new Presenter(itemPrefab, tag, GetItemOrder(tag, isToggled), isNew, overrideHeight: HelperV5.UIElementHeight);
                presenter.Toggle(isToggled);

                presenter.OnClick += () =>
                {
                    if (presenter.IsNew)
                    {
                        AddNewTag();
                    }
                    else
                    {
                        SetItemToggled(presenter, !presenter.IsToggled);
                    }
                    RefreshApplyButtonInteractableState();
                };
                presenter.OnBeginHover += () => 
                { 
                    // While arrow keys drive the selection, a mouse hover is undone so it cannot
                    // move the keyboard selection.
                    if (itemsList.IsVerticalArrowHandled.Value)
                    {
                        presenter.ResetHover();
                        return;
                    }
                    itemsList.SelectSpecificPresenterPassive(presenter, false);
                };
                presenter.OnEndHover += () => 
                {
                    if (itemsList.IsVerticalArrowHandled.Value)
                    {
                        return;
                    }
                    itemsList.DeselectSpecificPresenterPassive(presenter);
                };

                return presenter;
            }

            private Presenter CreateNewTagPresenter()
            {
                var presenter = CreatePresenter(string.Empty, false, isNew: true);
                // Replaces the computed key with a bare "0", so this key never matches a tag row's
                // key, which always starts with "2" or "3".
                presenter.orderInGroup = ORDER_NEW_ITEM;
                return presenter;
            }
            #endregion

            #region Apply/Cancle clicked
            /// <summary>
            /// The pooled result goes back to the pool when this method returns, so the handler has
            /// to copy it, as the popup's callback does.
            /// </summary>
            private void ApplyClicked()
            {
                dropdown.Expanded = false;
                using var _ = CollectionPool<List<string>, string>.Get(out var result);
                result.AddRange(presenters.Where(p => p.IsToggled).Select(p => p.data));
                resultHandler?.Invoke(true, result);
            }

            /// <summary>
            /// Null is passed as the list; the popup's callback returns on false without reading
            /// it.
            /// </summary>
            private void CancleClicked()
            {
                dropdown.Expanded = false;
                resultHandler?.Invoke(false, null);
            }
            #endregion

            #region Handle items/tags
            private System.Collections.Generic.IReadOnlyCollection<string> GetAllTags()
            {
                return LSingleton<SheetsTagsCollector>.Instance.GetAll();
            }

            private IDelimeterInGroup DelimeterBuilder()
            {
                return new SceneScreen5DelimiterPresenter(null, _ => true);
            }

            private void HandleItemsSelectedByEnter(List<ToggleDataStruct<Presenter>> toggleItems)
            {
                ProccessToggle(toggleItems);
            }

            private void ProccessToggle(List<ToggleDataStruct<Presenter>> toggledItems)
            {
                foreach (var toggleData in toggledItems)
                {
                    SetItemToggled(toggleData.data, toggleData.IsToggled);
                }
            }
            #region Item toggle
            /// <summary>
            /// Only an actual state change flips the toggle and recomputes the order key, so
            /// selecting an already toggled row by Enter leaves it unchanged.
            /// </summary>
            private void SetItemToggled(Presenter model, bool state)
            {
                if (model.IsToggled != state)
                {
                    model.Toggle(state);
                    model.orderInGroup = GetItemOrder(model.data, model.IsToggled);
                }
            }
            #endregion

            #region NewTag
            /// <summary>
            /// The new row takes the new-tag row's text, which is the search text with leading
            /// spaces trimmed, and is added toggled to both the rows and the list. The new-tag row
            /// is then emptied and hidden and the search cleared, before the list is reordered and
            /// the added row focused.
            /// </summary>
            private void AddNewTag()
            {
                var presenter = CreatePresenter(newTagPresenter.data, isToggled: true);
                presenters.Add(presenter);
                itemsList.Add(presenter);
                ClearNewTag();
                itemsList.ReOrder();
                itemsList.FocusOnElem(presenter, 0f, false, false, false);
            }

            private void ClearNewTag()
            {
                newTagPresenter.SetTag(string.Empty);
                newTagPresenter.isFiltered = true; // don't show new tag presenter
                dropdown.ClearSearch(false);
                dropdown.TryFocusSearch();
                dropdown.ListBuilder.SetDirty();
            }
            #endregion
            /// <summary>
            /// The key is the state digit followed by the name: a toggled "Roof" gives "2Roof" and
            /// an untoggled one gives "3Roof". Compared as strings, keys group rows by toggle state
            /// first and then by name.
            /// </summary>
            private string GetItemOrder(string itemName, bool isToggled)
            {
                var orderInGroup = ORDER_NOT_TOGGLED_IN_GROUP;
                if (isToggled)
                {
                    orderInGroup = ORDER_TOGGLED_IN_GROUP;
                }
                return orderInGroup + itemName;
            }
            #endregion
            #region Search
            /// <summary>
            /// Null becomes empty and only leading spaces are trimmed, so " roof " becomes "roof ".
            /// After the pattern and the new-tag text update and filtering runs, the first visible
            /// row is focused and passively selected.
            /// </summary>
            private void HandleSearchValueChanged(string searchStr, bool wasCanceledByUnity)
            {
                string checkInput(string text)
                {
                    if (text == null)
                    {
                        return string.Empty;
                    }
                    return text.TrimStart(' ');
                }

                lastSearchValue = checkInput(searchStr);
                newTagPresenter.SetTag(lastSearchValue);
                RefreshOtherList();
                itemsList.FocusOnFirstVisibleElem(0.2f, false, false, false);
                itemsList.SelectFirstPresenterPassive();
            }

            private void RefreshOtherList()
            {
                // The trimmed text is written back to the search field.
                dropdown.SetSearchValue(lastSearchValue, true);
                FilterItems();
                itemsList.ClearAllPassiveSelected();
                itemsList.RefreshOrderOrGroups(true, true);
                RefreshEmptyView();
            }

            /// <summary>
            /// Hides rows whose tag fails the wildcard pattern and returns whether any row's
            /// visibility flipped. The new-tag row shows only in add mode, with non-empty text that
            /// no row equals ignoring case; for example, typing "roof" while "Roof" exists keeps it
            /// hidden.
            /// </summary>
            private bool FilterItems()
            {
                var isHeightsRefreshRequired = false;
                var isNewTagExist = false;
                foreach (var presenter in presenters)
                {
                    isHeightsRefreshRequired |= FilterItem(presenter);
                    isNewTagExist |= presenter.data.EqualsCaseInsensitive(lastSearchValue);
                }

                var needToShowNewTag = canAddNewTag && !String.IsNullOrEmpty(lastSearchValue) && !isNewTagExist;
                newTagPresenter.isFiltered = !needToShowNewTag;
                return isHeightsRefreshRequired;
            }

            private bool FilterItem(Presenter presenter)
            {
                var saveFilteredState = presenter.isFiltered;
                presenter.isFiltered = !wildcardRegex.IsMatch(presenter.data);
                return presenter.isFiltered != saveFilteredState;
            }
            #endregion

            /// <summary>
            /// Any visible row, including the new-tag row, hides the empty view. Otherwise a
            /// non-empty search in remove mode shows the no-matches view, and every other case
            /// shows the mode's no-tags caption.
            /// </summary>
            private void RefreshEmptyView()
            {
                if (GetAllPresenters().Any(x => !x.isFiltered))
                {
                    dropdown.DisableEmptyView();
                    return;
                }
                if (!String.IsNullOrEmpty(lastSearchValue) && !canAddNewTag)
                {
                    dropdown.ShowNoMatchesFoundView();
                    return;
                }
                var caption = GetNoTagsInProjectCaption();
                dropdown.ShowNoTagsInProjectView(caption);
            }

            private void RefreshApplyButtonInteractableState()
            {
                // The new-tag row is not in presenters, so Apply stays disabled until at least one
                // real tag row exists.
                dropdown.SetApplyButtonInteractive(presenters.Count > 0);
            }

            public void Consume(input2.IReusableData inputData)
            {
                itemsListConsumer?.Consume(inputData);
            }

            /// <summary>
            /// Tag rows come first, and the new-tag row is yielded last.
            /// </summary>
            private IEnumerable<Presenter> GetAllPresenters()
            {
                foreach (var presenter in presenters)
                {
                    yield return presenter;
                }
                yield return newTagPresenter;
            }

            private string GetNoTagsInProjectCaption()
            {
                if (mode == Mode.Add)
                {
                    return NO_TAGS_IN_PROJ_CAPTION_ADDMODE.LocalizeString();
                }
                else if (mode == Mode.Remove)
                {
                    return NO_TAGS_IN_PROJ_CAPTION_REMOVEMODE.LocalizeString();
                }
                else
                {
                    return "";
                }
            }
            private enum Mode
            {
                Add,
                Remove
            }
        }

        /// <summary>
        /// A dropdown row whose data is one tag string. IsNew marks the single row that offers to
        /// create the typed tag.
        /// </summary>
        private class Presenter : ListItemPresenter6<ElementView, string>
        {
            public bool IsNew { get; private set; }

            public Presenter(ElementView prefab, string data, string orderInGroup, bool isNew, float overrideHeight = -1)
                : base(prefab, data, orderInGroup, overrideHeight)
            {
                IsNew = isNew;
            }

            /// <summary>
            /// Changes the row's tag and redraws it immediately.
            /// </summary>
            public void SetTag(string tag)
            {
                data = tag;
                RefreshView();
            }

            /// <summary>
            /// Draws only while a view is bound; the new-tag row adds a localized hint.
            /// </summary>
            protected override void RefreshView()
            {
                if (IsViewExist)
                {
                    var hintStr = String.Empty;
                    if (IsNew)
                    {
                        hintStr = "New tag".LocalizeString();
                    }
                    View.Refresh(data, IsSelected, IsToggled, hintStr);
                    View.SetHeight(height);
                }
            }

            public void ResetHover()
            {
                if (View != null)
                {
                    View.ResetHover();
                }
            }

            protected override string GetCaption()
            {
                return data;
            }
        }
    }
}
