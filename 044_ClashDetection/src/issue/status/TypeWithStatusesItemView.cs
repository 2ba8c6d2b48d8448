/*
 * Shows an issue type and a localized issue-count line for one row.
 */
using issue.type;
using UnityEngine;
using vim;

namespace issue.status
{
    public sealed class TypeWithStatusesItemView : ui6.BaseView5
    {
        [Header("Issue type")]
        [SerializeField]
        private IssueTypeView issueTypeView = null;
        
        [Header("Issue counter")]
        [SerializeField]
        private ZText issueCountText = null;

        private const string IssueCountKey = "Popup.CustomStatusMappingPopup.IssueCount";

        public void Repaint(Marker.CustomType? customType, int issueCount)
        {
            issueTypeView.Refresh(customType, "");
            // The localized text for IssueCountKey serves as the template, and FormatString fills
            // it with issueCount.
            issueCountText.text = IssueCountKey.LocalizeString().FormatString(issueCount);
        }
    }
}
