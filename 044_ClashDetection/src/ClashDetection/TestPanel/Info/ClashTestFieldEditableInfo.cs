/*
 * Shared header row used by every editable info field. It shows an expand toggle, a multi-state
 * edit button and a warning icon with a tooltip, and hides or shows the whole holder. The button
 * listeners are attached in Awake and re-raised as OnExpandClick and OnEditClick. Update raises
 * OnTick every frame while this component is active and enabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{ 
    //this one should support editable and non editable views
    public class ClashTestFieldEditableInfo : MonoBehaviour, info.IRefreshableBy<ClashTestFieldEditableInfo.RefreshData>
    {
        public struct RefreshData
        {
            public bool isExpanded;
            public bool isEditBlocked;
            public bool isViewOnly;
            public bool isEditViewOpen;
            public string warningCaption;
        }

        [SerializeField] private GameObject holder;
        [SerializeField] private ui6.ToggleButton6 expandBtn;
        [SerializeField] private ui6.MultiStateButton6 editBtn;
        [SerializeField] private GameObject warningHolder;
        [SerializeField] private StaticTooltip warningTooltip;

        public event Action OnExpandClick;
        public event Action OnEditClick;
        public event Action OnTick;

        public RectTransform EditBtnTransform => editBtn.GetComponent<RectTransform>();

        public bool Visible
        {
            get => holder.activeSelf;
            set => holder.SetActive(value);
        }

        private void Awake()
        {
            expandBtn.OnClick.AddListener(ExpandBtn_OnClick);
            editBtn.OnClick.AddListener(EditBtn_OnClick);
        }

        private void Update()
        {
            OnTick?.Invoke();
        }

        public void Refresh(ClashTestFieldEditableInfo.RefreshData refreshData)
        {
            expandBtn.SetState(refreshData.isExpanded);

            // Packs two flags into the edit button's state: view-only adds 2 and an open edit view
            // adds 1, giving 0 to 3. Example: view-only with the edit view open gives 3.
            int state = 0;
            if (refreshData.isViewOnly)
                state += 2;

            if (refreshData.isEditViewOpen)
                state += 1;

            editBtn.SetState(state);
            editBtn.SetInteractable(!refreshData.isEditBlocked);

            // The warning icon hides when the caption is null or empty, while the tooltip text is
            // still set.
            warningHolder.SetActive(!string.IsNullOrEmpty(refreshData.warningCaption));
            warningTooltip.SetText(refreshData.warningCaption);
        }

        private void EditBtn_OnClick()
        {
            OnEditClick?.Invoke();
        }

        private void ExpandBtn_OnClick()
        {
            OnExpandClick?.Invoke();
        }
    }
}
