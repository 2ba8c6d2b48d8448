/*
 * Shows toast notifications placed over a serialized RectTransform area, in a success or base
 * style, and copies text to the clipboard followed by a localized "Common.Copied" info toast.
 * Every public method ends in ShowNotification, which passes the caption, style and the area's
 * world rect to ToastNotificationManager.
 */
using aux;
using Notifications;
using UnityEngine;

namespace documents.v2
{
    public class OperationNotification : MonoBehaviour
    {
        public static OperationNotification Instance => Singleton<OperationNotification>.Instance;

        [SerializeField] private RectTransform notificationsRectTransform;

        public void ShowSuccess(string caption)
        {
            ShowNotification(caption, ToastNotificationStyleEnum.SUCCESS);
        }

        public void ShowInfo(string caption)
        {
            ShowNotification(caption, ToastNotificationStyleEnum.BASE);
        }

        public void CopyToClipboard(string value)
        {
            ClipboardHelper.CopyTextToClipboard(value);

            ShowInfo(StringExtensions.LocalizeString("Common.Copied"));
        }

        private void ShowNotification(string caption, ToastNotificationStyleEnum style)
        {
            ToastNotificationManager.Instance.ShowStyled(caption, style, GetNotifRect());
        }

        /// <summary>
        /// Recomputed on every call, so each toast uses the area's rect at the moment it is shown.
        /// </summary>
        private Rect GetNotifRect() => UIHelperShared.ExtractWorldRect(notificationsRectTransform);
    }
}
