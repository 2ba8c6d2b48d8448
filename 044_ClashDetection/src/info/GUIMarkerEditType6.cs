using input2;
using System;
using System.Linq;
using ui6;
using UnityEngine;
using vim;
using static vim.Marker;

namespace info
{
    public class GUIMarkerEditType6 : IFieldEditorConsumer<IssueInfoData.TypeEdit>
    {
        private readonly ListInfoPickerDropdown dropdown;

        private Action<string> onReturn;
        private Action onCancel;
        private string orderingHelperString;
        private IssueInfoData.TypeEdit? currentData;
        private readonly issue.status.IssueTypePickerPresenter typeDropdownPresenter 
            = new issue.status.IssueTypePickerPresenter(true);

        public RectTransform RectTransform => dropdown.RectTransform;

        string IFieldEditor.Title { set {} }

        public GUIMarkerEditType6(ListInfoPickerDropdown dropdownView, CustomTypeDropdownItem dropdownItemView)
        {
            dropdown = dropdownView;
            typeDropdownPresenter.SetView(dropdownView, dropdownItemView);
            typeDropdownPresenter.OnDropdownCollapsed += Dropdown_OnDropdownCollapsed;
            dropdown.OnResetClicked += Dropdown_OnResetClicked;
        }

        /// <summary>
        /// The collapse event is ignored while the presenter still reports itself unfolded.
        /// </summary>
        private void Dropdown_OnDropdownCollapsed()
        {
            if (typeDropdownPresenter.IsUnfolded)
            {
                return;
            }
            
            if (typeDropdownPresenter.SelectedItem.Value != null)
            {
                onReturn?.Invoke(typeDropdownPresenter.SelectedItem.Value);
            }
            else
            {
                onCancel?.Invoke();
            }
            
            // Dropping the callbacks after reporting keeps a later collapse from reporting the
            // same edit a second time.
            Clear();
        }

        public void Refresh(IssueInfoData.TypeEdit data)
        {
            dropdown.SetBottomBarButtonsActive(data.canSelectNone, false, false);
            var names = CustomStatusHelper.GetSortedListOfCustomTypes()
                .Select(t => t.Name)
                .ToArray();
            typeDropdownPresenter.Items = names;
            // The height is 32 per item, e.g. 5 types give 160.
            dropdown.RefreshHeight(names.Length * 32);
            currentData = data;
            onReturn = data.OnReturn;
            onCancel = data.OnCancel;
        }

        public void Clear()
        {
            onReturn = null;
            onCancel = null;
            currentData = null;
        }
        
        public void ToggleVisible(bool enable)
        {
            // Unfolds only when folded and asked to show; every other case folds, including a
            // request to show while already unfolded.
            if (!typeDropdownPresenter.IsUnfolded & enable)
            {
                typeDropdownPresenter.Unfold(dropdown.RectTransform, null);
            }
            else
            {
                typeDropdownPresenter.Fold();
            }
        }

        private void Dropdown_OnResetClicked()
        {
            // The dropdown stays open here; only the caller learns of the reset.
            onReturn?.Invoke(null);
        }

        bool input2.IToggleConsumer.IsActive => typeDropdownPresenter.IsUnfolded;

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            typeDropdownPresenter.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            typeDropdownPresenter.Fill(log);
        }
    }
}
