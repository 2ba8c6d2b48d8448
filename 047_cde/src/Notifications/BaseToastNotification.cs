/*
 * Base for a toast that can be clicked away. Show plays the animator's show and arms an auto-hide
 * countdown. Hide and HideImmediate call the matching animator method and disarm the countdown.
 * LateUpdate advances the countdown only while the animator is idle and fills the optional
 * progress image with the fraction of time left. Reset fills root and animator from the same
 * GameObject.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Notifications
{
    public abstract class BaseToastNotification : MonoBehaviour, IPointerDownHandler
    {
        [SerializeField]
        private RectTransform root;

        [SerializeField]
        private BaseNotificationAnimator animator;

        [SerializeField]
        [Header("AutoHide")]
        private float autoHideTime = -1;

        [SerializeField]
        private Image autoHideProgress;

        private float timeToHide = -1;

        public RectTransform Root => root;

        public bool IsHidden => animator.IsHidden;


        protected void Show()
        {
            animator.Show();

            StartAutoHide();
        }
        public void Hide()
        {
            animator.Hide();

            StopAutoHide();
        }
        public void HideImmediate()
        {
            animator.HideImmediate();

            StopAutoHide();
        }

        private void LateUpdate()
        {
            UpdateAutoHide();
        }

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            Hide();
        }


        private void StartAutoHide()
        {
            timeToHide = autoHideTime;
        }
        private void StopAutoHide()
        {
            timeToHide = -1.0f;

            if (autoHideProgress != null)
            {
                autoHideProgress.fillAmount = 0.0f;
            }
        }
        private void UpdateAutoHide()
        {
            // The countdown waits while the show animation runs, so the full autoHideTime counts
            // from the moment the toast is settled.
            if (animator.IsAnimating || timeToHide < 0)
            {
                return;
            }

            timeToHide -= Time.deltaTime;

            if (timeToHide <= 0.0f)
            {
                Hide();
            }
            else if (autoHideProgress != null)
            {
                // Example: with autoHideTime 4 and 1 second left, fillAmount is 0.25, so the bar
                // drains toward empty.
                autoHideProgress.fillAmount = timeToHide / autoHideTime;
            }
        }

        protected virtual void Reset()
        {
            root = GetComponent<RectTransform>();
            animator = GetComponent<BaseNotificationAnimator>();
        }
    }
}
