/*
 * Toast whose subclasses show a message in a given style.
 */
namespace Notifications
{
    public abstract class StyledToastNotification : BaseToastNotification
    {
        public abstract void Show(string message, ToastNotificationStyleEnum style);
    }
}
