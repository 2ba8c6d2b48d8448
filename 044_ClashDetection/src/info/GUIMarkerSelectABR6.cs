using input2;
using System;
using ui6;
using UnityEngine;
using vim;

namespace info
{
    public sealed class GUIMarkerSelectABR6 : IFieldEditorConsumer<IssueInfoData.SelectStampEdit>
    {
        private readonly ListInfoPickerDropdown dropdown;

        private StampInfoPickerPresenter presenter;
        private Action<StampSelectableData> OnDone;
        private Action OnCancel;
        /// <summary>
        /// Only an item click or Reset sets this to true, and only Clear sets it back to false;
        /// Refresh does not touch it.
        /// </summary>
        private bool isApplyCurrentResult;
        private StampSelectableData currentResult;

        public RectTransform RectTransform => dropdown.RectTransform;

        string IFieldEditor.Title { set {} }

        public GUIMarkerSelectABR6(ListInfoPickerDropdown dropdown, StampDropdownItem itemPrefab)
        {
            this.dropdown = dropdown;
            presenter = new StampInfoPickerPresenter();
            presenter.SetView(dropdown, itemPrefab);
            presenter.OnItemClicked += Presenter_OnItemClicked;
            presenter.OnResetClicked += Presenter_OnRestoreClicked;
            presenter.OnDropdownCollapsed += Presenter_OnDropdownCollapsed;
            // Esc clears the callbacks and the pending result, so a collapse that follows has
            // nothing to report to.
            presenter.OnCancelByEscape += Clear;
        }
        
        public void ToggleVisible(bool visible)
        {
            dropdown.Expanded = visible;
        }

        public bool IsOpen => dropdown.Expanded;

        public void Clear()
        {
            isApplyCurrentResult = false;
            currentResult = null;
            OnDone = null;
            OnCancel = null;
        }

        void IRefreshableBy<IssueInfoData.SelectStampEdit>.Refresh(IssueInfoData.SelectStampEdit data)
        {
            OnDone = data.OnReturn;
            OnCancel = data.OnCancel;
            dropdown.SetBottomBarButtonsActive(data.canSelectNone, false, false);
            presenter.RefreshItems(data.stamps, true);
            presenter.RefreshSelection(data.current);
        }

        private void Presenter_OnItemClicked(StampSelectableData stampSelectable)
        {
            isApplyCurrentResult = true;
            currentResult = stampSelectable;
            dropdown.Expanded = false;
        }

        private void Presenter_OnRestoreClicked()
        {
            isApplyCurrentResult = true;
            // Applying with a null result reports "no stamp" to OnDone.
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
