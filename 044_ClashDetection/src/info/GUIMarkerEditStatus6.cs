/*
 * Custom-status picker that shows status names in a ListInfoPickerDropdown through an
 * IssueCustomStatusPickerPresenter. Refresh filters the available statuses, feeds their names to
 * the presenter, sizes the dropdown and stores the callbacks. When the presenter reports a
 * collapse while folded, the selected name is returned, or cancel is called if none is selected,
 * and then the callbacks are cleared. Reset returns null straight away.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

using vim;

namespace info
{
    public class GUIMarkerEditStatus6 : IFieldEditorConsumer<IssueInfoData.StatusEdit>
    {

        private readonly ListInfoPickerDropdown dropdown;
        private readonly issue.status.IssueCustomStatusPickerPresenter customStatusDropdownPresenter = new issue.status.IssueCustomStatusPickerPresenter();

        private Action<String> onReturn;
        private Action onCancel;


        #region IFieldEditor

        public RectTransform RectTransform { get { return dropdown.RectTransform; } }

        string IFieldEditor.Title { set { } }

        #endregion

        public GUIMarkerEditStatus6(
            ListInfoPickerDropdown dropdownView,
            CustomStatusDropdownItem dropdownItemView)
        {
            dropdown = dropdownView;
            customStatusDropdownPresenter.SetView(dropdownView, dropdownItemView);
            customStatusDropdownPresenter.OnDropdownCollapsed += Dropdown_OnDropdownCollapsed;

            dropdown.OnResetClicked += Dropdown_OnResetClicked;
        }

        #region IRefreshableBy<StatusEdit>

        public void Refresh(IssueInfoData.StatusEdit data)
        {
            dropdown.SetBottomBarButtonsActive(data.canSelectNone, false, false);

            IEnumerable<Marker.CustomStatus> filteredStatuses = data.availableStatuses;

            if (!data.canClose)
            {
                // When closing is not allowed, statuses in the done category are removed from the
                // list.
                filteredStatuses = filteredStatuses.Where(s => !CustomStatusHelper.IsDoneCategory(s));
            }

            // The filter is evaluated once, so the names and the row count come from the same
            // list.
            var filtered = filteredStatuses.ToList();
            customStatusDropdownPresenter.Items = filtered.Select(s => s.Name);
            // Height is 32 per row; for example, 5 statuses give 160.
            dropdown.RefreshHeight(filtered.Count() * 32);

            onReturn = data.OnReturn;
            onCancel = data.OnCancel;
        }

        #endregion

        #region Cleanable.Clear

        public void Clear()
        {
            onReturn = null;
            onCancel = null;
        }

        #endregion

        #region Toggle

        public void ToggleVisible(bool enable)
        {
            // Unfolds only when currently folded and enable is true; any other call folds, so
            // ToggleVisible(true) on an open dropdown closes it.
            if(customStatusDropdownPresenter.IsUnfolded == false && enable == true)
            {
                customStatusDropdownPresenter.Unfold(dropdown.RectTransform, null);
            }
            else
            {
                customStatusDropdownPresenter.Fold();
            }
        }

        #endregion

        #region Handle

        void Dropdown_OnDropdownCollapsed()
        {
            // Acts only once the presenter reports itself folded; otherwise the event is ignored.
            if (customStatusDropdownPresenter.IsUnfolded == false)
            {
                if (customStatusDropdownPresenter.SelectedItem.Value != null)
                {
                    onReturn?.Invoke(customStatusDropdownPresenter.SelectedItem.Value);
                }
                else
                {
                    onCancel?.Invoke();
                }
                // Callbacks are cleared after reporting, so a later collapse before the next
                // Refresh reports nothing.
                Clear();
            }
        }

        void Dropdown_OnResetClicked()
        {
            // Reset returns null without folding the dropdown or clearing the callbacks.
            onReturn?.Invoke(null);
        }

        #endregion

        #region input2 consumers

        #region IToggleConsumer

        bool input2.IToggleConsumer.IsActive
        {
            // Active state follows the presenter's unfolded state.
            get { return customStatusDropdownPresenter.IsUnfolded; }
        }

        #endregion
        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            customStatusDropdownPresenter.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            customStatusDropdownPresenter.Fill(log);
        }

        #endregion
    }
}
