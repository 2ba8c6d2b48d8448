/*
 * Shows the fields of a "create issue" automation action and works out how much vertical space
 * they need. The height has a fixed part and a variable part. The fixed part is the holder's
 * vertical padding plus a set number of rows of equal height for stamp, priority, deadline and
 * assignee. The variable part is the watchers list and the tags list, whose heights depend on the
 * width left after horizontal padding. For example, a vertical padding of 10, four rows of 30 and
 * lists of 40 and 20 give 10 + 120 + 40 + 20 = 190. Visible shows or hides the whole holder.
 */
using info;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class CreateIssueActionView : MonoBehaviour
    {
        [Header("Layout")]
        [SerializeField] private GameObject holder;
        [SerializeField] private RectOffset holderPadding;

        [Header("Layout - Normal rows - Stamp, priority, deadline, assignee")]
        [SerializeField] private int normalRowCount;
        [SerializeField] private float normalRowHeight;

        [Header("Fields")]
        [SerializeField] public StampEditableInfo stampInfo;
        [SerializeField] public PriorityEditableInfoView priorityInfo;
        [SerializeField] public IssueTypeEditableInfoView customTypeInfo;
        [SerializeField] public CommonEditableInfoView deadlineInfo;
        [SerializeField] public CommonEditableInfoView assigneeInfo;
        [SerializeField] public ListEditableInfoView watchersInfo;
        [SerializeField] public ListEditableInfoView tagsInfo;
        
        public bool Visible
        {
            get => holder.activeSelf;
            set => holder.SetActive(value);
        }

        /// <summary>
        /// Only the two list fields receive the width, because their layout wraps. The fixed-height
        /// rows ignore it.
        /// </summary>
        public void SetTotalAvailableWidth(float totalAvailableWidth)
        {
            var widthForFields = GetWidthForFields(totalAvailableWidth);
            watchersInfo.SetTotalAvailableWidth(widthForFields);
            tagsInfo.SetTotalAvailableWidth(widthForFields);
        }

        public float GetEstimateHeight(float totalAvailableWidth, 
            IssueInfoData.ListInfo watchersInfoData, 
            IssueInfoData.ListInfo tagsInfoData)
        {
            var normalHeight = holderPadding.vertical + normalRowHeight * normalRowCount;
            var widthForFields = GetWidthForFields(totalAvailableWidth);
            return normalHeight 
                   + watchersInfo.GetEstimateHeight(widthForFields, watchersInfoData)
                   + tagsInfo.GetEstimateHeight(widthForFields, tagsInfoData);
        }

        private float GetWidthForFields(float totalAvailableWidth)
        {
            // For example, a total width of 300 with left and right padding of 8 each leaves 284
            // for the fields. The same subtraction is used for layout and for height estimates, so
            // the two stay consistent.
            return totalAvailableWidth - holderPadding.horizontal;
        }
    }
}
