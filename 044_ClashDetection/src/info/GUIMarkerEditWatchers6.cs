using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using vim;
using static vim.UserInfo;

namespace info
{
    public class GUIMarkerEditWatchers6 : IFieldEditorConsumer<IssueInfoData.WatchersEdit>
    {
        private ListInfoPickerDropdown dropdown;
        private UserInfoMultiPickerPresenter presenter;
        private Action<List<UserSelectableData>> OnDone;
        private Action OnCancel;
        /// <summary>
        /// Set to true by Refresh, Apply and Restore, and to false by Cancel or Esc. Clear leaves
        /// it alone.
        /// </summary>
        private bool isApplyCurrentResult;

        /// <summary>
        /// The working selection, kept apart from the presenter so it can be rebuilt and handed
        /// back on close.
        /// </summary>
        private HashSet<UserSelectableData> selectedUserDatas = new HashSet<UserSelectableData>();

        public RectTransform RectTransform => dropdown.RectTransform;
        
        string IFieldEditor.Title { set {} }

        public GUIMarkerEditWatchers6(ListInfoPickerDropdown dropdown, UserInfoWithDetailDropdownItem itemPrefab)
        {
            this.dropdown = dropdown;
            presenter = new UserInfoMultiPickerPresenter();
            presenter.SetView(dropdown, itemPrefab);
            presenter.OnChangeSelectItemsRequested += Presenter_OnChangeSelectItemsRequested;
            presenter.OnClearSelectionClicked += Presenter_OnClearSelectionClicked;
            presenter.OnResetClicked += Presenter_OnRestoreClicked;
            presenter.OnCancelClicked += Presenter_OnCancelClicked;
            presenter.OnCancelByEscape += Presenter_OnCancelClicked;
            presenter.OnApplyClicked += Presenter_OnApplyClicked;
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
            selectedUserDatas.Clear();
        }

        void IRefreshableBy<IssueInfoData.WatchersEdit>.Refresh(IssueInfoData.WatchersEdit data)
        {
            isApplyCurrentResult = true;
            OnDone = data.OnReturn;
            OnCancel = data.OnCancel;
            // The set is emptied first so a previous session's picks don't carry over; a null
            // watcher list leaves it empty.
            selectedUserDatas.Clear();
            if (data.watchers != null)
            {
                foreach (var w in data.watchers)
                {
                    selectedUserDatas.Add(w); 
                }
            }
            
            presenter.RefreshItems(data.users, true);
            presenter.RefreshSelection(selectedUserDatas);
            presenter.RegroupBySelection();
            dropdown.SetBottomBarButtonsActive(data.canSelectNone, true, true);
        }

        private void Presenter_OnChangeSelectItemsRequested(IEnumerable<UserSelectableData> changedUsers, bool changedValue)
        {
            foreach (var user in changedUsers)
            {
                if (changedValue)
                {
                    selectedUserDatas.Add(user);
                }
                else
                {
                    // Removal matches by IsSameData rather than by reference, so an equal entry
                    // from another source is removed too.
                    selectedUserDatas.RemoveWhere(x => x.IsSameData(user));
                }
            }

            // The presenter is told whether the selection is now empty.
            var isNeedClearButton = !selectedUserDatas.Any();
            presenter.RefreshSelection(selectedUserDatas, isNeedClearButton);
        }

        private void Presenter_OnClearSelectionClicked()
        {
            selectedUserDatas.Clear();
            presenter.RefreshSelection(selectedUserDatas, true);
        }

        private void Presenter_OnRestoreClicked()
        {
            isApplyCurrentResult = true;
            selectedUserDatas.Clear();
            // Emptying the set and applying makes the collapse report null to OnDone.
            dropdown.Expanded = false;
        }
        
        private void Presenter_OnCancelClicked()
        {
            isApplyCurrentResult = false;
            dropdown.Expanded = false;
        }
        
        private void Presenter_OnApplyClicked()
        {
            isApplyCurrentResult = true;
            dropdown.Expanded = false;
        }

        private void Presenter_OnDropdownCollapsed()
        {
            if (isApplyCurrentResult)
            {
                // An empty selection is reported as null rather than an empty list.
                var watchers = selectedUserDatas.Any() ? selectedUserDatas.ToList() : null;
                OnDone?.Invoke(watchers);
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
