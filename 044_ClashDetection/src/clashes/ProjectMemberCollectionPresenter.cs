/*
 * Shows a list of project members with checkboxes for granting access to a set of clash tests, and
 * tracks which members are ticked. On construction it restores the saved sort order from player
 * preferences, builds the list controller, subscribes to view events and loads one presenter per
 * member. Clicks, Enter, select-all and right-click all change the presenters' toggle state and
 * keep toggledItemsCounter in step, and that counter drives the select-all block. Sorting works by
 * giving each member presenter an order key string; the controller reorders on those keys, and an
 * inverted comparer flips the direction. Dispose releases the items and view and saves the sort
 * choice.
 */
using amazon.lib;
using aux;
using Common;
using project.settings;
using static Evvirel.Clashes.ClashesAPI;
using services;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ui.groups_list;
using ui6;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace clashes
{
    public sealed class ProjectMemberCollectionPresenter : IDisposable
    {
        /// <summary>
        /// "Сan view" means the test is public, everyone has read access
        /// </summary>
        public enum CanViewEnum
        {
            /// <summary>
            /// The order-key helper puts None, like CanNotView, in group "can.view.1".
            /// </summary>
            None,
            CanNotView,
            /// <summary>
            /// Returned by GetCanView when the aggregated privacy of the tests is null, and sorted
            /// last among the can-view groups.
            /// </summary>
            Multiply,
            CanView,
        }

        public enum WayOfSortingEnum
        {
            [LocalizeString(defValue: "Name", context: "SortMembersButtonTooltip", revistoId: 319)]
            ByName,
            [LocalizeString(defValue: "Can View", context: "SortMembersButtonTooltip", revistoId: 320)]
            ByCanView,
            [LocalizeString(defValue: "Test Role", context: "SortMembersButtonTooltip", revistoId: 321)]
            ByClashTestRole,
            [LocalizeString(defValue: "Project Default", context: "SortMembersButtonTooltip", revistoId: 322)]
            Default = ByClashTestRole
        }

        /// <summary>
        /// One presenter per loaded member, in load order; filled by FillItemsController and
        /// cleared by Release.
        /// </summary>
        private readonly List<ProjectMemberPresenter> itemPresenters = new List<ProjectMemberPresenter>();
        /// <summary>
        /// Number of ticked members; every change repaints the select-all block through
        /// RepaintSelectAll.
        /// </summary>
        private readonly IEventedProperty<int> toggledItemsCounter = new EventedProperty<int>();
        /// <summary>
        /// Current sort key and direction; changes go through UpdateSorting to re-key and reorder
        /// the list.
        /// </summary>
        private readonly IEventedProperty<SortingWay> WayOfSorting = new EventedProperty<SortingWay>(new SortingWay(WayOfSortingEnum.Default));
        private readonly ProjectMemberCollectionView view;
        private GroupsListGeneric<ProjectMemberPresenter> itemController;
        /// <summary>
        /// Shared with itemController, so setting IsInverse here flips the list order without
        /// building a new controller.
        /// </summary>
        private InvertedComparer<string> invertedComparer;
        private readonly bool isReadonyMode;
        private readonly IReadOnlyList<IClashesTest> clashTests;

        /// <summary>
        /// PlayerPrefs keys under which the sort key and direction persist between openings of the
        /// popup.
        /// </summary>
        private const string wayOfSortingKey = "ClashAccessRightsPopup.WayOfSorting";
        private const string isInverseDirection = "ClashAccessRightsPopup.IsInverseDirection";

        public bool IsActive
        {
            get => view.IsVisible();
            set
            {
                // Returning early avoids releasing an already inactive list a second time.
                if (IsActive == value)
                    return;

                if (view != null)
                    view.ListBuilder.IsActive = value;

                // Deactivating drops every item presenter; LoadData or ReloadData must run again
                // before the list shows members.
                if (!value)
                    Release();
            }
        }

        public bool Interactable
        {
            set
            {
                view.Interactable = value;
                // Passive items are drawn as non-interactive; the full refresh redraws every row
                // with the new flag.
                itemPresenters.ForEach(p => p.IsPassive = !value);
                itemController.FullRefresh(itemPresenters);
            }
        }

        /// <summary>
        /// Count of members that are not locked, and so can be ticked; select-all uses it as the
        /// target count.
        /// </summary>
        private int InteracableItemsCounter { get; set; }

        void RepaintSelectAll(int toggledItemsCounter) => view?.RepaintSelectionBlock(toggledItemsCounter, InteracableItemsCounter, itemPresenters.Count);
        void RepaintOrderVisualization(SortingWay sortingWay) => view?.RepaintOrderBlock(sortingWay);

        void RepaintWarning()
        {
            // A loading caption shows only while the team rights request runs.
            string textProperty = project.settings.ProjectTeamManager.Instance.IsRightsRequestInProgress ? UserText.LoadingAccessRights : string.Empty;
            // A result is shown as a warning only once the request has finished and its result
            // differs from the default value; otherwise result stays null and no warning appears.
            Result? result = project.settings.ProjectTeamManager.Instance.IsRightsRequestInProgress || project.settings.ProjectTeamManager.Instance.TeamRightsRequestResult == default(Result) ? null : project.settings.ProjectTeamManager.Instance.TeamRightsRequestResult;
            string warningProperty = result.HasValue ? string.Format(UserText.CantLoadAccessRights, result.Value.GetReason()) : string.Empty;

            view?.RepaintCollectionBlock(textProperty, warningProperty);
        }

        public IGetEventedProperty<int> ToggledItemsCounter => toggledItemsCounter;

        /// <summary>
        /// Creates controller of team manager.
        /// </summary>
        /// <param name="members">If manager's sets contains members to display.</param>
        /// <param name="clashTests">List of clash tests that is made by any member. Do not pass selected tests!</param>
        /// <param name="view">Widget to display team</param>
        public ProjectMemberCollectionPresenter(
            IReadOnlyList<IClashesTest> clashTests,
            IEnumerable<ProjectMember> members,
            bool readonlyMode,
            ProjectMemberCollectionView view)
        {
            this.clashTests = clashTests;
            isReadonyMode = readonlyMode;
            this.view = view;

            // Must run before InitializeItemsController, which builds the comparer from the
            // restored direction, and before WayOfSorting.OnChanged is subscribed, so restoring
            // the value does not call UpdateSorting while invertedComparer is still null.
            DeserializeInPersistentStorage();

            // The controller must exist before LoadData, because LoadData calls Release, which
            // sets itemController.IsActive.
            InitializeItemsController();

            view.OnSelectAllClicked += SelectAllHandler;
            view.OnFilterValueChanged += FilterChangedHandler;
            view.OnRequestProjectMembers +=  () => 
            {
                // Starts a new rights request and repaints at once, so the loading caption appears
                // while the request runs.
                ProjectTeamManager.Instance.RequestTeamRightsAsync();
                Repaint();
            };
            view.OnWayOfSortingClicked += UpdateSortingWayValue;

            toggledItemsCounter.OnChanged += RepaintSelectAll;
            WayOfSorting.OnChanged += UpdateSorting;

            LoadData(members);
            view.OnViewWillAppear();
        }

        void SerializeInPersistentStorage()
        {
            PlayerPrefsHelper.SaveEnum(wayOfSortingKey, WayOfSorting.Value.SortingEnum);
            PlayerPrefsHelper.SaveBool(isInverseDirection, WayOfSorting.Value.IsInverse);
        }

        void DeserializeInPersistentStorage()
        {
            WayOfSortingEnum sortingEnum = PlayerPrefsHelper.LoadEnum(wayOfSortingKey, WayOfSortingEnum.Default);
            bool isInverse = PlayerPrefsHelper.LoadBool(isInverseDirection, false);
            WayOfSorting.Value = new SortingWay(sortingEnum, isInverse);
        }

        /// <summary>
        /// Clicking the active sort key again reverses its direction; clicking another key switches
        /// to it with a SortingWay built from the key alone.
        /// </summary>
        void UpdateSortingWayValue(WayOfSortingEnum sortingEnum)
        {
            if (sortingEnum == WayOfSorting.Value.SortingEnum)
            {
                WayOfSorting.Value = WayOfSorting.Value.SetReverse();
            }
            else
            {
                WayOfSorting.Value = new SortingWay(sortingEnum);
            }
        }

        /// <summary>
        /// Reloads data.
        /// </summary>
        /// <param name="members">Set of data to display.</param>
        /// <param name="selecetedMemberIds">Id's to toggers</param>
        public void ReloadData(IEnumerable<ProjectMember> members, ICollection<string> selecetedMemberIds)
        {
            // After reloading, the current search text is applied again so that new rows respect
            // the filter already typed.
            LoadData(members, selecetedMemberIds);
            FilterChangedHandler(view?.SearchFilterValue);
        }

        void LoadData(IEnumerable<ProjectMember> members, ICollection<string> selecetedMemberIds = null)
        {
            // Reset current collection
            Release();

            // Got new collection
            if (members != null)
            {
                FillItemsController(clashTests, members, selecetedMemberIds);
            }

            itemController.IsActive = true;

            // Repaint recounts toggled and unlocked items, untoggles locked ones and applies the
            // sort direction.
            Repaint();
        }

        void InitializeItemsController()
        {
            invertedComparer = new InvertedComparer<string>(WayOfSorting.Value.IsInverse);
            itemController = new GroupsListGeneric<ProjectMemberPresenter>(view.ListBuilder, null, null, invertedComparer);
            itemController.ToggleMultiOpertaions(true);
            // Enter toggles the selected rows through the same delta logic as mouse clicks.
            itemController.OnItemsSelectedByEnter += ProccessToggledItems;
        }

        void FillItemsController(IReadOnlyList<IClashesTest> clashTests, IEnumerable<ProjectMember> members, ICollection<string> toggledIds)
        {
            InteracableItemsCounter = 0;

            foreach (var member in members)
            {
                String nameToLower = member.Email;
                // A member starts ticked when its email is in the given id collection; a null
                // collection ticks nobody.
                bool isToggled = toggledIds?.Contains(nameToLower) ?? false;
                ProjectMemberPresenter presenter = CreateItemPresenter(member, clashTests, isToggled, isReadonyMode);
                itemPresenters.Add(presenter);
                if (!presenter.IsLocked)
                    InteracableItemsCounter++;
            }

            // Provisional count taken from the id collection; the Repaint that follows in LoadData
            // replaces it with a count of the ticked presenters.
            toggledItemsCounter.Value = toggledIds?.Count ?? 0;
        }

        void RepaintCollection()
        {
            InteracableItemsCounter = 0;
            int toggledItems = 0;
            foreach (ProjectMemberPresenter presenter in itemPresenters)
            {
                // Locked members are forced off, so an administrator or the current user never
                // stays ticked even if their id was passed in.
                if (presenter.IsLocked)
                {
                    presenter.Toggle(false);
                }
                else
                {
                    InteracableItemsCounter++;
                }

                if (presenter.IsToggled)
                {
                    toggledItems++;
                }
                // Recomputes each order key, because roles or can-view state may differ from when
                // the presenter was built.
                presenter.UpdateSorting(WayOfSorting.Value.SortingEnum);
            }

            toggledItemsCounter.Value = toggledItems;

            itemController.FullRefresh(itemPresenters);
        }

        /// <summary>
        /// Keys must be recomputed before ReOrder, since the controller sorts on each presenter's
        /// order key.
        /// </summary>
        void UpdateSorting(SortingWay sortingWay)
        {
            foreach (ProjectMemberPresenter presenter in itemPresenters)
            {
                presenter.UpdateSorting(sortingWay.SortingEnum);
            }
            UpdateSortingDirection(sortingWay);
            itemController.ReOrder();
        }
        void UpdateSortingDirection(SortingWay sortingWay)
        {
            invertedComparer.IsInverse = sortingWay.IsInverse;
            RepaintOrderVisualization(sortingWay);
        }

        ProjectMemberPresenter CreateItemPresenter(ProjectMember data, IReadOnlyList<IClashesTest> clashTests, bool isToggled, bool readonlyMode)
        {
            WayOfSortingEnum sorting = WayOfSorting.Value.SortingEnum;
            ProjectMemberPresenter presenter = new ProjectMemberPresenter(data, clashTests, isToggled, sorting, readonlyMode, view.ItemPrefab);
            // The controller works out which rows a click affects, for example with
            // multi-selection, and returns them for the counter update.
            presenter.OnClick += () => ProccessToggledItems(itemController.Presenter_OnClick(presenter));
            presenter.OnBeginHover += () => OnBeginHoverProjectMemberItem(presenter);
            presenter.OnEndHover += () => OnEndHoverProjectMemberItem(presenter);
            presenter.OnRightClick += () => OnRightClickHandler(presenter);
            return presenter;
        }

        public void Repaint()
        {
            RepaintCollection();
            RepaintSelectAll(this.toggledItemsCounter.Value);
            RepaintOrderVisualization(WayOfSorting.Value);
            RepaintWarning();
            UpdateSortingDirection(WayOfSorting.Value);
        }

        /// <summary>
        /// Presenters are released before the list is cleared so their views are let go; counters
        /// are zeroed so select-all repaints as empty.
        /// </summary>
        public void Release()
        {
            // dispose items
            foreach (ProjectMemberPresenter p in itemPresenters)
            {
                p.Release();
            }

            itemPresenters.Clear();
            InteracableItemsCounter = 0;
            itemController.IsActive = false;
            toggledItemsCounter.Value = 0;
        }

        public void Dispose()
        {
            Release();
            view.Release();
            // The sort choice is saved last, so the next popup opens with the same key and
            // direction.
            SerializeInPersistentStorage();
        }

        #region Handlers

        void SelectAllHandler()
        {
            // With every member locked there is nothing to tick, so the click does nothing.
            if (InteracableItemsCounter <= 0)
                return;

            // Acts as a toggle: with nothing ticked it ticks all unlocked members, otherwise it
            // clears all. With 5 members of which 2 are locked, the first click ticks 3 and sets
            // the counter to 3, and the next click sets it to 0.
            bool state = toggledItemsCounter.Value == 0;
            itemPresenters.ForEach(p => p.Toggle(state && !p.IsLocked));
            toggledItemsCounter.Value = state ? InteracableItemsCounter : 0;
        }

        /// <summary>
        /// Applies the toggle states the controller proposes and changes the counter by the net
        /// difference instead of recounting.
        /// </summary>
        void ProccessToggledItems(IList<ToggleDataStruct<ProjectMemberPresenter>> affectedItems)
        {
            if (affectedItems == null)
                return;

            int toggledItemsDelta = 0;
            foreach (ToggleDataStruct<ProjectMemberPresenter> affectedItem in affectedItems)
            {
                bool currentData = affectedItem.data.IsToggled;

                // This item can't be selected
                if (affectedItem.data.IsLocked)
                {
                    // Puts the proposed state back to the presenter's real state, so a locked row
                    // never changes.
                    affectedItem.Toggle(currentData);
                    continue;
                }

                // update itemPresenters counter
                bool toggled = affectedItem.IsToggled;
                // Only real changes count: if three rows are affected, two go from off to on and
                // one from on to off, the delta is +1.
                if (currentData != toggled)
                {
                    if (toggled)
                    {
                        toggledItemsDelta++;
                    }
                    else
                    {
                        toggledItemsDelta--;
                    }
                }

                // toggle presenter
                affectedItem.data?.Toggle(toggled);
            }

            toggledItemsCounter.Value += toggledItemsDelta;
            Debug.Log($"recalculate toggled items, changed items: {affectedItems.Count}, toggled delta: {toggledItemsDelta}, toggled: {toggledItemsCounter.Value}");
        }

        void OnBeginHoverProjectMemberItem(ProjectMemberPresenter presenter)
        {
            if (presenter.IsLocked)
                return;

            // Hover highlights the row passively without changing its toggle state; locked rows
            // get no highlight.
            itemController.SelectSpecificPresenterPassive(presenter);
        }

        void OnEndHoverProjectMemberItem(ProjectMemberPresenter presenter)
        {
            if (presenter.IsLocked == true)
                return;

            itemController.DeselectSpecificPresenterPassive(presenter);
        }

        public event Action<Vector2> OnShowContextMenu;
        void OnRightClickHandler(ProjectMemberPresenter presenter)
        {
            if (presenter.IsLocked)
                return;

            // Right-clicking an unticked row makes it the only ticked row, so the context menu
            // acts on that member; right-clicking a ticked row keeps the current selection.
            if (!presenter.IsToggled)
            {
                itemPresenters.ForEach(p => p.Toggle(false));
                presenter.Toggle(true);
                toggledItemsCounter.Value = 1;
            }
            OnShowContextMenu?.Invoke(UnityHelpersShared.ScreenMousePosition);
        }

        public List<ProjectMember> GetToggledItems()
        {
            // Returns null rather than an empty list when nothing is ticked, so callers must check
            // for null.
            if (toggledItemsCounter.Value == 0)
                return null;

            List<ProjectMember> toggledItems = new List<ProjectMember>(toggledItemsCounter.Value);
            foreach (ProjectMemberPresenter presenter in itemPresenters)
            {
                if (presenter.IsToggled)
                    toggledItems.Add(presenter.data);
            }
            return toggledItems;
        }

        public ICollection<string> GetToggledItemIds()
        {
            if (toggledItemsCounter.Value == 0)
                return null;

            // The set uses the account email comparer, so two emails that comparer treats as equal
            // are stored once.
            ICollection<string> toggledItemsIds = new HashSet<string>(AccountController.EmailEqualityComparer);
            foreach (ProjectMemberPresenter presenter in itemPresenters)
            {
                if (presenter.IsToggled)
                    toggledItemsIds.Add(presenter.data.Email);
            }
            return toggledItemsIds;
        }

        void FilterChangedHandler(string value)
        {
            // An empty or null search yields no regex, which clears the filter flag on every row.
            Regex wildcardRegex = string.IsNullOrEmpty(value) == false ? value.WildcardToRegex(RegexOptions.IgnoreCase) : null;
            foreach (ProjectMemberPresenter presenter in itemPresenters)
            {
                // isFiltered is true for rows whose caption does not match the case-insensitive
                // wildcard pattern.
                presenter.isFiltered = wildcardRegex != null && GetIsFilteredBySearch(presenter, wildcardRegex);
            }
            // Reordering makes the controller pick up the new filter flags; it may still be null
            // when ReloadData runs.
            itemController?.ReOrder();
        }

        bool GetIsFilteredBySearch(ProjectMemberPresenter presenter, Regex wildcardRegex)
        {
            string caption = presenter.Caption;
            bool isMatched = wildcardRegex.IsMatch(caption);
            return !isMatched;
        }

        public input2.IConsumer Consumer => itemController;

        #endregion

        /// <summary>
        /// List row for one member; it works out the member's can-view state, lock state and sort
        /// key, and forwards right-clicks from its view.
        /// </summary>
        sealed class ProjectMemberPresenter : ListItemPresenter6<ProjectMemberView, ProjectMember>
        {
            public event Action OnRightClick;
            readonly bool isReadonlyMode;
            readonly IReadOnlyList<IClashesTest> clashTests;

            /// <summary>
            /// An assigned role other than NoRights always gives CanView. Without one, a member who
            /// does not have the public-test view permission gets CanNotView; otherwise the answer
            /// follows the aggregated privacy of the tests, with null giving Multiply.
            /// </summary>
            CanViewEnum GetCanView()
            {
                if (ClashTestRole != null && ClashTestRole != ProjectMember.ClashTestRoleEnum.NoRights)
                    return CanViewEnum.CanView;

                if (data.Permissions?.view_public_clash_test != true)
                    return CanViewEnum.CanNotView;

                bool? isPublic = ClashAccessRightsPopup.AggregatedPrivacy(clashTests);
                return isPublic == null ? CanViewEnum.Multiply : (isPublic == true ? CanViewEnum.CanView : CanViewEnum.CanNotView);
            }

            public ProjectMember.ClashTestRoleEnum? ClashTestRole => data.ClashTestRole;

            /// <summary>
            /// Locked rows cannot be ticked: project administrators, all-tests administrators, the
            /// signed-in user, and every row when the list is read-only.
            /// </summary>
            public bool IsLocked
            {
                get
                {
                    //by default, if user is Project Administrator or All Tests Administrator - we can't edit it
                    return ClashTestRole == ProjectMember.ClashTestRoleEnum.AllTestsAdministrator || 
                           ClashTestRole == ProjectMember.ClashTestRoleEnum.ProjectAdministrator ||
                           AccountController.EmailsAreEqual(data.Email, vim.UserInfo.CurrentUser.EMail) ||
                           isReadonlyMode;
                }
            }
            public bool IsPassive { get; set; }

            public ProjectMemberPresenter(ProjectMember data,
                                          IReadOnlyList<IClashesTest> clashTests,
                                          bool isToggled,
                                          WayOfSortingEnum wayOfSorting,
                                          bool readonlyMode,
                                          ProjectMemberView prefab)
                : base(prefab, data, data.Name)
            {
                this.clashTests = clashTests;
                isReadonlyMode = readonlyMode;

                // Toggle state and order key are set in the constructor, so the row sorts
                // correctly as soon as it is added to the controller.
                isFiltered = false;
                Toggle(isToggled);
                UpdateSorting(wayOfSorting);
            }

            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                // Forwards the view's right-click to OnRightClick; the matching unsubscribe below
                // removes it again when the view is released.
                View.OnRightClick += RightClickDispatcher;
            }
            protected override void UnsubscribeFromView()
            {
                base.UnsubscribeFromView();
                View.OnRightClick -= RightClickDispatcher;
            }
            void RightClickDispatcher() => OnRightClick?.Invoke();

            protected override string GetCaption()
            {
                return data.Name;
            }
            public void UpdateSorting(WayOfSortingEnum wayOfSorting)
            {
                // Key prefix by sort mode. ByName uses a constant prefix, so only the caption
                // decides. Every other value, including ByClashTestRole, uses the role prefix.
                string sortOrder = wayOfSorting switch
                {
                    WayOfSortingEnum.ByName => "name",
                    WayOfSortingEnum.ByCanView => canview2order(GetCanView()),
                    _ => role2order(ClashTestRole),
                };
                // The caption breaks ties within a group, for example "can.view.0" plus "." plus
                // the member's name when sorting by can-view.
                orderInGroup = sortOrder + "." + Caption;
            }

            protected override void RefreshView()
            {
                // Rows without a bound view have nothing to draw.
                if (View == null)
                    return;

                CanViewEnum canView = GetCanView();
                string canViewTooltip = GetCanViewToTooltipText(canView);
                string viewRoleString = role2string(ClashTestRole);

                View.Refresh(Caption, IsSelected, IsToggled, canView, viewRoleString, canViewTooltip, IsLocked, IsPassive);
            }

            static string canview2order(CanViewEnum canView)
            {
                // CanView sorts first, then CanNotView and None, then Multiply.
                return canView switch
                {
                    CanViewEnum.Multiply => "can.view.2",
                    CanViewEnum.CanView => "can.view.0",
                    CanViewEnum.CanNotView => "can.view.1",
                    CanViewEnum.None => "can.view.1",
                    _ => "can.view.1",
                };
            }

            /// <summary>
            /// Administrators sort first and NoRights late; a null role and any role not listed
            /// both get "role.99", so they come last.
            /// </summary>
            private static string role2order(ProjectMember.ClashTestRoleEnum? value)
            {
                if (value != null)
                {
                    switch (value.Value)
                    {
                        case ProjectMember.ClashTestRoleEnum.ProjectAdministrator:       return "role.00";
                        case ProjectMember.ClashTestRoleEnum.AllTestsAdministrator:      return "role.01";
                        case ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator:   return "role.02";
                        case ProjectMember.ClashTestRoleEnum.TestResultEditor:           return "role.03";
                        case ProjectMember.ClashTestRoleEnum.NoRights:                   return "role.09";
                    }
                }
                return "role.99";
            }
            private static string role2string(ProjectMember.ClashTestRoleEnum? value)
            {
                if (value != null)
                {
                    switch (value.Value)
                    {
                        case ProjectMember.ClashTestRoleEnum.ProjectAdministrator:       return UserText.ProjectAdministrator;
                        case ProjectMember.ClashTestRoleEnum.AllTestsAdministrator:      return UserText.ClashAdministrator;
                        case ProjectMember.ClashTestRoleEnum.CurrentTestAdministrator:   return UserText.TestAdministrator;
                        case ProjectMember.ClashTestRoleEnum.TestResultEditor:           return UserText.ClashResultsEditor;
                        case ProjectMember.ClashTestRoleEnum.NoRights:                   return UserText.NoRights;
                        default:                                                         return UserText.Unknown;
                    }
                }
                // A member with no role gets no role text at all, while an unlisted role shows the
                // Unknown text.
                return null;
            }

            string GetCanViewToTooltipText(CanViewEnum canView)
            {
                // With a single test only CanView gets a tooltip; with several tests Multiply and
                // CanView get their own texts, and every other state gets none.
                if (clashTests.Count == 1)
                {
                    string text = canView switch
                    {
                        CanViewEnum.CanView => "ProjectMember.Tooltip.Single.CanView".LocalizeString(),
                        _ => string.Empty
                    };
                    return text;
                }
                else
                {
                    var text = canView switch
                    {
                        CanViewEnum.Multiply => "ProjectMember.Tooltip.Many.Multiply".LocalizeString(),
                        CanViewEnum.CanView => "ProjectMember.Tooltip.Many.CanView".LocalizeString(),
                        _ => string.Empty,
                    };
                    return text;
                }
            }
        }
    }
}
