/*
 * Drives the clashing-state filter of the results panel: a list of clash states plus a scope radio
 * group whose clicks are passed on through OnScopeClicked. Items can't be deactivated or searched,
 * but the selection can be cleared. Every refresh of items, selection or scope rebuilds the title
 * caption.
 */
using System;
using System.Collections.Generic;

namespace ClashDetection.ResultsPanel
{
    public class ClashingStateFilterPresenter : ListFilterPresenter<ClashingStateDropdownItem, eClashState, ClashingStateItemPresenter>
    {
        public override string Title => aux.UserText.Filters_Clashing;
        
        public event Action<ClashResultFilterScope> OnScopeClicked;

        ClashResultFilterScopeRadioGroup scopeRadioGroup;

        protected override bool AllowDeactivate => false;
        protected override bool AllowSearchItems => false;
        protected override bool AllowClearSelection => true;

        public ClashingStateFilterPresenter(ClashingStateDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs)
        {
            this.scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            this.scopeRadioGroup.OnOptionClicked += scope => OnScopeClicked?.Invoke(scope);
            this.AddRadioGroup(scopeRadioGroup);
        }

        public void RefreshScope(ClashResultFilterScope scope)
        {
            this.scopeRadioGroup.RefreshCurrentOption(scope);
            RefreshTitleCaption();
        }

        public override void RefreshItems(IEnumerable<eClashState> items, IEnumerable<eClashState> selectedItems)
        {
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<eClashState> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override ClashingStateItemPresenter CreatePresenterFor(eClashState item, ClashingStateDropdownItem itemPrefab)
        {
            // The API value given to the item presenter treats Approved as New, while the
            // presenter still gets the original state. Every other state passes its own int value.
            var apiClashStateValue = (int)(item == eClashState.Approved ? eClashState.New : item);
            return new ClashingStateItemPresenter(apiClashStateValue, itemPrefab, item);
        }

        protected override string GetTitleCaption()
        {
            // With any state selected, the title shows the current scope's caption; otherwise it
            // falls back to the plain filter title.
            if (CheckHasAnySelection())
            {
                return ClashDetectionDataHelper.GetCaption(scopeRadioGroup.Value);
            }
            else
            {
                return aux.UserText.Filters_Clashing;
            }
        }
    }
}
