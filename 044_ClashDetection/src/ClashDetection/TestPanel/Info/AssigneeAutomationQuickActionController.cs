/*
 * Edits one simple issue-automation field, the assignee email or the issue custom type, across a
 * list of clash tests at once. Each controller inherits from BaseMultiEditFieldController:
 * GetViewData builds the row's display state, and the row's edit handler calls TryOpenEditView,
 * whose true result marks the edit view as open. A choice in the dropdown goes to ApplyEditResult,
 * which writes the value into every clash test in the list. Collapsing the dropdown calls
 * HandleEditViewClosed, which clears the open flag and refreshes the row. SetView must run before
 * the edit view opens, because the dropdown or picker reference is captured there.
 */
using System.Collections.Generic;
using DynamicDropdown;
using info;
using vim;
using aux;
using amazon.lib;
using UnityEngine;
using Evvirel.Clashes;
using input2;
using System.Linq;
using ClashDetection.IssueAutomation;
using services;


namespace ClashDetection.TestPanel.Info
{
    /// <summary>
    /// Shows the shared assignee of the clash tests and edits it through a searchable user
    /// dropdown. The presenter list is rebuilt each time the dropdown opens, and recent assignees
    /// get their own group.
    /// </summary>
    public class AssigneeAutomationQuickActionController : BaseMultiEditFieldController<IssueInfoData.CommonInfo, CommonEditableInfoView>, IToggleConsumer
    {
        /// <summary>
        /// Cleared and refilled on every TryOpenEditView, so it holds only the users from the
        /// latest opening.
        /// </summary>
        private readonly List<UserPresenter> userPresenters = new List<UserPresenter>();
        /// <summary>
        /// Obtained from a singleton provider under the RecentAssignees key, so every holder of
        /// that key shares the same recent list. It drives recent grouping, the recent sort order,
        /// and the recent-pick statistic.
        /// </summary>
        private readonly LocalStringCollection recentUsers;

        /// <summary>
        /// Controls the "assign to me" button. It is set on each opening and hidden when every test
        /// is already assigned to the current user.
        /// </summary>
        private readonly EventedProperty<bool> isActiveAssigneeButton = new EventedProperty<bool>();
        /// <summary>
        /// Controls the line under the "assign to me" button; ResizeDropdownOnSearch recomputes it
        /// after each height change.
        /// </summary>
        private readonly EventedProperty<bool> isActiveAssigneeDelimeterButton = new EventedProperty<bool>();

        private readonly DynamicDropdownWithGenericListModel<UserPresenter> model;
        /// <summary>
        /// Its NeedShowButton value shows or hides both the bottom reset button and the line above
        /// it.
        /// </summary>
        private readonly ShowButtonInfo resetButtonState;

        private List<UserSelectableData> selectableUsers;
        private LocalDynamicDropdown localDropdown;
        /// <summary>
        /// Measured on each opening and reused by every later resize caused by a search change.
        /// </summary>
        private int availableSpace;

        protected override bool HasLocalizableViewData => true;


        public AssigneeAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests)
        {
            recentUsers = LocalStringCollectionInstanceProvider.GetSingleton(LocalStringCollectionKeys.RecentAssignees);
            resetButtonState = new ShowButtonInfo(EditPresenter_OnRestoreClicked);
            model = CreateModel();
            // Subscribed once for the controller's lifetime, so every change to the search text
            // re-measures the list.
            model.SearchPresenter.SearchValue.OnChanged += ResizeDropdownOnSearch;
        }


        protected override CommonEditableInfoView GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.assigneeInfo;
        }

        protected override IssueInfoData.CommonInfo GetViewData()
        {
            string assigneeEmail;
            // IsSameFields compares all tests' assignee emails with EmailsAreEqual and outputs the
            // shared value; a mismatch makes hasMultipleValues true.
            bool hasMultipleValues = !ListUtil.IsSameFields(clashTests, (ct) => ct.GetSimpleAutomationAssigneeEmail(), IsSameAssigneeEmail, out assigneeEmail);
            // Inherited only when there is one shared non-empty email and every test's automation
            // settings lack their own Assignee field.
            bool isInterited = !hasMultipleValues && !string.IsNullOrEmpty(assigneeEmail) && clashTests.TrueForAll(CheckAssigneeIsInherited);
            string userName = Singleton<AccountController>.Instance.GetUserName(assigneeEmail);
            // The display mode depends on whether the email maps to a user name and whether the
            // tests disagree.
            var viewMode = BaseMultiModeEditableInfoView.GetModeFor(!string.IsNullOrEmpty(userName), hasMultipleValues);
            
            string warningCaption = null;
            // The missing-user warning applies only to a single shared email that the account
            // controller cannot find.
            if (!hasMultipleValues && !string.IsNullOrEmpty(assigneeEmail)) 
            {
                if (Singleton<AccountController>.Instance.FindUser(assigneeEmail) == null)
                {
                    warningCaption = UserText.ClashDetection_AssigneeMissing.FormatString(assigneeEmail);
                }
            }
            return new IssueInfoData.CommonInfo(GetBaseData(warningCaption), userName, viewMode, isInterited);
        }


        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            localDropdown = view.dynamicDropdown;
            localDropdown.OnExpandedChanged += EditPresenter_OnDropdownCollapsed;
        }

        public override void ReleaseView()
        {
            localDropdown.OnExpandedChanged -= EditPresenter_OnDropdownCollapsed;
            localDropdown = null;
            base.ReleaseView();
        }


        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
            // Fetched anew from the account service on every opening, so the list reflects the
            // current accounts.
            selectableUsers = UserSelectableData.GetListFromAccountService();

            // Only the first test's Assignee field decides which user appears toggled and whether
            // the reset button shows.
            MultipleValuesField<string> assigneeEmail = clashTests.First().Assignee;

            // Stays true only if every test's email equals the current user's. For example, if one
            // of two tests is assigned to someone else, it becomes false and "assign to me" is
            // shown.
            bool isNoOneOnMyTodoList = true;
            foreach (var ct in clashTests)
            {
                string email = ct.GetSimpleAutomationAssigneeEmail();
                if (UserInfo.CurrentUserEMail != email)
                {
                    isNoOneOnMyTodoList = false;
                }
                // Item1 of the returned tuple is read as the not-found flag. Only emails where it
                // is false are passed to TryFindOrAddInCollection with the selectable list.
                var assigneeIssue = AdvancedAutomationHelper.GetAssigneeWarning(email);
                bool assigneeIsNotFound = assigneeIssue.Item1;
                if (!assigneeIsNotFound)
                {
                    UserSelectableData.TryFindOrAddInCollection(email, selectableUsers);
                }
            }
            isActiveAssigneeButton.Value = !isNoOneOnMyTodoList;

            // Reset is offered when the first test's field holds several values or any value at
            // all.
            resetButtonState.NeedShowButton.Value = assigneeEmail.IsMultiple || assigneeEmail.Value != null;

            userPresenters.Clear();
            foreach (var selectableData in selectableUsers)
            {
                var userPresenter = Singleton<DynamicElementPresenterFactory>.Instance.UserPresenter(selectableData, false, EditPresenter_OnItemClicked);
                userPresenters.Add(userPresenter);
                if (assigneeEmail.Value == selectableData.Email)
                {
                    userPresenter.IsToggled = true;
                }
            }
            model.Presenter.SetListItems(userPresenters);
            // If all users fit within the recent list's capacity, they go into one default group.
            // Otherwise RefreshGroups splits out the recent ones.
            if (userPresenters.Count <= recentUsers.MaxCount)
            {
                model.Presenter.SetAllItemInDefaultGroup();
            }
            else
            {
                model.Presenter.RefreshGroups();
            }

            // Measured before Show and the first resize, so the height refresh below has a limit
            // to fit into.
            availableSpace = DropdownOpener.GetMaxAvailableVerticalDropdownSpace(sourceTransform);
            localDropdown.Show(model);
            // Runs the search-resize logic once with empty text to set the initial height and
            // delimiter state.
            ResizeDropdownOnSearch(string.Empty);

            DropdownOpener.UpdatePositionBySquareButton(localDropdown.Root, sourceTransform);

            return true;
        }


        private DynamicDropdownWithGenericListModel<UserPresenter> CreateModel()
        {
            var builder = new DynamicDropdownWithGenericListModelBuilder<UserPresenter>(600, "Assignee dropdown");
            builder.TopModelBuilder
                .AddSearch()
                .AddSingleButton("Dropdown.Assignee.Button.AssignToMe", EditPresenter_AssigneeToMeHandler, isActiveAssigneeButton)
                        .AddLine(isActiveAssigneeDelimeterButton);

            // A presenter counts as recent when its email is in recentUsers. Its sort key is its
            // recent position as a string, for example 2 becomes "2". A recent user with no
            // position logs an error and gets "999".
            builder.MiddleGenericListBuilder
                .ListWithRecent(
                    presenter => recentUsers.Contains(presenter.data.Email),
                    presenter => {
                        if (recentUsers.TryGetUserPosition(presenter.data.Email, out int position))
                        {
                            return position.ToString();
                        }
                        Debug.LogError($"Can't find user with email = '{presenter.data.Email}' in local recent provider");
                        return "999";
                    });

            builder.BottomModelBuilder
                  .AddLine(resetButtonState.NeedShowButton)
                  .ControlsButtonsPresenterOld(resetButtonState);

            return builder.Build();
        }

        /// <summary>
        /// Applies the current user's email and records a statistic, but only while the edit view
        /// is open.
        /// </summary>
        private void EditPresenter_AssigneeToMeHandler()
        {
            if (isEditViewOpen)
            {
                string email = UserInfo.CurrentUser.EMail;
                ApplyEditResult(email);
                Statistics.AddStat(StatActionType.CLASH_TEST_AUTOMATION_13_SET_ASSIGNEE_TO_ME);
            }
            else
            {
                Debug.LogError($"Unexpected OnItemClicked when editor is not open");
            }
        }

        private void EditPresenter_OnItemClicked(UserSelectableData selectableUser)
        {
            if (isEditViewOpen)
            {
                ApplyEditResult(selectableUser.Email);
            }
            else
            {
                Debug.LogError($"Unexpected OnItemClicked when editor is not open");
            }
        }

        /// <summary>
        /// Applies null, which clears the assignee on every test.
        /// </summary>
        private void EditPresenter_OnRestoreClicked()
        {
            if (isEditViewOpen)
            {
                ApplyEditResult(null);
            }
            else
            {
                Debug.LogError($"Unexpected OnRestoreClicked when editor is not open");
            }
        }

        /// <summary>
        /// OnExpandedChanged fires on both expanding and collapsing, so only the collapsed state
        /// leads to closing.
        /// </summary>
        private void EditPresenter_OnDropdownCollapsed()
        {
            if (localDropdown.Expanded)
            {
                return;
            }

            HandleEditViewClosed();
        }

        private void ApplyEditResult(string email)
        {
            // The current user's own email is never stored in recents. Picking someone already in
            // recents records a statistic before Add.
            if (email != UserInfo.CurrentUser.EMail)
            {
                if (recentUsers.Contains(email))
                {
                    Statistics.AddStat(StatActionType.CLASH_TEST_AUTOMATION_14_SET_ASSIGNEE_LAST_5);
                }
                recentUsers.Add(email);
            }

            localDropdown.Hide();

            foreach (var clashTest in clashTests)
            {
                // A failure is logged for that test and the loop goes on to the rest; tests
                // already changed stay changed.
                ResultInfo result = clashTest.SetSimpleAutomationAssignee(email);
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation assignee for clash test {0} - result {1}", clashTest.Name, result);
                }
            }
        }

        private static bool CheckAssigneeIsInherited(ClashTestDataWrapper clashTest)
        {
            // A null anywhere in the chain, or a value of another type, makes the pattern fail, so
            // such a test counts as not inherited.
            return clashTest.Data?.Revision?.Customization?.IssueAutomation is SClashesTestIssueAutomation automationSettings
                && !automationSettings.IsExist(SClashesTestIssueAutomation.Field.Assignee);
        }

        private static bool IsSameAssigneeEmail(string a, string b)
        {
            return AccountController.EmailsAreEqual(a, b);
        }

        private void ResizeDropdownOnSearch(string a)
        {
            model.Presenter.RefreshHeight();
            // The delimiter needs both the active button and a list with nonzero height. A search
            // that filters out every user hides the delimiter.
            isActiveAssigneeDelimeterButton.Value = isActiveAssigneeButton.Value && model.Presenter.height != 0;
            // Null-conditional, because the search subscription made in the constructor can fire
            // before SetView or after ReleaseView.
            localDropdown?.RefreshHeight(availableSpace);
        }

        /// <summary>
        /// IToggleConsumer members forward activity, input and logging to the dropdown model.
        /// </summary>
        public bool IsActive => model.IsActive;

        public void Consume(IReusableData inputData)
        {
            model.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Assignee quick action");
            model.Fill(log);
        }
    }


    /// <summary>
    /// Shows the shared issue custom type of the clash tests and edits it through an
    /// IssueTypePickerPresenter list picker.
    /// </summary>
    public class CustomTypeAutomationQuickActionController : BaseMultiEditFieldController<IssueInfoData.CustomType, IssueTypeEditableInfoView>, IToggleConsumer
    {
        private ListInfoPickerDropdown editView;
        /// <summary>
        /// Its click, reset and collapse events are subscribed in the constructor and stay for the
        /// controller's lifetime.
        /// </summary>
        private issue.status.IssueTypePickerPresenter editPresenter = new issue.status.IssueTypePickerPresenter(true);

        protected override bool HasLocalizableViewData => true;


        public CustomTypeAutomationQuickActionController(List<ClashTestDataWrapper> clashTests) : base(clashTests)
        {
            editPresenter.OnItemClicked += EditPresenter_OnItemClicked;
            editPresenter.OnResetClicked += EditPresenter_OnRestoreClicked;
            editPresenter.OnDropdownCollapsed += EditPresenter_OnDropdownCollapsed;
        }

        protected override IssueTypeEditableInfoView GetView(ClashTestSettingsPanel view)
        {
            return view.multiActionsInfo.customTypeInfo;
        }

        protected override IssueInfoData.CustomType GetViewData()
        {
            // The tuple holds the shared name, the disagreement flag and the inherited flag.
            var (customTypeName, hasMultipleValues, isInterited) = CheckIsMultipleAndInherited(clashTests);

            string warningUnknownCustomType = AdvancedAutomationHelper.GetIssueCustomTypeWarning(customTypeName);

            return new IssueInfoData.CustomType() {
                baseData = GetBaseData(warningUnknownCustomType),
                IsMultiple = hasMultipleValues,
                isInherited = isInterited,
                customTypeName = customTypeName
            };
        }

        public override void SetView(ClashTestSettingsPanel view)
        {
            base.SetView(view);
            editView = view.customTypePicker;
            editPresenter.SetView(editView, view.dropdownItemCustomType);
        }

        public override void ReleaseView()
        {
            editPresenter.ReleaseView();
            editView = null;
            base.ReleaseView();
        }


        protected override bool TryOpenEditView(RectTransform sourceTransform)
        {
             // Only the inherited flag, Item3, is used here.
             var isNotMultipleAndInheritedAutomation = CheckIsMultipleAndInherited(clashTests);
            bool isInherited = isNotMultipleAndInheritedAutomation.Item3;

            List<string> allCustomTypesSorted = CustomStatusHelper.GetSortedListOfCustomTypes().Select(ct => ct.Name).ToList();
            // With no custom types defined, it returns false, so the base class never marks the
            // edit view as open.
            if (allCustomTypesSorted.Count == 0) 
            {
                return false;
            }

            editPresenter.Items = allCustomTypesSorted;
            editPresenter.RefreshItems(allCustomTypesSorted, true);

            // The first bottom-bar button is active only when the type is not inherited; the other
            // two stay off.
            editView.SetBottomBarButtonsActive(!isInherited, false, false);
            // The height is 32 per item; for example, 5 types give 160.
            editView.RefreshHeight(allCustomTypesSorted.Count * 32);
            ToggleVisible(true);

            DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, sourceTransform);
            return true;
        }

        private void EditPresenter_OnItemClicked(string typeSelectable)
        {
            // An empty or null selection logs an error and changes nothing.
            if (!string.IsNullOrEmpty(typeSelectable))
            {
                ApplyEditResult(typeSelectable);
                ToggleVisible(false);
            }
            else
            {
                Debug.LogError($"Unexpected OnItemClicked when editor is not open");
            }
        }

        private void EditPresenter_OnRestoreClicked()
        {
            if (isEditViewOpen)
            {
                ApplyEditResult(null);
                ToggleVisible(false);
            }
            else
            {
                Debug.LogError($"Unexpected OnRestoreClicked when editor is not open");
            }
        }

        private void EditPresenter_OnDropdownCollapsed()
        {
            HandleEditViewClosed();
        }
             

        private void ApplyEditResult(string newCustomType)
        {
            foreach (var clashTest in clashTests)
            {
                var result = clashTest.SetSimpleAutomationCustomType(newCustomType);
                if (!result.IsOk)
                {
                    Debug.LogErrorFormat("Failed to set issue automation custom type for clash test {0} - result {1}", clashTest.Name, result);
                }
            }
        }


        private void ToggleVisible(bool enable)
        {
            // The non-short-circuit & evaluates both sides. The picker unfolds only when it is
            // folded and enable is true; every other case folds it.
            if (!editPresenter.IsUnfolded & enable)
            {
                editPresenter.Unfold(editView.RectTransform, editPresenter.SelectedItem.Value);
                return;
            }
            editPresenter.Fold();
        }

        private static bool IsSameCustomType(string a, string b)
        {
            // Null and empty count as the same type, so tests with no type and tests with an empty
            // type do not show as multiple.
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) {
                return true;
            }
            return a == b;
        }

        private static (string, bool, bool) CheckIsMultipleAndInherited(List<ClashTestDataWrapper> clashTests)
        {
            string customTypeName;
            bool hasMultipleValues = !ListUtil.IsSameFields(clashTests, (ct) => ct.GetSimpleAutomationCustomType(), IsSameCustomType, out customTypeName);
            // Inherited only for one shared non-empty type that every test reports as inherited.
            bool isInherited = !hasMultipleValues && !string.IsNullOrEmpty(customTypeName) && clashTests.TrueForAll(ct => ct.CheckCustomTypeIsInherited());
            return (customTypeName, hasMultipleValues, isInherited);
        }


        public bool IsActive => editPresenter.IsActive;

        public void Consume(IReusableData inputData)
        {
            editPresenter.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Issue type quick action");
            editPresenter.Fill(log);
        }
    }
}
