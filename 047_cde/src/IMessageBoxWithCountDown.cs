// Written from its callers: a message box that decides by itself when its countdown runs out.
public interface IMessageBoxWithCountDown
{
    public enum Decision
    {
        Continue,
        Revert,
        Custom,
    }

    /// <summary>
    /// Shows the message with the countdown's title and time; Custom is the decision when the countdown runs out.
    /// </summary>
    System.Threading.Tasks.Task<Decision> ShowAsync(vim.AppOp.Context context, string message, string countDownTitle, float seconds, vim.AppOp.InterruptionViewParams viewParams);
}
