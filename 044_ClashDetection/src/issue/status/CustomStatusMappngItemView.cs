/*
 * View for one status mapping row: it shows the current status and an unfold button that displays
 * the chosen new status. It exposes the button's click event, its unfold anchor and the dropdown
 * item prefab to the presenter, which attaches the shared dropdown at that anchor.
 */
using issue.type;
using System;
using UnityEngine;

namespace issue.status
{
    public sealed class CustomStatusMappngItemView : ui6.BaseView5
    {
        public event Action OnUnfoldButtonClicked
        {
            add => newStatusUnfoldButton.OnClicked += value;
            remove => newStatusUnfoldButton.OnClicked -= value;
        }

        public CustomStatusDropdownItem DropdownItemViewPrefab => dropdownItemViewPrefab;
        public RectTransform UnfoldView => newStatusUnfoldButton.UnfoldView;

        [Header("Current Status")]
        [SerializeField]
        private IssueStatusView currentStatusView = null;

        [Header("New Status")]
        [SerializeField]
        private CustomStatusUnfoldButton newStatusUnfoldButton = null;

        [SerializeField]
        private CustomStatusDropdownItem dropdownItemViewPrefab = null;
        
        public void Repaint(vim.Marker.CustomStatus? currentStatus, string newStatusId, bool isUnfolded)
        {
            currentStatusView.Refresh(ref currentStatus, false);
            // A null or empty id shows no new status; any other id is resolved by name through
            // CustomStatusHelper.
            var newStatus = string.IsNullOrEmpty(newStatusId) ? null : (vim.Marker.CustomStatus?)CustomStatusHelper.GetStatusByName(newStatusId);
            newStatusUnfoldButton.Repaint(newStatus, isUnfolded);
        }

        /// <summary>
        /// The unfold button is released together with the view.
        /// </summary>
        public override void BeforeRelease()
        {
            base.BeforeRelease();
            newStatusUnfoldButton.Release();
        }
    }
}
