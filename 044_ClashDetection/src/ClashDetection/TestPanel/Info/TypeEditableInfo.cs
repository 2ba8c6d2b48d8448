/*
 * Unity view for the type field. Its events and visibility forward to the shared baseInfo
 * component. Refresh passes the base data on and sets the type caption, whose height is free when
 * expanded and clamped to its minimum when collapsed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class TypeEditableInfo : MonoBehaviour, ISingleEditFieldView<TypeEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;

        [SerializeField] private ZText typeLabel;

        [SerializeField] private LayoutElement typeLabelLayout;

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

        public void Refresh(TypeEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);
            // A negative preferredHeight means the LayoutElement ignores it, so expanded text
            // takes its content height. Collapsed, it is held at minHeight.
            typeLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : typeLabelLayout.minHeight;
            typeLabel.text = refreshData.typeCaption;
        }

        public struct RefreshData
        {
            public string typeCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }
    }
}
