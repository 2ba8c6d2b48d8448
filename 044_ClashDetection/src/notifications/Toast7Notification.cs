/*
 * Shows a styled toast through a Toast7 view. Show sets the caption, maps the notification style
 * onto the view's alert style, then runs the base show. The view's close button is wired once in
 * Awake and hides the notification.
 */
using UnityEngine;
using ui7;

namespace Notifications
{
    /// <summary>
    /// View for styled toast notification.
    /// </summary>
    public class Toast7Notification : StyledToastNotification
    {
        [SerializeField] private Toast7 toastView;

        private void Awake()
        {
            toastView.OnCloseClicked += OnButtonCloseClicked;
        }

        public override void Show(string message, ToastNotificationStyleEnum style)
        {
            toastView.SetCaption(message);

            // Any style outside the four mapped values falls back to Info.
            var alertStyle = style switch
            {
                ToastNotificationStyleEnum.Info => AlertStyle.Info,
                ToastNotificationStyleEnum.Warning => AlertStyle.Warning,
                ToastNotificationStyleEnum.Error => AlertStyle.Error,
                ToastNotificationStyleEnum.Success => AlertStyle.Success,
                _ => AlertStyle.Info
            };
            
            toastView.SetStyle(alertStyle);
            
            // Runs only after the caption and style are set, so the toast appears already filled
            // in.
            base.Show();
        }

        private void OnButtonCloseClicked()
        {
            Hide();
        }
    }
}
