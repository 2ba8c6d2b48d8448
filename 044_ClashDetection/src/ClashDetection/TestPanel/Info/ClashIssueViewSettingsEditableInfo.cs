/*
 * Issue-view-settings field that adds no data of its own: the events and visibility forward to the
 * shared ClashTestFieldEditableInfo row, and Refresh passes the same RefreshData straight through.
 * The only local behaviour is collapsing the title label.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{ 
    public class ClashIssueViewSettingsEditableInfo : MonoBehaviour, ISingleEditFieldView<ClashTestFieldEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;
        [SerializeField] private LayoutElement titleLabelLayout;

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

        public void Refresh(ClashTestFieldEditableInfo.RefreshData refreshData)
        {
            baseInfo.Refresh(refreshData);
            // -1 unsets the preferred height so the title takes its text height when expanded; 0
            // collapses it entirely.
            titleLabelLayout.preferredHeight = refreshData.isExpanded ? -1 : 0;
        }
    }
}
