/*
 * Unity view for the level-models field. Its events and visibility forward to the shared baseInfo
 * component. Refresh passes the base data on, then fills a type caption and a value caption. The
 * value row is hidden when it has no text and is sized by the expanded flag.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class LevelModelsEditableInfo : MonoBehaviour, ISingleEditFieldView<LevelModelsEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;

        [SerializeField] private ZText typeLabel;

        [SerializeField] private ZText valueLabel;

        [SerializeField] private LayoutElement valueLabelLayout;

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

        public void Refresh(LevelModelsEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);
            // -1 lets the LayoutElement ignore its preferred height when expanded. Collapsed, the
            // row is held at minHeight.
            valueLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : valueLabelLayout.minHeight;
            // The whole value row, not just its text, is deactivated for a null or empty caption.
            valueLabelLayout.gameObject.SetActive(!string.IsNullOrEmpty(refreshData.valueCaption));
            typeLabel.text = refreshData.typeCaption;
            valueLabel.text = refreshData.valueCaption;
        }

        public struct RefreshData
        {
            public string typeCaption;
            public string valueCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }
    }
}
