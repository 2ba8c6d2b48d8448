/*
 * Unity view for a single button with a holder that controls its visibility. Awake forwards the
 * button's clicks to OnButtonClick, and Refresh applies visibility and interactability from the
 * refresh data.
 */
using System;
using info;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class SingleButtonInfo : MonoBehaviour, IRefreshableBy<SingleButtonInfo.RefreshData>
    {
        [SerializeField] private GameObject holder;

        [SerializeField] private Button button;

        public event Action OnButtonClick;

        public bool Visible
        {
            get => holder.activeSelf;
            set => holder.SetActive(value);
        }

        private void Awake()
        {
            // Wired once in Awake, so subscribers attach to OnButtonClick rather than to the
            // Button itself.
            button.onClick.AddListener(Button_OnClick);
        }

        public void Refresh(RefreshData refreshData)
        {
            // Goes through Visible, which toggles the holder object rather than this component's
            // own object.
            Visible = refreshData.isVisible;
            button.interactable = refreshData.isInteractable;
        }

        private void Button_OnClick()
        {
            OnButtonClick?.Invoke();
        }

        public struct RefreshData
        {
            public bool isVisible;
            public bool isInteractable;
        }
    }
}
