/*
 * Grid-models field: a type caption and a value caption shown under the shared
 * ClashTestFieldEditableInfo row, which also receives every forwarded event and the visibility.
 * Refresh updates the base row before sizing and filling the labels.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{

    public class GridModelsEditableInfo : MonoBehaviour, ISingleEditFieldView<GridModelsEditableInfo.RefreshData>
    {
        public struct RefreshData
        {
            public string typeCaption;
            public string valueCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }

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

        public void Refresh(GridModelsEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);

            // When expanded, -1 unsets the preferred height so the value label grows with its
            // text; when collapsed, it is pinned to minHeight.
            valueLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : valueLabelLayout.minHeight;
            // An empty value caption hides only the value label, while the type label stays
            // visible.
            valueLabelLayout.gameObject.SetActive(!string.IsNullOrEmpty(refreshData.valueCaption));

            typeLabel.text = refreshData.typeCaption;
            valueLabel.text = refreshData.valueCaption;
        }
    }

}
