/*
 * Provides the clash details panel for one issue. The field's view data pairs a fixed ClashPair
 * with a ClashInfoProvider, which the view queries for clash items, status, the set of red ids and
 * selection colors. The provider reads issue.selectedData on every call, so its answers follow the
 * issue's current clash state. Changes to the Clash or RClash fields trigger a refresh, which also
 * creates a new provider.
 */
using UnityEngine;
using vim;

namespace info
{
    using FieldChanges = System.Collections.Generic.List<IssueChange>;

    public sealed class IssueClashSingleInfo : SingleInfoField<IssueInfoData.ClashInfo>, IRespondToIssueFieldChange
    {
        private readonly MarkerComponent issue;
        private readonly ClashPair clashId;

        public IssueClashSingleInfo(MarkerComponent issue, ClashPair clashId)
        {
            this.issue = issue;
            this.clashId = clashId;
            Init();
        }

        protected override IssueInfoData.ClashInfo BuildViewData()
        {
            var viewData = new IssueInfoData.ClashInfo
            {
                clashId = clashId,
                comp = new ClashInfoProvider(issue),
            };

            return viewData;
        }

        /// <summary>
        /// The field counts as present only when an issue was given.
        /// </summary>
        public override bool HasData => this.issue != null;

        public override string GetFieldName()
        {
            return nameof(IssueClashSingleInfo);
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(FieldChanges changes)
        {
            if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Clash | Marker.Field.RClash, changes))
            {
                RefreshData();
            }
        }
    }

    public sealed class ClashInfoProvider: IHasClashInfo
    {
        private readonly MarkerComponent issue;

        public ClashInfoProvider(MarkerComponent issue)
        {
            this.issue = issue;
        }
        
        /// <summary>
        /// Both item lookups return null for a null pair; otherwise they pass the pair and the
        /// selected data to MarkersHelperShared.
        /// </summary>
        public Marker.RClashItem GetNewClashItem(ClashPair? clashIdP)
        {
            if (clashIdP.HasValue)
            {
                var id = clashIdP.Value;
                return MarkersHelperShared.GetNewClashItem(issue.selectedData, id);
            }

            return null;
        }
        
        public Marker.ClashItem GetOldClashItem(ClashPair? clashIdP)
        {
            if (clashIdP.HasValue)
            {
                var id = clashIdP.Value;
                return MarkersHelperShared.GetOldClashItem(issue.selectedData, id);
            }
            return null;
        }
        
        /// <summary>
        /// The index is passed through unchanged, and the nullable result leaves the range check to
        /// the helper.
        /// </summary>
        public ClashPair? GetClashIDs(int indx)
        {
            return MarkersHelperShared.CreateClashIDsWithCheck(issue.selectedData, indx);
        }
        
        public System.Collections.Generic.HashSet<ClashId5> DetermineClashRedIds()
        {
            return ClashHelperShared.DetermineClashRedIds(issue.selectedData);
        }
        
        public ClashHelperShared.Status GetOldClashStatusData(Marker.ClashItem clashItem)
        {
            return ClashHelperShared.GetOldClashStatusData(issue.selectedData, clashItem);
        }
        
        public void Colors(out Color32 colorA, out Color32 colorB)
        {
            // With rclash data, both selection colors come from it; without it, a fixed fallback
            // pair is used, so both out parameters are always assigned.
            if (issue.selectedData.rclash != null)
            {
                colorA = issue.selectedData.rclash.ColorSelectionA.ToColor32();
                colorB = issue.selectedData.rclash.ColorSelectionB.ToColor32();
            }
            else
            {
                colorA = new Color32(201, 41, 41, 255);
                colorB = new Color32(44, 185, 44, 255);
            }
        } 
    }
}
