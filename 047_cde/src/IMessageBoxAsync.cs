/*
 * Async message boxes that resolve to the user's decision: one button for information, warning and
 * error, two for confirmation, and view parameters for a general message.
 */
using System.Threading.Tasks;
using vim.AppOp;
using async;
using InterruptionViewParams = vim.AppOp.InterruptionViewParams;

public interface IMessageBoxAsync
{
    Task<UserDecisionEnum> ShowInformation(string message, string buttonTitle);
    Task<UserDecisionEnum> ShowWarning(string message, string buttonTitle);
    Task<UserDecisionEnum> ShowError(string message, string buttonTitle);
    Task<UserDecisionEnum> ShowConfirmation(string message, string buttonTitle1, string buttonTitle2);
    Task<UserDecisionEnum> ShowMessage(string message, InterruptionViewParams viewParams, Context? coontext = null);
}
