/*
 * Multi-select user picker that sits on a dropdown with Apply, Cancel and Clear buttons. It
 * re-raises the dropdown's button clicks as its own events, keeps each item's order key in step
 * with its toggle state, and controls the Clear button from the selection. Order keys are
 * recomputed on every selection refresh, but items are moved only when RegroupBySelection is
 * called, so the caller decides when the new keys take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;

namespace info {
    public class UserInfoMultiPickerPresenter : ListInfoMultiPickerPresenter<UserInfoWithDetailDropdownItem, UserSelectableData, UserInfoMultiSelectablePresenter> {

        private const string ORDER_TOGGLED_IN_GROUP = "1";
        private const string ORDER_NOT_TOGGLED_IN_GROUP = "2";

        /// <summary>
        /// Вызывается когда был нажат Apply.
        /// </summary>
        public event Action OnApplyClicked;

        /// <summary>
        /// Вызывается когда был нажат Cancel.
        /// </summary>
        public event Action OnCancelClicked;

        /// <summary>
        /// Вызывается когда был нажат Clear.
        /// </summary>
        public event Action OnClearSelectionClicked;

        protected override UserInfoMultiSelectablePresenter CreatePresenterFor(UserSelectableData item) {
            return new UserInfoMultiSelectablePresenter(itemPrefab, item, GetItemOrder(item.FullName, false));
        }

        /// <summary>
        /// The clear-selection button starts hidden; the RefreshSelection overload with a true flag
        /// shows it once a selection exists.
        /// </summary>
        protected override void ConfigureView() {
            dropdown.SetBottomBarButtonsActive(false, true, true);
            dropdown.SetClearSelectionButtonActive(false);
        }

        /// <summary>
        /// Смотрите <see cref="ListInfoMultiPickerPresenter{TView,TData,TItem}.RefreshSelection"/>.
        /// <para>Further is available setup of clear selection button enabling.</para>
        /// </summary>
        /// <param name="selectedItems">The selected items to refresh.</param>
        /// <param name="updateClearSelectionAvailable">
        /// True to update clear selection available by <paramref name="selectedItems"/>
        /// (disable clear selection button if the list is null or empty else enable).
        /// <para>False to skip updating.</para>
        /// </param>
        public void RefreshSelection(IEnumerable<UserSelectableData> selectedItems, bool updateClearSelectionAvailable) {
            // Runs the override below, so the order keys are updated here as well.
            RefreshSelection(selectedItems);

            if (updateClearSelectionAvailable) {
                // Example: null or an empty list hides the button, and one selected user shows it.
                // The layout is refreshed because the bar's contents changed.
                dropdown.SetClearSelectionButtonActive(selectedItems != null && selectedItems.Any());
                RefreshLayout();
            }
        }

        public override void RefreshSelection(IEnumerable<UserSelectableData> selectedItems) {
            base.RefreshSelection(selectedItems);

            // Only recomputes the keys; the list is not reordered until RegroupBySelection.
            foreach (var presenter in allPresenters) {
                presenter.orderInGroup = GetItemOrder(presenter.Caption, presenter.IsToggled);
            }
        }

        public void RegroupBySelection() {
            ReOrderItems();
        }

        /// <summary>
        /// Must stay paired with Unsubscribe. A second Subscribe without an Unsubscribe in between
        /// would attach the handlers twice, and each event would then fire twice.
        /// </summary>
        protected override void Subscribe() {
            base.Subscribe();

            dropdown.OnApplyClicked += Dropdown_OnApplyClicked;
            dropdown.OnCancelClicked += Dropdown_OnCancelClicked;
            dropdown.OnClearSelectionClicked += Dropdown_OnClearSelectionClicked;
        }

        protected override void Unsubscribe() {
            base.Unsubscribe();

            dropdown.OnApplyClicked -= Dropdown_OnApplyClicked;
            dropdown.OnCancelClicked -= Dropdown_OnCancelClicked;
            dropdown.OnClearSelectionClicked -= Dropdown_OnClearSelectionClicked;
        }

        protected override bool IsSameData(UserSelectableData a, UserSelectableData b) {
            return UserSelectableData.IsSameData(a, b);
        }

        /// <summary>
        /// Example: a toggled caption "X" gives "1X", and a caption that is not toggled gives "2X".
        /// </summary>
        private string GetItemOrder(string itemName, bool isToggled) {
            var prefix = isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP;
            return $"{prefix}{itemName}";
        }

        private void Dropdown_OnApplyClicked() {
            OnApplyClicked?.Invoke();
        }

        private void Dropdown_OnCancelClicked() {
            OnCancelClicked?.Invoke();
        }

        private void Dropdown_OnClearSelectionClicked() {
            OnClearSelectionClicked?.Invoke();
        }

        protected override float GetPreferredItemHeight() {
            return UserInfoMultiSelectablePresenter.ElementHeight;
        }
    }

    public class UserInfoMultiSelectablePresenter : ListItemPresenter6<UserInfoWithDetailDropdownItem, UserSelectableData> {
        public const float ElementHeight = 44f;

        public UserInfoMultiSelectablePresenter(UserInfoWithDetailDropdownItem prefab, UserSelectableData data, string orderInGroup) : base(prefab, data, orderInGroup, ElementHeight) {
        }

        /// <summary>
        /// The caption joins the name and the full info with a space, and order keys after a
        /// selection refresh are built from it.
        /// </summary>
        protected override string GetCaption() {
            return data.FullName + " " + data.FullInfo;
        }

        protected override void RefreshView() {
            if (View != null) {
                View.overrideHeight = ElementHeight;
                View.Refresh(data.FullName, data.Company, data.Department, data.Location, IsSelected, IsToggled);
            }
        }
    }
}
