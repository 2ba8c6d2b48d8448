/*
 * View for one type mapping row: it shows the current type and an unfold button holding the new
 * type. It exposes the button's click event, its anchor and the dropdown item prefab to the
 * presenter.
 */
using System;
using UnityEngine;

namespace issue.type
{
    public sealed class IssueTypeMappngItemView : ui6.BaseView5
    {
        public event Action OnUnfoldButtonClicked
        {
            add => unfoldButton.OnClicked += value;
            remove => unfoldButton.OnClicked -= value;
        }
        public IssueTypeDropdownItem DropdownItemViewPrefab => dropdownItemViewPrefab;
        public RectTransform UnfoldView => unfoldButton.UnfoldView;

        [Header("Current Type")]
        [SerializeField]
        private IssueTypeView currentTypeView = null;

        [Header("New Type")]
        [SerializeField]
        private IssueTypeUnfoldButton unfoldButton = null;

        [SerializeField]
        private IssueTypeDropdownItem dropdownItemViewPrefab = null;
        
        public void Repaint(vim.Marker.CustomType? currentType, string newTypeId, bool isUnfolded)
        {
            // A null or empty id means no new type; any other id is looked up by name before the
            // overload below paints the row.
            var newType = string.IsNullOrEmpty(newTypeId) ? null : (vim.Marker.CustomType?)CustomStatusHelper.GetCustomTypeByName(newTypeId);
            Repaint(currentType, newType, isUnfolded);
        }

        public void Repaint(vim.Marker.CustomType? currentType, vim.Marker.CustomType? newType, bool isUnfolded)
        {
            // A missing current type is shown with the localized "no type" text.
            currentTypeView.Refresh(currentType, "IssueTracker.ImportIssuesPopup.BcfNoType".LocalizeString());
            unfoldButton.Repaint(newType, isUnfolded);
        }

        /// <summary>
        /// The unfold button is released along with the view.
        /// </summary>
        public override void BeforeRelease()
        {
            base.BeforeRelease();
            unfoldButton.Release();
        }
    }
}
