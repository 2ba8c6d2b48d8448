/*
 * Grouping field: one grouping caption under the shared ClashTestFieldEditableInfo row, with the
 * events and visibility forwarded to that row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{ 

    public class GroupingEditableInfo : MonoBehaviour, ISingleEditFieldView<GroupingEditableInfo.RefreshData>
    {
        public struct RefreshData
        {
            public string groupingCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }

        [SerializeField] private ClashTestFieldEditableInfo baseInfo;
        [SerializeField] private ZText groupingLabel;
        [SerializeField] private LayoutElement groupingLabelLayout;

        public event Action OnEditClick
        {
            add => baseInfo.OnEditClick += value;
            remove => baseInfo.OnEditClick -= value;
        }

        public event Action OnExpandClick
        {
            add => baseInfo.OnExpandClick += value;
            remove => baseInfo.OnExpandClick -= value;
        }

        public event Action OnTick
        {
            add => baseInfo.OnTick += value;
            remove => baseInfo.OnTick -= value;
        }

        public bool Visible
        {
            get => baseInfo.Visible;
            set => baseInfo.Visible = value;
        }

        public void Refresh(GroupingEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);

            // Reads isExpanded from the base data, so the caption collapses and expands together
            // with the header toggle; -1 unsets the preferred height, and collapsed means pinned
            // to minHeight.
            groupingLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : groupingLabelLayout.minHeight;
            groupingLabel.text = refreshData.groupingCaption;
        }
    }
}
