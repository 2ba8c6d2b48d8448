/*
 * Draws one clash-status entry in a dropdown: a status badge that appears only when the aggregate
 * status has a custom status id, plus an issue-state caption handed to the base item's refresh.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class ClashStatusDropdownItem : DropdownItemBase
    {
        [SerializeField] private IssueStatusView statusView;

        public void Refresh(AggregateClashStatus aggregateStatus, bool isSelected, bool isToggled, bool isPassive = false)
        {
            var customStatusIdValueIsNotEmpty = !string.IsNullOrEmpty(aggregateStatus.CustomStatusId);
            statusView.gameObject.SetActive(customStatusIdValueIsNotEmpty);
            
            if (customStatusIdValueIsNotEmpty)
                statusView.Refresh(in aggregateStatus.CustomStatusId, aggregateStatus.IsAuto.GetValueOrDefault());
            
            // With no issue state, the caption passed on is null.
            var caption = aggregateStatus.IssueState?.GetCaption();
            
            Refresh(caption, isSelected, isToggled, isPassive);
        }
    }
}
