/*
 * A results-table cell that switches between three child views: issue status, a status dropdown,
 * and a loading indicator. Each Enable method deactivates the other two before activating and
 * refreshing its own, and HideAllView turns all three off. View-only mode, selection and recycling
 * are passed on to every child, while width changes go to the issue status child only. Dropdown
 * openings, dropdown clicks and link clicks from the children are raised again through this
 * element's own events.
 */
using System;
using UnityEngine;
using vim;

namespace ClashDetection.ResultsPanel {
    public class ReviewStatusColumnElement : ColumnElement {
        // ============ Delegates and events
        public event Action OnLinkClicked;
        public event Action BeforeDropdownOpened;

        // ============ Fields
        [SerializeField] private IssueStatusColumnElement issueStatusColumn;
        [SerializeField] private DropdownColumnElement dropdownColumn;
        [SerializeField] private LoadingColumnElement loadingColumn;
        [SerializeField] private StaticTooltip tooltip;

        // ============ Unity events
        private void Awake() {
            dropdownColumn.BeforeOpenDropdown += () => {
                BeforeDropdownOpened?.Invoke();
            };
            dropdownColumn.OnClicked += FireClickEvent;
            
            issueStatusColumn.OnLinkClicked += () => {
                OnLinkClicked?.Invoke();
            };
        }

        // ============ Functions
        public override void SetIsViewOnlyMode(bool value) {
            base.SetIsViewOnlyMode(value);

            issueStatusColumn.SetIsViewOnlyMode(value);
            dropdownColumn.SetIsViewOnlyMode(value);
            loadingColumn.SetIsViewOnlyMode(value);
        }

        public void SetDropdown(AppProfiler.Dropdown dropdown) {
            dropdownColumn.SetDropdown(dropdown);
        }

        public void EnableIssueStatusMode(string id, in Marker.CustomStatus customStatus, bool autoClosed) {
            dropdownColumn.gameObject.SetActive(false);
            loadingColumn.gameObject.SetActive(false);
            issueStatusColumn.gameObject.SetActive(true);

            issueStatusColumn.Refresh(id, in customStatus, autoClosed);
            
            // The tooltip format receives the ID as argument 0 and the status name, localized
            // where needed, as argument 1.
            var statusIssueNameLocalized = CustomStatusHelper.GetNameLocalizedIfNeeded(customStatus);
            tooltip.SetText(string.Format(aux.UserText.ClashDetection_ResultPanel_Headers_Status_Issue_Tip, id, statusIssueNameLocalized));
        }
        
        public void EnableLoadingMode() {
            issueStatusColumn.gameObject.SetActive(false);
            dropdownColumn.gameObject.SetActive(false);
            loadingColumn.gameObject.SetActive(true);
        }

        public void HideAllView() {
            issueStatusColumn.gameObject.SetActive(false);
            dropdownColumn.gameObject.SetActive(false);
            loadingColumn.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// The tooltip is set from the caller's text here, while issue status mode builds its
        /// tooltip from the ID and status.
        /// </summary>
        public void EnableDropdownMode(string caption, DropdownColumnElement.eStyle style, string tooltipCaption) {
            issueStatusColumn.gameObject.SetActive(false);
            loadingColumn.gameObject.SetActive(false);
            dropdownColumn.gameObject.SetActive(true);
            
            dropdownColumn.Refresh(caption, style);
            tooltip.SetText(tooltipCaption);
        }
        
        /// <summary>
        /// Only the issue status child is told about width changes, in addition to the base
        /// handling.
        /// </summary>
        public override void OnWidthChangeHandler() {
            base.OnWidthChangeHandler();
            issueStatusColumn.OnWidthChangeHandler();
        }

        /// <summary>
        /// Base cleanup runs first, then each child runs its own recycle cleanup.
        /// </summary>
        public override void BeforeRecycle() {
            base.BeforeRecycle();
            dropdownColumn.BeforeRecycle();
            issueStatusColumn.BeforeRecycle();
            loadingColumn.BeforeRecycle();
        }

        public override void SetIsSelected(bool value) {
            base.SetIsSelected(value);
            
            dropdownColumn.SetIsSelected(value);
            issueStatusColumn.SetIsSelected(value);
            loadingColumn.SetIsSelected(value);
        }
    }
}
