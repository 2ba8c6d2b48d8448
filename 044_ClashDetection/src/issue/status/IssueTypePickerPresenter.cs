/*
 * Single-choice dropdown for issue types identified by name strings. Unfold records the current
 * choice, refills the list from Items, sizes the dropdown to the item count, expands it and places
 * it against the button. Fold hides it. SelectedItem is the observable result, and with the
 * default click logic a click sets it and collapses the dropdown.
 */
using System.Collections.Generic;
using info;
using ui.groups_list;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace issue.status
{
    public sealed class IssueTypePickerPresenter
        : ListInfoSinglePickerPresenter<CustomTypeDropdownItem, string, IssueTypePresenter>
    {
        public readonly IEventedProperty<string> SelectedItem = new EventedProperty<string>(null);
        public IEnumerable<string> Items { get; set; }

        /// <summary>
        /// Passing false leaves clicks to the caller, and SelectedItem then changes only through
        /// Unfold.
        /// </summary>
        public IssueTypePickerPresenter(bool implInnerClickLogic = true)
        {
            if (implInnerClickLogic)
            {
                OnItemClicked += DropdownPresenterOnItemClicked;
            }
        }

        protected override IssueTypePresenter CreatePresenterFor(string item)
        {
            return new IssueTypePresenter(itemPrefab, item, GetItemOrder(item));
        }

        protected override void ConfigureView()
        {
            base.ConfigureView();

            dropdown.SetBottomBarButtonsActive(false, false, false);
            dropdown.SetSearchVisible(false);
        }

        /// <summary>
        /// Each item is ordered by its own name.
        /// </summary>
        private static string GetItemOrder(string item) => item;

        protected override bool IsSameData(string a, string b) => a == b;

        protected override GroupsListGeneric<IssueTypePresenter> CreateItemsList()
        {
            var list = new GroupsListGeneric<IssueTypePresenter>(dropdown.ListBuilder, null, aux.NaturalOrderComparer.Instance, aux.NaturalOrderComparer.Instance, false);
            // Multi-item operations are turned off because only one type can be chosen.
            list.ToggleMultiOpertaions(false);
            return list;
        }

        public bool IsUnfolded => dropdown != null && dropdown.Expanded;

        public void Unfold(RectTransform unfoldButtonRT, string selectedItem)
        {
            SelectedItem.Value = selectedItem;
            
            RefreshItems(Items, true);
            RefreshSelection(SelectedItem.Value);
            
            itemsList.IsActive = true;
            // Height is the row count times 32, e.g. five types give 160.
            dropdown.RefreshHeight(allPresenters.Count * IssueTypePresenter.VIEW_HEIGHT);
            dropdown.Expanded = true;
            // The layout is rebuilt immediately so the positioning below sees the new size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(dropdown.RectTransform);
            DropdownOpener.UpdatePositionBySquareButton(dropdown.RectTransform, unfoldButtonRT);
        }

        public void Fold()
        {
            itemsList.IsActive = false;
            dropdown.Expanded = false;
        }

        private void DropdownPresenterOnItemClicked(string item)
        {
            SelectedItem.Value = item;
            
            // Only the dropdown collapses here; unlike Fold, itemsList stays active.
            dropdown.Expanded = false;
        }
    }
}
