/*
 * Drives a searchable multi-select dropdown for picking tags or labels, plus one extra entry that
 * creates a new value from the typed search text. The MonoBehaviour owns the dropdown widgets, the
 * grouped list and the hotkeys, and forwards widget events to the nested Model. The Model keeps
 * the value sets, toggle states and search filter, and calls back into the view to resync, refresh
 * and resize. A caller first passes data through Refresh; search edits then refilter the
 * presenters, toggles mark changes, and collapsing the dropdown runs Apply, which reports either
 * the new selection through OnReturn or a cancel through OnCancel. Existing values sit in a common
 * group, and the creation entry sits in its own group after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using aux;


namespace info
{
    /// <summary>
    /// The Model and the hotkey triggers are created in Awake, so Refresh, Clear, Consume and Fill
    /// depend on Awake having run first.
    /// </summary>
    public sealed class GUIMarkerEditTags6 : MonoBehaviour, IFieldEditorConsumer<IssueInfoData.TagsEdit>
    {
        [SerializeField] private ListInfoPickerDropdown dropdown;
        [SerializeField] private DropdownItemNewValue tagPrefab;
        [SerializeField] private SceneScreen5Delimiter delimeterPrefab;
        
        /// <summary>
        /// Holds all selection state; it is built in Awake and bound to this view.
        /// </summary>
        private Model model;
        /// <summary>
        /// When set, every view refresh also recomputes the dropdown height from the visible item
        /// count.
        /// </summary>
        private bool autoUpdateHeight;
        /// <summary>
        /// Passed to dropdown.RefreshHeight as the maximum override; -1 is the default used when
        /// the caller gives none.
        /// </summary>
        private float overrideMaxHeight = -1f;
        /// <summary>
        /// Set whenever an order key changes or items are added. The next RefreshView or
        /// SyncPresentersListsAndRefresh consumes and resets it, so the list is resorted once per
        /// batch of changes.
        /// </summary>
        private bool resortOnNextRefresh;
        /// <summary>
        /// Chooses the caption of the creation entry and which empty-list caption is shown.
        /// </summary>
        private IssueInfoData.TagsEdit.ContentType contentType;
        private List<input2.TriggerData> triggers;

        private const string NEW_TAG_GROUP_ID = "NEW_TAG";
        private const string NEW_TAG_GROUP_ORDER = "1";
        
        private const string COMMON_GROUP_ID = "COMMON";
        /// <summary>
        /// Group order keys: when compared as strings, the common group "0" comes before the
        /// new-tag group "1", so the creation row sits below the existing values.
        /// </summary>
        private const string COMMON_GROUP_ORDER = "0";
        /// <summary>
        /// Prefixes for an item's order key, built by GetItemOrder, that place toggled items before
        /// untoggled ones within the common group.
        /// </summary>
        private const string ORDER_TOGGLED_IN_GROUP = "1";
        private const string ORDER_NOT_TOGGLED_IN_GROUP = "2";
        
        private const string orderInNewTagGroup = "";
        
        private ui.groups_list.GroupsListGeneric<TagInfoSelectablePresenter> _itemsList;

        public RectTransform RectTransform => dropdown.RectTransform;

        /// <summary>
        /// Built lazily on first use: it pools one tag row and one delimiter, then registers both
        /// groups and sorts them once. Consume and Fill read the backing field instead, so list
        /// input is ignored until something has touched this property.
        /// </summary>
        private ui.groups_list.GroupsListGeneric<TagInfoSelectablePresenter> itemsList
        {
            get
            {
                if (_itemsList == null)
                {
                    tagPrefab.CreatePool(1);
                    delimeterPrefab.CreatePool(1);
                    
                    _itemsList = new ui.groups_list.GroupsListGeneric<TagInfoSelectablePresenter>(dropdown.ListBuilder, 
                        DelimiterBuilder, null, null, true);
                    // Enter on passively selected rows reports its toggles through the same
                    // Model.ProcessToggle path as a click.
                    _itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
                    
                    _itemsList.SetGroup(COMMON_GROUP_ID, new ui.groups_list.Group(COMMON_GROUP_ORDER, null), false, false);
                    _itemsList.SetGroup(NEW_TAG_GROUP_ID, new ui.groups_list.Group(NEW_TAG_GROUP_ORDER, null), false, false);
                    
                    _itemsList.ReOrder();
                }
                
                return _itemsList;
            }
        }

        /// <summary>
        /// The title is not used by this editor; writes are accepted and discarded.
        /// </summary>
        string IFieldEditor.Title
        {
            set { }
        }      

        /// <summary>
        /// The Model must exist before the events are wired, because the handlers are its methods.
        /// The reset button stays hidden until Refresh reports canSelectNone.
        /// </summary>
        private void Awake()
        {
            model = new Model(this);

            dropdown.OnSearchViewValueChanged += model.HandleSearchValueChanged;
            dropdown.OnClearSelectionClicked += model.HandleClearClicked;
            dropdown.OnApplyClicked += model.HandleApplyClicked;
            dropdown.OnCancelClicked += model.HandleCancelClicked;
            dropdown.OnExpandedChanged += HandleExpandedChanged;
            dropdown.OnResetClicked += model.HandleResetClicked;
            ShowResetButton(false);
            
            InitHotkeys();
        }


        public void ToggleVisible(bool enable)
        {
            dropdown.Expanded = enable;
        }

        /// <summary>
        /// Stores the mode and the optional height cap. Turning the mode on resizes immediately;
        /// turning it off keeps the current height until the next full sync.
        /// </summary>
        public void ToggleAutoUpdateHeight(bool enable, float overrideMaxHeight = -1)
        {
            autoUpdateHeight = enable;
            this.overrideMaxHeight = overrideMaxHeight;
            if (enable)
            {
                RefreshContentHeight();
            }
        }

        /// <summary>
        /// contentType is stored before Model.Refresh because both the creation-entry caption and
        /// later empty-view captions depend on it.
        /// </summary>
        public void Refresh(IssueInfoData.TagsEdit data)
        {
            contentType = data.contentType;
            model.Refresh(data, GetNewElementCaption());
            ShowResetButton(data.canSelectNone);
        }

        public void Clear()
        {
            model.CleanUp();
        }

        private string GetNewElementCaption()
        {
            switch (contentType)
            {
                case IssueInfoData.TagsEdit.ContentType.Tags: return aux.UserText.NewTag;
                case IssueInfoData.TagsEdit.ContentType.Labels: return aux.UserText.NewLabel;
                default: return aux.UserText.NewValue;
            }
        }

        /// <summary>
        /// Common final step of every Model filter pass. It drops hover highlights, then reorders
        /// or regroups the list (resorting only if requested), then updates the empty caption and
        /// clear button, and finally the height if auto height is on. filteredChanged tells the
        /// list whether visibility changed.
        /// </summary>
        private void RefreshView(bool filteredChanged)
        {
            itemsList.ClearAllPassiveSelected();
            
            itemsList.RefreshOrderOrGroups(resortOnNextRefresh, filteredChanged);

            RefreshEmptyView();

            RefreshClearSelectionAvailability();
    
            if (autoUpdateHeight)
            {
                RefreshContentHeight();
            }

            resortOnNextRefresh = false;
        }

        /// <summary>
        /// Height is derived from the visible count, which includes the creation entry. Example:
        /// three visible tags plus a visible creation entry give four rows plus one delimiter
        /// height. With only the creation entry visible, the count is 1 and no delimiter space is
        /// added.
        /// </summary>
        private void RefreshContentHeight()
        {
            var visibleElementsCount = model.VisiblePresenterCount;
            var spaceForNew = visibleElementsCount > 1 && model.IsNewTagVisible ? delimeterPrefab.GetHeightByState(false, true) : 0f;
            
            if (autoUpdateHeight || dropdown.EmptyViewVisible)
            {
                var listHeight = ((CustomHeightListBuilder)dropdown.ListBuilder).GetHeightForXElementsSameHeight(visibleElementsCount, tagPrefab.height);
                var newHeight = listHeight + spaceForNew;
                
                dropdown.RefreshHeight(newHeight, overrideMaxHeight);
            }
            else
            {
                dropdown.SetClearSelectionButtonActive(true); // to prevent jumping size

                // Without auto height, at least two rows are reserved so a nearly empty list keeps
                // a stable size; for example, one visible item is sized as two.
                var emptyRows = Math.Max(visibleElementsCount, 2);
                var listHeight = ((CustomHeightListBuilder)dropdown.ListBuilder).GetHeightForXElementsSameHeight(emptyRows, tagPrefab.height);
                var newHeight = listHeight + spaceForNew;
                dropdown.RefreshHeight(newHeight, overrideMaxHeight);

                // Restores the real clear-button state after the height was measured with the
                // button shown.
                dropdown.SetClearSelectionButtonActive(model.IsClearButtonAvailable);
            }
        }

        /// <summary>
        /// The caption stays null when any item is visible, and also for content types other than
        /// tags and labels.
        /// </summary>
        private void RefreshEmptyView()
        {
            string caption = null;
            if (!model.IsAnyVisible)
            {
                if (contentType == IssueInfoData.TagsEdit.ContentType.Tags)
                {
                    caption = model.GetEmptyTagsCaption();
                }
                else if (contentType == IssueInfoData.TagsEdit.ContentType.Labels)
                {
                    caption = model.GetEmptyLabelsCaption();
                }
            }
            
            dropdown.SetEmptyViewCaption(caption);
        }

        private void RefreshClearSelectionAvailability()
        {
            dropdown.SetClearSelectionButtonActive(model.IsClearButtonAvailable);
        }

        /// <summary>
        /// Used after the presenter set is rebuilt. It replaces the list contents with the given
        /// presenters, refreshes captions, buttons and height, then reorders and clears the resort
        /// request.
        /// </summary>
        private void SyncPresentersListsAndRefresh(IEnumerable<TagInfoSelectablePresenter> presenters)
        {
            itemsList.FullRefresh(presenters, true);
            RefreshEmptyView();
            RefreshClearSelectionAvailability();
            RefreshContentHeight();
            
            itemsList.RefreshOrderOrGroups(resortOnNextRefresh, true);
            resortOnNextRefresh = false;
        }

        /// <summary>
        /// Enter and click both end in Model.ProcessToggle, which handles the creation entry
        /// specially.
        /// </summary>
        private void HandleItemsSelectedByEnter(List<ui.groups_list.ToggleDataStruct<TagInfoSelectablePresenter>> toggleItems)
        {
            model.ProcessToggle(toggleItems);
        }
        
        /// <summary>
        /// The list computes the resulting toggle changes for the clicked row, and the Model then
        /// applies them to its state.
        /// </summary>
        private void Presenter_OnClick(TagInfoSelectablePresenter presenter)
        {
            var toggleData = itemsList.Presenter_OnClick(presenter);
            
            model.ProcessToggle(toggleData);
        }
        
        /// <summary>
        /// Hover drives the list's passive selection, which RefreshView clears on every refresh.
        /// </summary>
        private void Presenter_OnBeginHover(TagInfoSelectablePresenter presenter)
        {
            itemsList.SelectSpecificPresenterPassive(presenter, false);
        }

        private void Presenter_OnEndHover(TagInfoSelectablePresenter presenter)
        {
            itemsList.DeselectSpecificPresenterPassive(presenter);
        }

        /// <summary>
        /// Writes the Model's current search text back into the dropdown's search field, so the
        /// field matches the text after the Model trims or clears it.
        /// </summary>
        private void SetInputSilent(string searchString = null)
        {
            dropdown.SetSearchValue(searchString, true);
        }

        /// <summary>
        /// Collapsing is the single point where the Model applies or cancels. The list is also
        /// activated or deactivated to match the dropdown.
        /// </summary>
        private void HandleExpandedChanged()
        {
            var isActive = dropdown.Expanded;
            if (!isActive)
            {
                model.OnDropdownCollapsed();
            }
            
            itemsList.IsActive = isActive;
        }

        /// <summary>
        /// Builds the delimiter for each group; the predicate passed accepts every case.
        /// </summary>
        private ui.groups_list.IDelimeterInGroup DelimiterBuilder()
        {
            return new SceneScreen5DelimiterPresenter(delimeterPrefab, _ => true);
        }
        
        private void RequestReSortNextRefresh()
        {
            resortOnNextRefresh = true;
        }

        private void AddNewPresenter(TagInfoSelectablePresenter presenter)
        {
            itemsList.Add(presenter, false);
        }

        /// <summary>
        /// After a search change the list also scrolls to the first visible row; after a data
        /// refresh only the passive highlight moves to it.
        /// </summary>
        private void SelectFirstElement(bool focusOnFirst)
        {
            if (focusOnFirst)
            {
                itemsList.FocusOnFirstVisibleElem(0f, true, false, false); 
            }

            itemsList.SelectFirstPresenterPassive();
        }

        private void ShowResetButton(bool value)
        {
            dropdown.SetBottomBarButtonsActive(value, true, true);
        }
        
        private void TryFocusSearch()
        {
            dropdown.TryFocusSearch();
        }
        
        private void ClearSearch()
        {
            dropdown.ClearSearch(true);
        }

        /// <summary>
        /// Reports false instead of throwing when the dropdown reference is null.
        /// </summary>
        public bool IsActive => dropdown != null && dropdown.Expanded;

        private input2.IConsumer itemsListConsumer => _itemsList;

        /// <summary>
        /// Escape is the only hotkey. It routes to Model.HandleEscapeHotkey, which clears the
        /// search on one press and cancels only on a later one.
        /// </summary>
        private void InitHotkeys()
        {
            triggers = new List<input2.TriggerData>
            {
                new input2.TriggerData("Esc", model.HandleEscapeHotkey,
                    new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter, Array.Empty<KeyCode>()))
            };
        }

        /// <summary>
        /// List input is handled before the Escape trigger; the list part is skipped until the list
        /// has been built.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            itemsListConsumer?.Consume(inputData);
            input2.Strategy.Consume(inputData, triggers);
        }

        /// <summary>
        /// Mirrors Consume for input logging: the list's entries first, then the hotkey triggers.
        /// </summary>
        public void Fill(input2.Input2Log log)
        {
            itemsListConsumer?.Fill(log);
            UIHelperShared.Fill(log, triggers, true);
        }
        
        /// <summary>
        /// Holds selection state apart from the widgets. Every call back to the view goes through
        /// view?, so the Model also runs with a null view; in that case HandleApplyClicked applies
        /// directly.
        /// </summary>
        public sealed  class Model
        {
            private readonly GUIMarkerEditTags6 view;

            /// <summary>
            /// Presenters for existing and newly created values. The creation entry is kept
            /// separately in newTag and is only joined in through AllPresenters.
            /// </summary>
            private readonly List<TagInfoSelectablePresenter> presenters = new List<TagInfoSelectablePresenter>();
            /// <summary>
            /// All values from the last Refresh. The set ignores case, so "Bug" and "bug" collapse
            /// into the first one added. Values created during this session are never added here.
            /// </summary>
            private readonly HashSet<string> allTags = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            /// <summary>
            /// The selection given in the last Refresh, which Apply compares with the current
            /// toggles to decide whether anything changed.
            /// </summary>
            private readonly HashSet<string> previouslySelectedTags = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            
            private readonly EventedProperty<bool> ModeAllowsAdding = new EventedProperty<bool>();
            private readonly EventedProperty<bool> HasRightsToAdd = new EventedProperty<bool>();
            /// <summary>
            /// True only while the mode allows adding and the user has rights. A change refilters
            /// the list, so the creation entry appears or hides.
            /// </summary>
            private readonly AllTrueProps CanAddFlag;
            
            /// <summary>
            /// Filter used for every presenter except the creation entry; it is rebuilt only when
            /// the search text changes.
            /// </summary>
            private Regex wildcardRegex = aux.TypeHelperShared.WildcardToRegex("", RegexOptions.IgnoreCase);
            
            private string _lastSearchValue = string.Empty;
            
            /// <summary>
            /// The creation entry. Its data is the current search text, set in RefreshOtherList.
            /// </summary>
            private readonly TagInfoSelectablePresenter newTag;
            private string newTagCaption;

            /// <summary>
            /// Set by any toggle that actually changes a state. It is cleared by Refresh, by cancel
            /// and after a reported return, and Apply reports only while it is set.
            /// </summary>
            private bool isApplyChanges;
            /// <summary>
            /// Whether the latest search change came from Unity cancelling the field. It lets
            /// Escape skip closing the dropdown on that same press.
            /// </summary>
            private bool wasSearchCanceledByUnitySinceLastEscape;

            private event Action<List<string>> OnReturn;
            private event Action OnCancel;

            string lastSearchValue
            {
                get => _lastSearchValue;
                set
                {
                    if (_lastSearchValue == value)
                    {
                        return;
                    }

                    _lastSearchValue = value;
                    wildcardRegex = aux.TypeHelperShared.WildcardToRegex(value, RegexOptions.IgnoreCase);
                }
            }

            /// <summary>
            /// Clear is offered only when the search is empty and at least one value is toggled.
            /// </summary>
            public bool IsClearButtonAvailable => string.IsNullOrEmpty(lastSearchValue) && presenters.Any(x => x.IsToggled);
            
            public bool IsNewTagVisible => !newTag.isFiltered;
            
            /// <summary>
            /// Counts the creation entry too, so it matches the rows the height is computed for.
            /// </summary>
            public int VisiblePresenterCount => AllPresenters.Count(x => !x.isFiltered);

            /// <summary>
            /// Returns a fresh sequence on each call, with the creation entry always last.
            /// </summary>
            private IEnumerable<TagInfoSelectablePresenter> AllPresenters => presenters.Append(newTag);

            public bool IsAnyVisible
            {
                get
                {
                    if (IsNewTagVisible)
                    {
                        return true;
                    }

                    foreach (TagInfoSelectablePresenter presenter in presenters)
                    {
                        if (!presenter.isFiltered)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// FilterItem runs again after newTag is assigned. Inside CreateNewTagPresenter the
            /// field is still null, so the first pass treats the entry as an ordinary item. The
            /// second pass applies the creation rule, which hides the entry because the search is
            /// empty.
            /// </summary>
            public Model(GUIMarkerEditTags6 view)
            {
                this.view = view;
                CanAddFlag = new AllTrueProps(ModeAllowsAdding, HasRightsToAdd);
                CanAddFlag.OnChanged += RefreshAddAbility;

                newTag = CreateNewTagPresenter();
                FilterItem(newTag);
            }
            
            /// <summary>
            /// Callbacks and add flags are replaced before the rebuild, so the rebuild and any
            /// refilter fired by CanAddFlag use the new values.
            /// </summary>
            public void Refresh(IssueInfoData.TagsEdit data, string newTagCaption)
            {
                this.newTagCaption = newTagCaption;
                OnReturn = data.OnReturn;
                OnCancel = data.OnCancel;
                ModeAllowsAdding.Value = !data.forceHideAddButton;
                HasRightsToAdd.Value = data.addAccessGranted;
                Refresh(data.allTags, data.selected);
            }
            
            /// <summary>
            /// Callbacks are dropped first so nothing is reported for the cleared state.
            /// </summary>
            public void CleanUp()
            {
                OnReturn = null;
                OnCancel = null;
                ClearInternal();
            }
            
            /// <summary>
            /// If the creation entry is toggled on, a real presenter is made from its text (the
            /// search string), toggled, added to the common group, and the search is reset. The
            /// creation entry is removed from the caller's list so the loop below never toggles it.
            /// Other entries just take their new state. Only the creation path refilters and
            /// refocuses here.
            /// </summary>
            public void ProcessToggle(List<ui.groups_list.ToggleDataStruct<TagInfoSelectablePresenter>> toggledItems)
            {
                bool hasChanges = false;

                int newTagIndex = toggledItems.FindIndex(t => t.data == newTag);

                if (newTagIndex >= 0)
                {
                    var newTagData = toggledItems[newTagIndex];
                    toggledItems.RemoveAt(newTagIndex);

                    if (newTagData.IsToggled)
                    {
                        var newTagPresenter = new TagInfoSelectablePresenter(GetCommonInitData(newTag.data, false));
                        InitNewItem(newTagPresenter);
                        SetItemToggled(newTagPresenter, true);
                        presenters.Add(newTagPresenter);
                        
                        view?.AddNewPresenter(newTagPresenter);
                        view?.ClearSearch();
                        lastSearchValue = string.Empty;

                        hasChanges |= true;
                    }
                }

                foreach (ui.groups_list.ToggleDataStruct<TagInfoSelectablePresenter> item in toggledItems)
                {
                    SetItemToggled(item.data, item.IsToggled);
                }

                if (hasChanges)
                {
                    RefreshOtherList();
                    view?.TryFocusSearch();
                }
            }

            /// <summary>
            /// Reports an empty selection, then clears everything.
            /// </summary>
            public void HandleResetClicked()
            {
                OnReturn?.Invoke(new List<string>());
                CleanUp();
            }
            
            /// <summary>
            /// Leading spaces are trimmed before filtering; for example, "  bug" filters as "bug".
            /// After refiltering, the first visible row gets focus.
            /// </summary>
            public void HandleSearchValueChanged(string searchStr, bool wasCanceledByUnity)
            {
                lastSearchValue = ValidateInput(searchStr);
                wasSearchCanceledByUnitySinceLastEscape = wasCanceledByUnity;
                RefreshOtherList();
                view?.SelectFirstElement(true);
            }

            /// <summary>
            /// Untoggles every value, each untoggle marking a change for Apply, then resets the
            /// search.
            /// </summary>
            public void HandleClearClicked()
            {
                foreach (TagInfoSelectablePresenter presenter in presenters)
                {
                    SetItemToggled(presenter, false);
                }

                view?.ClearSearch();
                lastSearchValue = string.Empty;
                RefreshOtherList();
            }
            
            /// <summary>
            /// Works in two stages. A press with search text clears it. A press with an empty
            /// search closes as a cancel, unless Unity had just cancelled the search, in which case
            /// that press is absorbed. The flag is reset either way, so the next press closes.
            /// </summary>
            public void HandleEscapeHotkey()
            {
                if (!string.IsNullOrEmpty(lastSearchValue))
                {
                    view?.ClearSearch();
                    HandleSearchValueChanged(null, wasSearchCanceledByUnitySinceLastEscape);
                }
                else if (!wasSearchCanceledByUnitySinceLastEscape)
                {
                    HandleCancelClicked();
                }

                wasSearchCanceledByUnitySinceLastEscape = false;
            }
            
            /// <summary>
            /// With a view, collapsing the dropdown leads to OnDropdownCollapsed and so to Apply;
            /// without a view, Apply runs here.
            /// </summary>
            public void HandleApplyClicked()
            {
                if (view != null)
                {
                    view?.ToggleVisible(false);
                }
                else
                {
                    Apply();
                }
            }
            
            /// <summary>
            /// Clearing isApplyChanges first makes the following Apply report a cancel, whatever
            /// the toggles are.
            /// </summary>
            public void HandleCancelClicked()
            {
                isApplyChanges = false;
                HandleApplyClicked();
            }

            public void OnDropdownCollapsed()
            {
                Apply();
            }

            /// <summary>
            /// Reports the toggled values only when a change was made and the set differs from the
            /// original, compared ignoring case. Example: with original {A, B}, toggling A off and
            /// on again leaves the set equal, so OnCancel runs. Every case that is not reported
            /// ends in OnCancel.
            /// </summary>
            private void Apply()
            {
                bool returnIsInvoked = false;
                if (isApplyChanges)
                {
                    var strList = presenters.FindAll(p => p.IsToggled).ConvertAll(p2 => p2.data);

                    if (!previouslySelectedTags.SetEquals(strList))
                    {
                        OnReturn?.Invoke(strList);
                        returnIsInvoked = true;
                    }
                }

                if (returnIsInvoked)
                {
                    isApplyChanges = false;
                }
                else
                {
                    OnCancel?.Invoke();
                }
            }
            
            /// <summary>
            /// Checks in order: search text with no add ability gives the no-match caption; a mode
            /// without adding gets its fixed caption; otherwise the caption says whether typing can
            /// create a tag.
            /// </summary>
            public string GetEmptyTagsCaption()
            {
                if (!string.IsNullOrEmpty(lastSearchValue) && !CanAddFlag.Value)
                {
                    return aux.UserText.NoMatchesFound;
                }

                if (!ModeAllowsAdding.Value)
                {
                    // even if we have access, local issue has no entity type id yet, but we already know that ClashTestType doesn't have tags
                    return aux.UserText.ClashTestInfo_IssueAutomation_SelectedTestsHaveNoTags;
                }

                return CanAddFlag.Value ? aux.UserText.NoTagsInProjectInputToCreate : aux.UserText.NoTagsInProject;
            }

            /// <summary>
            /// Same precedence as GetEmptyTagsCaption, using label captions.
            /// </summary>
            public string GetEmptyLabelsCaption()
            {
                if (!string.IsNullOrEmpty(lastSearchValue) && !CanAddFlag.Value)
                {
                    return aux.UserText.NoMatchesFound;
                }

                if (!ModeAllowsAdding.Value)
                {
                    return aux.UserText.ClashTestInfo_SelectedTestsHaveNoLabels;
                }

                return CanAddFlag.Value ? aux.UserText.ClashTestInfo_SelectedTestsHaveNoLabelsTypeToCreate : aux.UserText.NoItems;
            }
            
            /// <summary>
            /// Creates the creation entry in the new-tag group with an empty order key and a
            /// placeholder caption. RefreshOtherList later replaces that caption with
            /// newTagCaption.
            /// </summary>
            private TagInfoSelectablePresenter CreateNewTagPresenter()
            {
                var newPresenter = new TagInfoSelectablePresenter(new TagInfoSelectablePresenter.InitData("", NEW_TAG_GROUP_ID, "", view?.tagPrefab, false, "New"));
                InitNewItem(newPresenter);
                return newPresenter;
            }
            
            
            /// <summary>
            /// Shared setup for every presenter: routes clicks and hover to the view when one
            /// exists, applies the current filter and requests a resort.
            /// </summary>
            private void InitNewItem(TagInfoSelectablePresenter presenter)
            {
                if (view != null)
                {
                    presenter.OnClick += () => view.Presenter_OnClick(presenter);
                    presenter.OnBeginHover += () => view.Presenter_OnBeginHover(presenter);
                    presenter.OnEndHover += () => view.Presenter_OnEndHover(presenter);
                }
                
                FilterItem(presenter);
                view?.RequestReSortNextRefresh();
            } 
            
            /// <summary>
            /// allTagsCollection must be non-null, since HashSet.UnionWith throws on null;
            /// selectedTagsCollection may be null. Selected values missing from allTags get no
            /// presenter. Each presenter starts toggled according to the selection, with its order
            /// key from GetItemOrder.
            /// </summary>
            private void Refresh(IReadOnlyCollection<string> allTagsCollection, IReadOnlyCollection<string> selectedTagsCollection)
            {
                ClearInternal();
                
                allTags.UnionWith(allTagsCollection);

                if (selectedTagsCollection != null)
                {
                    previouslySelectedTags.UnionWith(selectedTagsCollection);
                }

                foreach (string tag in allTags)
                {
                    bool toggle = previouslySelectedTags.Contains(tag);
                    var newPresenter = new TagInfoSelectablePresenter(GetCommonInitData(tag, toggle));
                    InitNewItem(newPresenter);
                    presenters.Add(newPresenter);
                }

                view?.SyncPresentersListsAndRefresh(AllPresenters);
                wasSearchCanceledByUnitySinceLastEscape = false;

                view?.TryFocusSearch();
                // ClearInternal leaves this flag alone, so it is reset here to keep an earlier
                // edit from being reported for the new data.
                isApplyChanges = false;

                view?.SelectFirstElement(false);
            }

            /// <summary>
            /// Called when CanAddFlag changes. The argument is unused because the filter reads
            /// CanAddFlag directly.
            /// </summary>
            private void RefreshAddAbility(bool can)
            {
                RefreshOtherList();
            }

            /// <summary>
            /// A single refilter pass: sync the search field, put the search text into the creation
            /// entry, refilter all presenters, and refresh the view with whether any visibility
            /// changed.
            /// </summary>
            private void RefreshOtherList()
            {
                view?.SetInputSilent(lastSearchValue);
                
                newTag.Refresh(lastSearchValue, newTagCaption);

                var hasFilteredChanges = FilterItems();

                view?.RefreshView(hasFilteredChanges);
            }

            private bool FilterItems()
            {
                // Uses |= rather than a short-circuit so every presenter is refiltered.
                bool filterableChanged = false;
                foreach (TagInfoSelectablePresenter presenter in AllPresenters)
                {
                    filterableChanged |= FilterItem(presenter);
                }

                return filterableChanged;
            }

            private TagInfoSelectablePresenter.InitData GetCommonInitData(string newName, bool toggle)
            {
                return new TagInfoSelectablePresenter.InitData(newName, COMMON_GROUP_ID, view?.tagPrefab)
                {
                    orderInGroup = GetItemOrder(newName, toggle),
                    toggled = toggle,
                };
            }

            /// <summary>
            /// Returns whether visibility flipped. The creation entry follows
            /// ShouldHaveNewItemVisibleInList; every other presenter must match the wildcard
            /// pattern.
            /// </summary>
            private bool FilterItem(TagInfoSelectablePresenter presenter)
            {
                bool oldIsFiltered = presenter.isFiltered;
                if (presenter == newTag)
                {
                    presenter.isFiltered = !ShouldHaveNewItemVisibleInList(lastSearchValue);
                }
                else
                {
                    presenter.isFiltered = !wildcardRegex.IsMatch(presenter.data);
                }

                return presenter.isFiltered != oldIsFiltered;
            }

            /// <summary>
            /// The entry is shown only when adding is allowed, the text is non-empty and no
            /// existing or created value equals it ignoring case. For example, with "Bug" present,
            /// "bug" hides the entry while "bugs" shows it.
            /// </summary>
            private bool ShouldHaveNewItemVisibleInList(string text)
            {
                if (!CanAddFlag.Value || string.IsNullOrEmpty(text))
                {
                    return false;
                }

                bool hasSimilarItem = allTags.Contains(text) ||
                                      FindPresenterByData(text, false) != null;
                
                return !hasSimilarItem;
            }

            /// <summary>
            /// Matching ignores case; the creation entry is checked first only when requested.
            /// </summary>
            public TagInfoSelectablePresenter FindPresenterByData(string data, bool includeNewTag)
            {
                if (includeNewTag && aux.TypeHelperShared.EqualsCaseInsensitive(newTag.data, data))
                {
                    return newTag;
                }
                
                return presenters.FirstOrDefault(p => aux.TypeHelperShared.EqualsCaseInsensitive(p.data, data));
            }

            /// <summary>
            /// Returns false and changes nothing when the state already matches. Otherwise it
            /// updates the order key so the item moves between the toggled and untoggled positions,
            /// and marks a change for Apply.
            /// </summary>
            private bool SetItemToggled(TagInfoSelectablePresenter model, bool state)
            {
                if (model.IsToggled != state)
                {
                    model.Toggle(state);
                    model.orderInGroup = GetItemOrder(model.data, model.IsToggled);
                    
                    view?.RequestReSortNextRefresh();

                    isApplyChanges = true;
                    
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The view is resynced while holding only the creation entry, and the search and value
            /// sets are reset, ready for a rebuild.
            /// </summary>
            private void ClearInternal()
            {
                lastSearchValue = string.Empty;
                wasSearchCanceledByUnitySinceLastEscape = false;
                
                view?.ClearSearch();
                view?.RequestReSortNextRefresh();
                presenters.Clear();
                view?.SyncPresentersListsAndRefresh(AllPresenters);
                allTags.Clear();
                previouslySelectedTags.Clear();
            }
            
            /// <summary>
            /// Example: toggled "bug" gives "1bug" and untoggled "alpha" gives "2alpha". Compared
            /// as strings, toggled items come first, and names sort within each part.
            /// </summary>
            private static string GetItemOrder(string itemName, bool isToggled)
            {
                return (isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP) + itemName;
            }

            /// <summary>
            /// Null becomes empty. Only leading spaces are removed, so trailing spaces stay part of
            /// the search.
            /// </summary>
            private static string ValidateInput(string text)
            {
                return text?.TrimStart(' ') ?? string.Empty;
            }
        }

        /// <summary>
        /// List row for one value; data is the value string and also its caption.
        /// </summary>
        public class TagInfoSelectablePresenter : ui6.ListItemPresenter6<DropdownItemNewValue, string>
        {
            /// <summary>
            /// Construction data. The short constructor uses the value itself as the order key,
            /// which GetCommonInitData then overrides.
            /// </summary>
            public struct InitData
            {
                public string data;
                
                public string groupId;
                public string orderInGroup;
                public DropdownItemNewValue prefab;
                public bool toggled;
                public string isNewCaption;

                public InitData(string data, string groupId, DropdownItemNewValue prefab)
                {
                    this.groupId = groupId;
                    this.data = data;
                    this.orderInGroup = data;
                    this.toggled = false;
                    this.prefab = prefab;
                    this.isNewCaption = null;
                }
                public InitData(string data, string groupId, string orderInGroup, DropdownItemNewValue prefab, bool toggled, string isNewCaption)
                {
                    this.data = data;
                    this.groupId = groupId;
                    this.orderInGroup = orderInGroup;
                    this.prefab = prefab;
                    this.toggled = toggled;
                    this.isNewCaption = isNewCaption;
                }
            }
            
            /// <summary>
            /// Passed to the row view along with the data; it is set for the creation entry and
            /// null for ordinary values.
            /// </summary>
            private string isNewCaption;

            /// <summary>
            /// Group and order key are set after the base call, then the initial toggle state is
            /// applied.
            /// </summary>
            public TagInfoSelectablePresenter(InitData initData) : base(
                initData.prefab,
                initData.data,
                initData.orderInGroup,
                initData.prefab != null ? -1 : 1)
            {
                this.isNewCaption = initData.isNewCaption;
                
                groupId = initData.groupId;
                orderInGroup = initData.orderInGroup;
                
                Toggle(initData.toggled);
            }

            /// <summary>
            /// Used for the creation entry to take the current search text and caption, then
            /// redraw.
            /// </summary>
            public void Refresh(string data, string isNewCaption)
            {
                this.data = data;
                this.isNewCaption = isNewCaption;
                RefreshView();
            }

            protected override string GetCaption()
            {
                return data;
            }

            /// <summary>
            /// Skips drawing when no view is attached.
            /// </summary>
            protected override void RefreshView()
            {
                if (View != null)
                {
                    View.Refresh(data, IsSelected, IsToggled, isNewCaption, false);
                }
            }
        }
    }
}
