/*
 * Unity view for a warning strip. Its visibility follows whether a warning caption exists, and it
 * has a lock icon and a checkout button toggled by flags. Awake forwards checkout button clicks to
 * OnCheckoutClick.
 */
using System;
using info;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class WarningInfo : MonoBehaviour, IRefreshableBy<WarningInfo.RefreshData>
    {
        [SerializeField] private ZText warningLabel;

        [SerializeField] private RectTransform warningIconHolder;

        [SerializeField] private Button checkoutBtn;

        public event Action OnCheckoutClick;

        public bool Visible
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        private void Awake()
        {
            // The lambda reads OnCheckoutClick at click time, so subscribers added after Awake
            // still receive clicks.
            checkoutBtn.onClick.AddListener(() => OnCheckoutClick?.Invoke());
        }

        public void Refresh(RefreshData refreshData)
        {
            // A null or empty caption deactivates this whole object. The icon and button states
            // below are still applied but stay hidden until a caption arrives.
            Visible = !string.IsNullOrEmpty(refreshData.warningCaption);
            warningLabel.text = refreshData.warningCaption;
            warningIconHolder.gameObject.SetActive(refreshData.isLocked);
            checkoutBtn.gameObject.SetActive(refreshData.isCheckoutAvailable);
        }

        public struct RefreshData
        {
            public string warningCaption;
            public bool isLocked;
            public bool isCheckoutAvailable;
        }
    }
}
