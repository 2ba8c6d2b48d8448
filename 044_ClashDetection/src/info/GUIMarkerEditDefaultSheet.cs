/*
 * Single-sheet picker built from a ListInfoPickerDropdown and a DefaultSheetSinglePickerPresenter.
 * The presenter owns the list items and raises item, reset and collapse events. Item and reset
 * handlers record a pick and close the dropdown. The collapse handler then reports OnDone with the
 * chosen sheet (null after a reset) if a pick was recorded, and OnCancel otherwise. Refresh clears
 * the recorded pick, so it needs to run before each opening.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using ui.groups_list;
using com.evvirel.shared.Runtime;

namespace info
{
    public sealed class GUIMarkerEditDefaultSheet : IFieldEditorConsumer<IssueInfoData.DefaultSheetEdit>
    {
        private ListInfoPickerDropdown dropdown;
        private DefaultSheetSinglePickerPresenter presenter;

        private DelimeterView5 delimeterPrefab;

        private Action<ralveto.Project.Sheet> OnDone;
        private Action OnCancel;

        // internal
        private bool isApplyCurrentResult = false;
        private ralveto.Project.Sheet currentResult;

        #region IFieldEditor

        public RectTransform RectTransform { get { return dropdown.RectTransform; } }

        string IFieldEditor.Title { set { } }

        #endregion

        public GUIMarkerEditDefaultSheet(ListInfoPickerDropdown dropdown, DropdownItemSimple itemPrefab, DelimeterView5 delimeterPrefab)
        {
            this.dropdown = dropdown;
            this.delimeterPrefab = delimeterPrefab;

            // The presenter gets a factory, so each delimiter it asks for is a new
            // DelimeterPresenter over the same prefab.
            this.presenter = new DefaultSheetSinglePickerPresenter(CreateDelimeter);

            this.presenter.SetView(this.dropdown, itemPrefab);

            this.presenter.OnItemClicked += Presenter_OnItemClicked;
            this.presenter.OnResetClicked += Presenter_OnRestoreClicked;
            this.presenter.OnDropdownCollapsed += Presenter_OnDropdownCollapsed;

        }

        #region IDisableable4

        public void ToggleVisible(bool visible)
        {
            dropdown.Expanded = visible;
        }

        public bool IsOpen { get { return dropdown.Expanded; } }

        #endregion

        #region Cleanable.Clear

        public void Clear()
        {
            // Clear leaves isApplyCurrentResult alone; Refresh resets it instead.
            OnDone = null;
            OnCancel = null;
        }

        #endregion

        #region IRefreshableBy<DefaultSheetEdit>

        void IRefreshableBy<IssueInfoData.DefaultSheetEdit>.Refresh(IssueInfoData.DefaultSheetEdit data)
        {
            // Reset before anything else, so a pick from an earlier session cannot be reported as
            // this session's result.
            isApplyCurrentResult = false;
            OnDone = data.OnReturn;
            OnCancel = data.OnCancel;

            // Only the first bottom-bar button depends on CanSelectNone; the other two are always
            // off.
            dropdown.SetBottomBarButtonsActive(data.CanSelectNone, false, false);

            // Items are loaded before the selection is applied, so the selection is matched
            // against the new list.
            presenter.RefreshItems(data.Sheets);
           
            presenter.RefreshSelection(data.Current); // highlight (or clear!) selection
        }

        #endregion

        #region Presenter callbacks

        private void Presenter_OnItemClicked(IssueInfoData.DefaultSheetEdit.SheetWrapper wrapper)
        {
            isApplyCurrentResult = true;
            currentResult = wrapper.Sheet;

            // Collapsing raises Presenter_OnDropdownCollapsed, which is where the result is
            // actually reported.
            dropdown.Expanded = false;
        }
        
        private void Presenter_OnRestoreClicked()
        {
            isApplyCurrentResult = true;
            currentResult = null;

            dropdown.Expanded = false;
        }

        /// <summary>
        /// Any collapse without an item or reset click since Refresh is reported as a cancel, even
        /// if currentResult still holds a sheet from an earlier pick.
        /// </summary>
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

        #endregion

        #region Misc

        private IDelimeterInGroup CreateDelimeter()
        {
            return new DelimeterPresenter(delimeterPrefab);
        }

        #endregion

        #region input2 consumers

        #region IToggleConsumer

        bool input2.IToggleConsumer.IsActive
        {
            get
            {
                // Active state is decided by the presenter, not by the dropdown's Expanded flag.
                return this.presenter.IsActive;
            }
        }

        #endregion

        #region IConsumer

        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            this.presenter.Consume(inputData);
        }

        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            this.presenter.Fill(log);
        }

        #endregion

        #endregion
    }
}
