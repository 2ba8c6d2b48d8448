/*
 * Shows a searchable dropdown of users for picking an issue assignee, and reports the choice
 * through a callback once the dropdown is no longer expanded. OpenEdit stores the candidate list
 * and callback, builds one presenter per user, and groups recently chosen users when the list is
 * long. It then shows the dropdown, sized to the space below the opening button. Item clicks, the
 * reset button and assign-to-me only record a pending result and hide the dropdown;
 * InvokeCallBack, wired to the expanded-changed event, delivers that result and drops the callback
 * so it fires once per opening. CollapseDropdown clears the pending result first, so the callback
 * gets false and null.
 */
using System;
using System.Collections.Generic;
using DynamicDropdown;
using input2;
using issue.status;
using vim;
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation
{
    public class AssigneeEditController : IEditController, IToggleConsumer
    {
        /// <summary>
        /// Shared store of recently chosen assignee emails. Its MaxCount decides whether grouping
        /// is used, and its positions order the recent group.
        /// </summary>
        readonly LocalStringCollection recentUsers = LocalStringCollectionInstanceProvider.GetSingleton(LocalStringCollectionKeys.AssigneeEmailRecentUsers);

        readonly LocalDynamicDropdown localDropdown;
        readonly DynamicDropdownWithGenericListModel<UserPresenter> model;
        readonly List<UserPresenter> userPresenters = new();
        /// <summary>
        /// Visibility of the assign-to-me button, recomputed on each OpenEdit.
        /// </summary>
        readonly EventedProperty<bool> isActiveAssigneeButton = new();
        /// <summary>
        /// Delimiter line under the assign-to-me button; its value is derived in
        /// ResizeDropdownOnSearch.
        /// </summary>
        readonly EventedProperty<bool> isActiveAssigneeDelimeterButton = new();
        /// <summary>
        /// Created in CreateModel. Its NeedShowButton drives both the bottom line and the reset
        /// button, and is set on each opening from canSelectNone.
        /// </summary>
        ShowButtonInfo resetButtonState;

        Action<bool, UserSelectableData> callback;
        List<UserSelectableData> userCollection;
        /// <summary>
        /// Pending outcome for the next close: whether to apply, and which user (null means no
        /// assignee).
        /// </summary>
        bool isApplyCurrentResult;
        UserSelectableData currentResult;
        /// <summary>
        /// Height limit measured on each OpenEdit and reused by every search-driven resize.
        /// </summary>
        int availableSpace;

        public AssigneeEditController(LocalDynamicDropdown dropdown)
        {
            localDropdown = dropdown;
            model = CreateModel();
            // Every search change re-measures the list and the dropdown height.
            model.SearchPresenter.SearchValue.OnChanged += ResizeDropdownOnSearch;
            // Results are delivered on collapse rather than on click, so every way of closing
            // passes through InvokeCallBack.
            dropdown.OnExpandedChanged += InvokeCallBack;
        }

        public void OpenEdit(List<UserSelectableData> selectableAssignees, UserSelectableData currentAssignee, RectTransform openBtnTransform, Action<bool, UserSelectableData> callback, bool canSelectNone)
        {
            userCollection = selectableAssignees;
            this.callback = callback;
            // Resets the pending outcome so a choice from an earlier opening cannot be applied
            // now.
            isApplyCurrentResult = false;
            currentResult = null;
            // With no assignee the button shows; it is hidden only when the current user already
            // is the assignee.
            isActiveAssigneeButton.Value = currentAssignee == null || currentAssignee.Email != UserInfo.CurrentUser.EMail;
            resetButtonState.NeedShowButton.Value = canSelectNone;
            userPresenters.Clear();

            foreach (var userData in userCollection)
            {
                var userPresenter = aux.Singleton<DynamicElementPresenterFactory>.Instance.UserPresenter(userData, false, EditPresenter_OnItemClicked);
                userPresenters.Add(userPresenter);
                // Reference comparison: a user is pre-toggled only if currentAssignee is the same
                // object as the list entry.
                if (currentAssignee == userData)
                    userPresenter.IsToggled = true;
            }

            model.Presenter.SetListItems(userPresenters);
            // Example: with MaxCount 5, four users all go into the default group, while six users
            // are split by RefreshGroups.
            if (userPresenters.Count <= recentUsers.MaxCount)
                model.Presenter.SetAllItemInDefaultGroup();
            else
                model.Presenter.RefreshGroups();

            // Measured before Show, so the resize call below uses this opening's space.
            availableSpace = DropdownOpener.GetMaxAvailableVerticalDropdownSpace(openBtnTransform);

            localDropdown.Show(model, 0);
            // Sizes the dropdown for an empty search right after showing it.
            ResizeDropdownOnSearch(string.Empty);
            DropdownOpener.UpdatePositionBySquareButton(localDropdown.Root, openBtnTransform);
        }

        public void CollapseDropdown()
        {
            isApplyCurrentResult = false;
            currentResult = null;
            localDropdown.Hide();
        }

        DynamicDropdownWithGenericListModel<UserPresenter> CreateModel()
        {
            var builder = new DynamicDropdownWithGenericListModelBuilder<UserPresenter>(600, "Assignee dropdown");

            builder.TopModelBuilder
                   .AddSearch()
                   .AddSingleButton("Dropdown.Assignee.Button.AssignToMe", EditPresenter_AssigneeToMeHandler, isActiveAssigneeButton)
                   .AddLine(isActiveAssigneeDelimeterButton);

            // Recent-group membership is decided by email, and the group's sort key is the user's
            // recent position as text.
            builder.MiddleGenericListBuilder.ListWithRecent(presenter => recentUsers.Contains(presenter.data.Email), presenter =>
            {
                if (recentUsers.TryGetUserPosition(presenter.data.Email, out var position))
                    return position.ToString();

                Debug.LogError($"Can't find user with email = '{presenter.data.Email}' in local recent provider");
                // Fallback key for an email that Contains finds but whose position cannot be read.
                return "999";
            });

            resetButtonState = new ShowButtonInfo(EditPresenter_OnRestoreClicked);
            builder.BottomModelBuilder.AddLine(resetButtonState.NeedShowButton)
                .ControlsButtonsPresenterOld(resetButtonState);

            return builder.Build();
        }

        void ResizeDropdownOnSearch(string str)
        {
            model.Presenter.RefreshHeight();
            // Example: if the button is hidden, or the search filters the list down to height 0,
            // the delimiter is hidden too.
            isActiveAssigneeDelimeterButton.Value = isActiveAssigneeButton.Value && model.Presenter.height != 0;
            localDropdown.RefreshHeight(availableSpace);
        }

        private void EditPresenter_OnItemClicked(UserSelectableData AssigneeSelectable)
        {
            isApplyCurrentResult = true;
            currentResult = AssigneeSelectable;

            // Picking yourself is never recorded as a recent user.
            if (UserInfo.CurrentUser.EMail != currentResult.Email)
            {
                var contains = recentUsers.Contains(currentResult.Email);

                // Counted only when an already-recent user is picked again; Contains runs before
                // Add, so it sees the state before this pick.
                if (contains)
                    Statistics.AddStat(StatActionType.IARecentUserSelected);

                recentUsers.Add(currentResult.Email);
            }

            localDropdown.Hide();
        }
        private void EditPresenter_OnRestoreClicked()
        {
            // Reset applies a null user, which clears the assignee.
            isApplyCurrentResult = true;
            currentResult = null;
            localDropdown.Hide();
        }

        void InvokeCallBack()
        {
            // Expanding is ignored; only a collapse delivers the result.
            if (localDropdown.Expanded)
                return;

            callback?.Invoke(isApplyCurrentResult, currentResult);
            // Dropped so a later collapse cannot call the same callback again.
            callback = null;
        }

        void EditPresenter_AssigneeToMeHandler()
        {
            var currentUserMail = UserInfo.CurrentUser.EMail;
            // Null when the current user is not among the selectable users; isApplyCurrentResult
            // then becomes false and closing leaves the assignee unchanged.
            currentResult = userCollection.Find(u => u.Email == currentUserMail);
            isApplyCurrentResult = currentResult != null;
            Statistics.AddStat(StatActionType.IAAssignToMeClicked);
            localDropdown.Hide();
        }

        public bool IsActive => model.IsActive;
        /// <summary>
        /// Input handling and logging are forwarded to the dropdown model.
        /// </summary>
        public void Consume(IReusableData inputData) => model.Consume(inputData);
        public void Fill(Input2Log log)
        {
            log.Add("Assignee Edit Controller");
            model.Fill(log);
        }
    }
}
