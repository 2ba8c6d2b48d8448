// Written from its callers: the ToastNotificationStyleEnum values they name.
public enum ToastNotificationStyleEnum
{
    BASE,
    Error,
    Info,
    SUCCESS,
    Success,
    Warning,
}
