/*
 * Unity view for the metadata field. Its events and visibility forward to the shared baseInfo
 * component. Refresh passes the base data on and sets the metadata caption, whose height is free
 * when expanded and held to its minimum when collapsed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class MetaDataEditableInfo : MonoBehaviour, ISingleEditFieldView<MetaDataEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;

        [SerializeField] private ZText metaDataLabel;

        [SerializeField] private LayoutElement metaDataLabelLayout;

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

        public void Refresh(MetaDataEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);
            // A negative preferredHeight makes the LayoutElement ignore the preferred size, so
            // expanded text takes its content height. Collapsed, it is clamped to minHeight.
            metaDataLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : metaDataLabelLayout.minHeight;
            metaDataLabel.text = refreshData.metaDataCaption;
        }

        public struct RefreshData
        {
            public string metaDataCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }
    }
}
