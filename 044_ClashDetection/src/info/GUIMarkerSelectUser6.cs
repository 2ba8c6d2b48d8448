using amazon.lib;
using input2;
using System;
using ui6;
using UnityEngine;
using static vim.UserInfo;

namespace info
{
    public sealed class GUIMarkerSelectUser6 : IFieldEditorConsumer<IssueInfoData.SelectUserEdit>
    {
        private ListInfoPickerDropdown dropdown;

        private UserInfoSinglePickerPresenter presenter;

        private Action<UserSelectableData> OnDone;
        private Action OnCancel;
        private bool isApplyCurrentResult;
        private UserSelectableData currentResult;

        public RectTransform RectTransform => dropdown.RectTransform;

        string IFieldEditor.Title { set {} }

        public GUIMarkerSelectUser6(ListInfoPickerDropdown dropdown, UserInfoWithDetailDropdownItem itemPrefab)
        {
            this.dropdown = dropdown;
            presenter = new UserInfoSinglePickerPresenter();
            presenter.SetView(dropdown, itemPrefab);
            presenter.OnItemClicked += Presenter_OnItemClicked;
            presenter.OnResetClicked += Presenter_OnRestoreClicked;
            presenter.OnDropdownCollapsed += Presenter_OnDropdownCollapsed;
        }

        public void ToggleVisible(bool visible)
        {
            dropdown.Expanded = visible;
        }

        public bool IsOpen => dropdown.Expanded;

        public void Clear()
        {
            OnDone = null;
            OnCancel = null;
        }

        void IRefreshableBy<IssueInfoData.SelectUserEdit>.Refresh(IssueInfoData.SelectUserEdit data)
        {
            // Closing without a click or Reset after this point counts as a cancel.
            isApplyCurrentResult = false;
            OnDone = data.OnReturn;
            OnCancel = data.OnCancel;
            
            dropdown.SetBottomBarButtonsActive(data.canSelectNone, false, false);
            presenter.RefreshItems(data.users, true);
            presenter.RefreshSelection(data.current);
        }

        private void Presenter_OnItemClicked(UserSelectableData userSelectable)
        {
            isApplyCurrentResult = true;
            currentResult = userSelectable;
            dropdown.Expanded = false;
        }

        private void Presenter_OnRestoreClicked()
        {
            isApplyCurrentResult = true;
            // A null result applied means "no user" for the caller.
            currentResult = null;
            dropdown.Expanded = false;
        }

        private void Presenter_OnDropdownCollapsed()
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

        bool input2.IToggleConsumer.IsActive => presenter.IsActive;

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            presenter.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            presenter.Fill(log);
        }
    }
}
