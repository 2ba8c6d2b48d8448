/*
 * Shows a clash's number as an info field that can be clicked to act on that clash. The number is
 * computed once in the constructor from the issue's selected rclash data, as either the whole
 * clash or one sub-item. Whether it can be clicked is worked out again each time view data is
 * built. Change notifications for the Clash or RClash fields trigger a rebuild through
 * RefreshData.
 */
using System;
using aux;
using vim;

namespace info
{
    public sealed class ClashNumberInfo : SingleInfoField<IssueInfoData.ClashNum>, IRespondToIssueFieldChange
    {
        private readonly MarkerComponent issue;
        private readonly int? subClashIndex;
        private readonly long number;
        private readonly ClashClickDelegate clickHandler;

        public ClashNumberInfo(MarkerComponent issue, int? subClashIndex, ClashClickDelegate clickHandler)
        {
            this.issue = issue;
            this.subClashIndex = subClashIndex;
            this.clickHandler = clickHandler;
            // This runs before Init so that BuildViewData can format the value. The field is
            // readonly, so a later refresh reuses this number even if the clash data changes.
            number = GetNumber(subClashIndex, issue.selectedData.rclash);
            Init();
        }

        protected override IssueInfoData.ClashNum BuildViewData()
        {
            bool isClickable;
            // Clicking is possible only on the PC standalone build. There, if the clashes panel is
            // open, the clash must have a test GUID that the panel reports as visible; if the
            // panel is closed, clicking is allowed.
            if (RuntimePropertiesShared.IsPcStandalone.Value)
            {
                var clahesAPI = Evvirel.Clashes.ClashesAPI.Instance;
                if (clahesAPI?.IsOpen() == true)
                {
                    isClickable = this.issue.selectedData.rclash?.TestGUID != null && clahesAPI.IsVisible(this.issue.selectedData.rclash.TestGUID);
                }
                else
                {
                    isClickable = true;
                }
            }
            else
            {
                isClickable = false;
            }

            // When the number is not clickable, no handler is passed, so the view has nothing to
            // invoke.
            return new IssueInfoData.ClashNum
            {
                isClickable = isClickable,
                number = number.ToString(),
                ClickHandler = isClickable ? ClickHandler : null
            };
        }

        private void ClickHandler()
        {
            var clash = issue.selectedData.rclash;
            if (clash != null)
            {
                // The rclash is read fresh at click time, but the number passed with it is the one
                // fixed at construction.
                clickHandler?.Invoke(clash, number);
            }
        }

        public override bool HasData => true;

        public override string GetFieldName()
        {
            return UserText.ClashNumber;
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(System.Collections.Generic.List<IssueChange> changes)
        {
            if (MarkersHelperShared.IssueHasChange(issue, Marker.Field.Clash | Marker.Field.RClash, changes))
            {
                RefreshData();
            }
        }

        /// <summary>
        /// A null index gives the whole clash's number. A valid index gives that item's number. No
        /// rclash, no Items or an index out of range gives -1; for example, index 3 with two items
        /// returns -1.
        /// </summary>
        private long GetNumber(int? subClashIndex, Marker.RClash rclash)
        {
            if (rclash != null)
            {
                if (subClashIndex == null)
                {
                    return rclash.Number;
                }
                else if (rclash.Items != null && subClashIndex.Value >= 0 && subClashIndex.Value < rclash.Items.Count)
                {
                    return rclash.Items[subClashIndex.Value].Number;
                }
            }

            return -1;
        }

        public delegate void ClashClickDelegate(Marker.RClash clash, long number);
    }
}
