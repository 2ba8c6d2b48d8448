/*
 * Unity view for the title field. Its events and visibility forward to the shared baseInfo
 * component. Refresh sets the title text, passes the base data on, and hides and disables the edit
 * button's canvas group when the field is view-only.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class TitleEditableInfo : MonoBehaviour, ISingleEditFieldView<TitleEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;

        [SerializeField] private ZText titleLabel;

        [SerializeField] private CanvasGroup editBtnHider;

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

        public void Refresh(TitleEditableInfo.RefreshData refreshData)
        {
            titleLabel.text = refreshData.titleCaption;
            baseInfo.Refresh(refreshData.baseData);
            var viewOnly = refreshData.baseData.isViewOnly;
            // Alpha 0 hides the button visually, while interactable false on the CanvasGroup
            // blocks its input. Both follow isViewOnly together.
            editBtnHider.alpha = viewOnly ? 0 : 1;
            editBtnHider.interactable = !viewOnly;
        }

        public struct RefreshData
        {
            public string titleCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }
    }
}
