/*
 * Unity view for the labels field of a test. Its events and visibility forward to the shared
 * baseInfo component. Refresh passes the base data on, then shows the label count in parentheses
 * and the labels caption. The caption's height is free when the field is expanded and held to its
 * minimum when collapsed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class LabelsEditableInfo : MonoBehaviour, ISingleEditFieldView<LabelsEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;

        [SerializeField] private ZText countLabel;

        [SerializeField] private ZText tagsLabel;

        [SerializeField] private LayoutElement tagsLabelLayout;

        public event Action OnExpandClick
        {
            add => baseInfo.OnExpandClick += value;
            remove => baseInfo.OnExpandClick -= value;
        }

        public event Action OnEditClick
        {
            add => baseInfo.OnEditClick += value;
            remove => baseInfo.OnEditClick -= value;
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

        public RectTransform EditBtnTransform => baseInfo.EditBtnTransform;

        public void Refresh(LabelsEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);
            // A negative preferredHeight tells Unity's LayoutElement to ignore the preferred size,
            // so an expanded caption takes its content height and a collapsed one is held at
            // minHeight.
            tagsLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : tagsLabelLayout.minHeight;
            // For example, a labelsCount of 3 shows "(3)".
            countLabel.text = $"({refreshData.labelsCount})";
            tagsLabel.text = refreshData.labelsCaption;
        }

        public struct RefreshData
        {
            public int labelsCount;
            public string labelsCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }
    }
}
