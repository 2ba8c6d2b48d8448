/*
 * Unity view for the selection field, which shows two captions. Its events and visibility forward
 * to the shared baseInfo component. Refresh passes the base data on and then sizes both caption
 * rows from the same expanded flag: free height when expanded, minimum height when collapsed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class SelectionEditableInfo : MonoBehaviour, ISingleEditFieldView<SelectionEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;

        [SerializeField] private ZText firstSelectionLabel;

        [SerializeField] private ZText secondSelectionLabel;

        [SerializeField] private LayoutElement firstSelectionLabelLayout;

        [SerializeField] private LayoutElement secondSelectionLabelLayout;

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

        public void Refresh(SelectionEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData.baseData);
            // One flag drives both rows, so the two captions always expand or collapse together.
            bool isExpanded = refreshData.baseData.isExpanded;
            // -1 makes the LayoutElement ignore the preferred height and size the row to its text.
            // Otherwise the row is held at minHeight.
            firstSelectionLabelLayout.preferredHeight = isExpanded ? -1 : firstSelectionLabelLayout.minHeight;
            secondSelectionLabelLayout.preferredHeight = isExpanded ? -1 : secondSelectionLabelLayout.minHeight;
            firstSelectionLabel.text = refreshData.firstSelectionCaption;
            secondSelectionLabel.text = refreshData.secondSelectionCaption;
        }

        public struct RefreshData
        {
            public string firstSelectionCaption;
            public string secondSelectionCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }
    }
}
