/*
 * Declares an asynchronous message box whose result pairs the user's decision with a
 * remember-choice flag. RememberChoiceParams.DontShow supplies an empty title and a false default
 * state.
 */
using System.Threading.Tasks;
using vim.AppOp;
using async;
using InterruptionViewParams = @async.InterruptionViewParams;

public interface IMessageBoxWithRememberedChoiceAsync
{
    public struct RememberChoiceParams
    {
        public string RememberChoiceTitle;
        public bool RememberChoiceDefaultState;
        public static RememberChoiceParams DontShow = new RememberChoiceParams { RememberChoiceTitle = string.Empty, RememberChoiceDefaultState = false };
    }

    Task<(UserDecisionEnum decision, bool rememberChoice)> ShowMessageAsync(string message, vim.AppOp.InterruptionViewParams viewParams, RememberChoiceParams rememberCoiceParams, Context? context = null);
}
