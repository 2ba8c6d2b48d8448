/*
 * Is-new filter for clash results: a list with a true (new) row and a false (not new) row plus a
 * scope radio group, with deactivation, search and clearing turned off. Scope clicks are only
 * forwarded through OnScopeClicked; the shown scope changes when RefreshScope is called.
 * Refreshing items, selection or scope recomputes both the title caption and the selection caption
 * from which rows are toggled.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;

namespace ClashDetection.ResultsPanel
{
    public class IsNewFilterPresenter : ListFilterPresenter<DropdownItemSimple, bool, IsNewFilterItemPresenter>
    {
        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        public override string Title => UserText.Filters_IsNew;
        public event Action<ClashResultFilterScope> OnScopeClicked;
        
        protected override bool AllowDeactivate => false;
        protected override bool AllowSearchItems => false;
        protected override bool AllowClearSelection => false;

        public IsNewFilterPresenter(DropdownItemSimple itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += scope => OnScopeClicked?.Invoke(scope);
            
            AddRadioGroup(scopeRadioGroup);
        }

        /// <summary>
        /// Captions are refreshed too, because the selection caption depends on the scope.
        /// </summary>
        public void RefreshScope(ClashResultFilterScope scope)
        {
            scopeRadioGroup.RefreshCurrentOption(scope);
            RefreshTitleCaption();
        }
        
        public override void RefreshItems(IEnumerable<bool> items, IEnumerable<bool> selectedItems)
        {
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<bool> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override IsNewFilterItemPresenter CreatePresenterFor(bool item, DropdownItemSimple itemPrefab)
        {
            return new IsNewFilterItemPresenter(itemPrefab, item);
        }

        /// <summary>
        /// Also refreshes the selection caption, so each refresh path keeps both captions in step.
        /// </summary>
        protected override void RefreshTitleCaption()
        {
            base.RefreshTitleCaption();
            RefreshSelectionCaption();
        }

        /// <summary>
        /// Shows not-new only when the not-new row alone is toggled; none, both or only new toggled
        /// all show is-new. First throws if a row is missing, so the items must include both true
        /// and false.
        /// </summary>
        protected override string GetTitleCaption()
        {
            var presenters = GetAllPresenters();
            if(!presenters.First(p => p.data).IsToggled)
            {
                if (presenters.First(p => !p.data).IsToggled)
                {
                    return "ClashDetection.ResultPanel.Filter.New.IsNotNew".LocalizeString();
                }
            }
            return "ClashDetection.ResultPanel.Filter.New.IsNew".LocalizeString();
        }

        /// <summary>
        /// With exactly one row toggled, the caption names what is filtered: clashes for the
        /// Subclashes scope, groups for any other scope. With both or neither toggled it shows All.
        /// </summary>
        protected override string GetSelectionCaption()
        {
            var presenters = GetAllPresenters();
            if (presenters.First(p => p.data).IsToggled != presenters.First(p => !p.data).IsToggled)
            {
                if (scopeRadioGroup.Value == ClashResultFilterScope.Subclashes)
                {
                    return "ClashDetection.ResultPanel.Filter.New.ClashesInTheHeader".LocalizeString();
                }
                return "ClashDetection.ResultPanel.Filter.New.GroupsInTheHeader".LocalizeString();
            }
            return UserText.All;
        }
    }
    
    public class IsNewFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, bool>
    {
        /// <summary>
        /// The order string is "0" for true and "1" for false, so the new row comes before the
        /// not-new row.
        /// </summary>
        public IsNewFilterItemPresenter(DropdownItemSimple prefab, bool data) : base(prefab, data, (data ? 0 : 1).ToString(), -1) {}

        protected override string GetCaption()
        {
            return data == false 
                ? "ClashDetection.ResultPanel.Filter.New.IsNotNew".LocalizeString()
                : "ClashDetection.ResultPanel.Filter.New.IsNew".LocalizeString();
        }

        protected override void RefreshView()
        {
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled);
            }
        }
    }
}
