/*
 * Holds the per-action info views (stamp, issue type, priority, deadline, assignee) as public
 * serialized fields, so code elsewhere can reach them directly; this component itself only toggles
 * the holder's visibility.
 */
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
    public class IssueAutomationMultipleActionsInfo : MonoBehaviour
    {
        [SerializeField] private GameObject holder;

        [SerializeField] public StampEditableInfo stampInfo;
        [SerializeField] public info.IssueTypeEditableInfoView customTypeInfo;
        [SerializeField] public info.PriorityEditableInfoView priorityInfo;
        [SerializeField] public info.CommonExpandableEditableInfoView deadlineInfo;
        [SerializeField] public info.CommonExpandableEditableInfoView assigneeInfo;

        public bool Visible
        {
            get => holder.activeSelf;
            set => holder.SetActive(value);
        }
    }

}
