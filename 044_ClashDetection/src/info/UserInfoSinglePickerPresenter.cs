/*
 * Single-select user picker whose items show name, company, department and location. Items are
 * compared with UserSelectableData.IsSameData. Each selection change recomputes every order key
 * and reorders at once, unlike the multi picker.
 */
using ui6;
using UnityEngine;

// ReSharper disable Unity.PerformanceCriticalCodeNullComparison

namespace info {
    public class UserInfoSinglePickerPresenter : ListInfoSinglePickerPresenter<UserInfoWithDetailDropdownItem, UserSelectableData, UserInfoSingleSelectablePresenter> {
        private const string ORDER_TOGGLED_IN_GROUP = "1";
        private const string ORDER_NOT_TOGGLED_IN_GROUP = "2";

        protected override UserInfoSingleSelectablePresenter CreatePresenterFor(UserSelectableData item) {
            return new UserInfoSingleSelectablePresenter(itemPrefab, item, GetItemOrder(item.FullName, false));
        }

        protected override bool IsSameData(UserSelectableData a, UserSelectableData b) {
            return UserSelectableData.IsSameData(a, b);
        }

        public override void RefreshSelection(UserSelectableData selection) {
            base.RefreshSelection(selection);

            // Example: a toggled caption "X" gets key "1X" and an untoggled one gets "2X". New
            // presenters start with the untoggled prefix and the full name.
            foreach (var presenter in allPresenters) {
                presenter.orderInGroup = GetItemOrder(presenter.Caption, presenter.IsToggled);
            }

            // Reordering right away moves the new selection among the "1" keys.
            ReOrderItems();
        }

        private string GetItemOrder(string itemName, bool isToggled) {
            var prefix = isToggled ? ORDER_TOGGLED_IN_GROUP : ORDER_NOT_TOGGLED_IN_GROUP;
            return $"{prefix}{itemName}";
        }

        protected override float GetPreferredItemHeight() {
            return UserInfoSingleSelectablePresenter.ElementHeight;
        }
    }

    public class UserInfoSingleSelectablePresenter : ListItemPresenter6<UserInfoWithDetailDropdownItem, UserSelectableData> {
        public const float ElementHeight = 44f;

        public UserInfoSingleSelectablePresenter(UserInfoWithDetailDropdownItem prefab, UserSelectableData data, string orderInGroup) : base(prefab, data, orderInGroup, ElementHeight) {
        }

        /// <summary>
        /// The caption is the name plus the full info, and selection refreshes build order keys
        /// from it.
        /// </summary>
        protected override string GetCaption() {
            return data.FullName + " " + data.FullInfo;
        }

        protected override void RefreshView() {
            if (View != null) {
                // The height is fixed at ElementHeight, matching GetPreferredItemHeight.
                View.overrideHeight = ElementHeight;
                View.Refresh(data.FullName, data.Company, data.Department, data.Location, IsSelected, IsToggled);
            }
        }
    }
}
