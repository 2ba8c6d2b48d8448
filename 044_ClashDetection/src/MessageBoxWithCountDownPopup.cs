// Written from its callers (EntryPoint hands it out as IMessageBoxWithCountDown, ViewerRpcImplementation asks
// the user to approve a scheduled clash run, MessageBoxPopup's editor menu shows a test message): a message box
// that decides by itself when its countdown runs out. It is the common message box (MessageBoxPopup) with the
// countdown's title and time under the message; the first button continues, any other answer reverts, and when
// the time is up the box closes with the Custom decision.
using System;
using System.Threading;
using System.Threading.Tasks;
using aux;
using UnityEngine;
using vim.AppOp;
using RememberChoiceParams = IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams;

public sealed class MessageBoxWithCountDownPopup : IMessageBoxWithCountDown
{
    public static MessageBoxWithCountDownPopup Instance => LSingleton<MessageBoxWithCountDownPopup>.Instance;

    public async Task<IMessageBoxWithCountDown.Decision> ShowAsync(Context context, string message, string countDownTitle, float seconds, InterruptionViewParams viewParams)
    {
        using var countDown = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
        countDown.CancelAfter(TimeSpan.FromSeconds(seconds));
        var text = $"{message}\n\n{countDownTitle} {TimeSpan.FromSeconds(seconds):m\\:ss}";
        var (decision, _) = await Singleton<MessageBoxPopup>.Instance.ShowMessageAsync(text, viewParams, RememberChoiceParams.DontShow, new Context(context.AppOpName, countDown.Token));
        if (decision == @async.UserDecisionEnum.USER_DECISION_1)
            return IMessageBoxWithCountDown.Decision.Continue;
        // Closed by the countdown, not by the caller's cancellation.
        if (countDown.IsCancellationRequested && !context.CancellationToken.IsCancellationRequested)
            return IMessageBoxWithCountDown.Decision.Custom;
        return IMessageBoxWithCountDown.Decision.Revert;
    }

    public static async Task ShowTestMessage()
    {
        var decision = await Instance.ShowAsync(new Context(nameof(ShowTestMessage)), "Continue the operation?", "Continues automatically in", 10f, new InterruptionViewParams
        {
            iconType = vim.AppOp.IconTypeEnum.Confirmation,
            DecisionTitle1 = UserText.OK,
            DecisionHotkey1 = KeyCodeEnum.Return,
            DecisionTitle2 = UserText.Cancel,
            DecisionHotkey2 = KeyCodeEnum.Escape
        });
        Debug.Log($"Count down test message: {decision}");
    }
}
