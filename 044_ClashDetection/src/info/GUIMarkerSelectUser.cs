using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using input2;
using ui6;
using UnityEngine;
using vim;

namespace info
{
    public sealed class GUIMarkerSelectUser : IFieldEditorConsumer<IssueInfoData.SelectUserEdit>
    {
        public RectTransform RectTransform => dropdown.Root;

        string IFieldEditor.Title { set {} }
        
        /// <summary>
        /// Shows the "assign to me" button; Refresh recomputes it.
        /// </summary>
        private readonly EventedProperty<bool> isActiveAssigneeButton = new EventedProperty<bool>();
        /// <summary>
        /// The line below that button, shown only when the button is shown and the list has height.
        /// </summary>
        private readonly EventedProperty<bool> isActiveAssigneeDelimiterButton = new EventedProperty<bool>();

        private bool isApplyCurrentResult;
        private UserSelectableData currentResult;
        private readonly DynamicDropdown.ShowButtonInfo resetButtonState;
        private readonly DynamicDropdown.LocalDynamicDropdown dropdown;
        private readonly List<DynamicDropdown.UserPresenter> userPresenters = new List<DynamicDropdown.UserPresenter>();
        private List<UserSelectableData> usersCollection;
        private DynamicDropdown.DynamicDropdownWithGenericListModel<DynamicDropdown.UserPresenter> model;
        private readonly LocalStringCollection recentUsers;
        private System.Action<UserSelectableData> OnDone;
        private System.Action OnCancel;
        /// <summary>
        /// The last height given by RefreshAvailableSize; every height refresh reuses it.
        /// </summary>
        private int availableHeight;

        public GUIMarkerSelectUser(DynamicDropdown.LocalDynamicDropdown dropdown)
        {
            this.dropdown = dropdown;
            this.recentUsers =
                LocalStringCollectionInstanceProvider.GetSingleton(LocalStringCollectionKeys.RecentIssueUsers);
            resetButtonState = new DynamicDropdown.ShowButtonInfo(Reset);
            
            dropdown.OnExpandedChanged += DropdownCollapsedHandler;
        }

        /// <summary>
        /// Builds the model only on the first call, so the layout and the search subscription are
        /// set up once.
        /// </summary>
        private void InitModel()
        {
            if (model != null) 
            {
                return;
            }
            
            var builder = new DynamicDropdown.DynamicDropdownWithGenericListModelBuilder<DynamicDropdown.UserPresenter>(650f, "Assignee dropdown");
            builder.TopModelBuilder
                .AddSearch()
                .AddSingleButton("Dropdown.Assignee.Button.AssignToMe", Presenter_AssigneeToMeHandler, isActiveAssigneeButton)
                .AddLine(isActiveAssigneeDelimiterButton);
            builder.MiddleGenericListBuilder
                .ListWithRecent(p => recentUsers.Contains(p.data.Email), p =>
                {
                    // The sort key is the user's position in the recent list, as a string.
                    if (recentUsers.TryGetUserPosition(p.data.Email, out var position))
                    {
                        return position.ToString();
                    }

                    Debug.LogError($"Can't find user with email = '{p.data.Email}' in local recent provider");
                    // A user marked recent but with no position falls back to "999".
                    return "999";
                });
            builder.BottomModelBuilder
                .AddLine(resetButtonState.NeedShowButton)
                .ControlsButtonsPresenterOld(resetButtonState);
            model = builder.Build();
            model.SearchPresenter.SearchValue.OnChanged += ResizeDropdownOnSearch;
        }

        /// <summary>
        /// Recomputes the list height after each search change. If a search leaves the list with
        /// zero height, the delimiter line is hidden.
        /// </summary>
        private void ResizeDropdownOnSearch(string a)
        {
            model.Presenter.RefreshHeight();
            isActiveAssigneeDelimiterButton.Value = isActiveAssigneeButton.Value && model.Presenter.height != 0;
            dropdown.RefreshHeight(availableHeight);
        }

        private DynamicDropdown.UserPresenter ConvertToPresenter(UserSelectableData data)
        {
            return aux.Singleton<DynamicDropdown.DynamicElementPresenterFactory>.Instance.UserPresenter(data,
                false, Presenter_OnItemClicked);
        }

        public void ToggleVisible(bool visible)
        {
            if (visible)
            {
                // Expects Refresh to have built the model already.
                dropdown.Show(model);
                ResizeDropdownOnSearch(string.Empty);
            }
            else
            {
                dropdown.Hide();
            }
        }

        public void Clear()
        {
            OnDone = null;
            OnCancel = null;
        }

        public void ToggleAutoUpdateHeight(bool enable)
        {
            // Turning auto-update on stops the dropdown from using the available height.
            dropdown.UseAvailableHeight = !enable;
            dropdown.RefreshHeight(availableHeight);
        }

        public void RefreshAvailableSize(int availableHeight)
        {
            this.availableHeight = availableHeight;
            dropdown.RefreshHeight(availableHeight);
        }

        void IRefreshableBy<IssueInfoData.SelectUserEdit>.Refresh(IssueInfoData.SelectUserEdit data)
        {
            OnDone = data.OnReturn;
            OnCancel = data.OnCancel;
            usersCollection = data.users;
            currentResult = null;
            isApplyCurrentResult = false;
            resetButtonState.NeedShowButton.Value = data.canSelectNone;
            // The button is hidden only for a single value already assigned to the current user.
            isActiveAssigneeButton.Value = data.IsMultipleValue 
                || data.current == null 
                || data.current.Email != UserInfo.CurrentUser.EMail;
            
            InitModel();

            userPresenters.Clear();
            foreach (var x in data.users)
            {
                var presenter = ConvertToPresenter(x);
                userPresenters.Add(presenter);

                // The match is by reference, so the current user is toggled only if it is the same
                // object as a list entry.
                if (data.current == x)
                {
                    presenter.IsToggled = true;
                }
            }
            model.Presenter.SetListItems(userPresenters);
            
            // When there are no more users than the recent list can hold, grouping by recency adds
            // nothing, so all go into one default group.
            if (userPresenters.Count <= recentUsers.MaxCount)
            {
                model.Presenter.SetAllItemInDefaultGroup();
            }
            else
            {
                model.Presenter.RefreshGroups();
            }
        }

        private void DropdownCollapsedHandler()
        {
            if (isApplyCurrentResult)
            {
                OnDone?.Invoke(currentResult);
            }
            else
            {
                OnCancel?.Invoke();
            }
        }

        private void Reset()
        {
            currentResult = null;
            isApplyCurrentResult = true;
            dropdown.Hide();
        }

        /// <summary>
        /// Choosing someone other than oneself records them as recent. The statistic is counted
        /// only when that user was already recent.
        /// </summary>
        private void Presenter_OnItemClicked(UserSelectableData userSelectable)
        {
            currentResult = userSelectable;
            isApplyCurrentResult = true;

            if (UserInfo.CurrentUser.EMail != currentResult.Email)
            {
                if (recentUsers.Contains(currentResult.Email))
                    Statistics.AddStat(StatActionType.IssueAndViewpointAssigneeSelect);

                recentUsers.Add(currentResult.Email);
            }
            
            dropdown.Hide();
        }

        private void Presenter_AssigneeToMeHandler()
        {
            var currentUserMail = UserInfo.CurrentUser.EMail;
            // Null if the current user is not in the collection.
            currentResult = usersCollection.Find(u => u.Email == currentUserMail);
            isApplyCurrentResult = currentResult != null;
            Statistics.AddStat(StatActionType.IssueAndViewpointAssigneeButton);
            dropdown.Hide();
        }
        
        /// <summary>
        /// Before the first Refresh the model is null, so the editor reports inactive and ignores
        /// input.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => model?.IsActive == true;

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            model?.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            model?.Fill(log);
        }
    }
}
