/*
 * Builds the assignee filter on the list filter base and adds a mode radio group offering Any and
 * NoneOf. A click on a mode only raises OnModeClicked. The owner then has to call RefreshMode,
 * because the group marks an option as current only through RefreshCurrentOption. Each refresh
 * recomputes whether the lone selection is the not-set entry and then rebuilds the header title
 * from the selection and the current mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using input2;
using ui6;
using UnityEngine;
using aux;

namespace ClashDetection
{
    public class AssigneeFilterPresenter : ListFilterPresenter<DropdownItemSimple, UserCoreFilterData, UserFilterItemPresenter>
    {
        public override string Title => UserText.Filters_Assignee;

        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => true;
        protected override bool AllowClearSelection => true;

        public event Action<ListFilterMode> OnModeClicked;

        private ListFilterModeRadioGroup modeRadioGroup;

        private bool isOnlyNotSetSelected;

        public AssigneeFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
            // ANY_NONE lists Any, then NoneOf. Until RefreshMode runs, no option is current and
            // Value returns the enum's default.
            modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            // Forwards the clicked mode without selecting it, so the radio group's state changes
            // only when RefreshMode is called.
            modeRadioGroup.OnOptionClicked += (mode) => OnModeClicked?.Invoke(mode);

            AddRadioGroup(modeRadioGroup);
        }

        public void RefreshMode(ListFilterMode mode)
        {
            modeRadioGroup.RefreshCurrentOption(mode);
            RefreshTitleCaption();
        }

        public override void RefreshItems(IEnumerable<UserCoreFilterData> items, IEnumerable<UserCoreFilterData> selectedItems)
        {
            base.RefreshItems(items, selectedItems);
            // The && means First() is reached only when the one-item check passes. The flag is set
            // before RefreshTitleCaption, because GetTitleCaption reads it.
            isOnlyNotSetSelected = CheckHasOnlyOneItemSelected() && selectedItems.First().id == "_NotSet_User_Key_";
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<UserCoreFilterData> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            isOnlyNotSetSelected = CheckHasOnlyOneItemSelected() && selectedItems.First().id == "_NotSet_User_Key_";
            RefreshTitleCaption();
        }

        protected override UserFilterItemPresenter CreatePresenterFor(UserCoreFilterData item, DropdownItemSimple itemPrefab)
        {
            return new UserFilterItemPresenter(itemPrefab, item);
        }

        /// <summary>
        /// Checks run in order, so NoneOf wins: NoneOf with only the not-set entry selected shows
        /// Filters_AssigneeNot. Any with that same selection shows Filters_Assignee, and any other
        /// selection under Any gives an empty title.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (!CheckHasAnySelection())
            {
                return UserText.Filters_Assignee;
            }

            if (modeRadioGroup.Value == ListFilterMode.NoneOf)
            {
                return UserText.Filters_AssigneeNot;
            }

            if (isOnlyNotSetSelected)
            {
                return UserText.Filters_Assignee;
            }

            return string.Empty;
        }
    }
}
