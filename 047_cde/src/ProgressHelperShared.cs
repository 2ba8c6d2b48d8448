/*
 * These are extension and factory helpers that sit between operations and progress UI. They send
 * single-setting commands to a reporter while tolerating a null one, and they build progress
 * "middle" factories through the platform singleton. They also start foreground operations through
 * Exec with a resource guard, an optional external cancellation token and a shared exception
 * mapper. Silent-mode variants route user decisions to a SilentReporter, and the icon-type
 * converters turn a decision dialog into a notification title, level and description.
 */
using System;
using System.Threading.Tasks;

using aux;
using amazon.lib;
using vim.AppOp;
using com.evvirel.shared.Runtime;

using vim;
using System.Threading;
using async;
using IconTypeEnum = async.IconTypeEnum;
using InterruptionViewParams = async.InterruptionViewParams;

public static class ProgressHelperShared
{
    /// <summary>
    /// Each report helper does nothing on a null reporter and sends a fresh command carrying one
    /// setting.
    /// </summary>
    public static void ReportOperation(this IProgressReporter pr, string value)
    {
        if (pr != null)
        {
            pr.Report(new ProgressReporterCmd().OperationName(value));
        }
    }

    public static void ReportInformation(this IProgressReporter pr, string value)
    {
        if (pr != null)
        {
            pr.Report(new ProgressReporterCmd().Information(value));
        }
    }

    /// <summary>
    /// Sets absolute progress, while IncProgress below adds a delta to the current value.
    /// </summary>
    public static void ReportProgress(this IProgressReporter pr, float value)
    {
        if (pr != null)
        {
            pr.Report(new ProgressReporterCmd().SetProgress(value));
        }
    }

    public static void IncProgress(this IProgressReporter pr, float value)
    {
        if (pr != null)
        {
            pr.Report(new ProgressReporterCmd().IncProgress(value));
        }
    }


    /// <summary>
    /// Shows a one-button warning dialog with Return as its hotkey. The chosen decision is
    /// discarded, and a null reporter completes immediately.
    /// </summary>
    public static async Task Confirmation(this IInteractableProgressReporter pr, string msg, string btn, SilentModeParameters silentParameters = default)
    {
        if (pr != null)
        {
            await pr.RequestUserDecision(msg, new InterruptionViewParams
            {
                iconType = IconTypeEnum.eWarning,
                DecisionTitle1 = btn,
                DecisionHotkey1 = UnityEngine.KeyCode.Return,
            }, silentParameters);
        }
    }

    /// <summary>
    /// Each get returns a new factory that asks the platform to build a progress presenter wrapped
    /// in the project-opener middle.
    /// </summary>
    public static Func<Context, Task<(CancellationToken cancel, IProgressMiddle middle)>> ProgressCreatorForProjectOperation
    {
        get
        {
            return (context) => SingletonShared<IPlatformSpecific>.Instance.CreateMiddleProgress(
                context, (presenter) => new ProjectOpener.ProgressMiddle(presenter));
        }
    }


    /// <summary>
    /// Same as above, but the middle also receives the SilentReporter so decisions can be reported
    /// without UI.
    /// </summary>
    public static Func<Context, SilentReporter, Task<(CancellationToken cancel, IProgressMiddle middle)>> SilentProgressCreatorForProjectOperation
    {
        get
        {
            return (context, reporter) => SingletonShared<IPlatformSpecific>.Instance.CreateMiddleProgress(
                context,
                (presenter) => new ProjectOpener.RpcSilentProgressMiddle(presenter, reporter));
        }
    }
    /// <summary>
    /// General-purpose factory used by Run and RunInteractable, wrapping the presenter in a
    /// TaskProgressMiddle.
    /// </summary>
    public static Func<Context, Task<(CancellationToken cancel, IProgressMiddle middle)>> ProgressCreator
    {
        get
        {
            return (context) => SingletonShared<IPlatformSpecific>.Instance.CreateMiddleProgress(
                context, (presenter) => new TaskProgressMiddle(presenter));
        }
    }

    public static Func<Context, SilentReporter, Task<(CancellationToken cancel, IProgressMiddle middle)>> RpcSilentProgressCreator
    {
        get
        {
            return (context, reporter) => SingletonShared<IPlatformSpecific>.Instance.CreateMiddleProgress(
                context,
                (presenter) => new RpcSilentProgressMiddle(presenter, reporter));
        }
    }

    /// <summary>
    /// Runs on the project foreground path. Exceptions are turned into a ResultInfo by
    /// ProcessAsyncExceptionInfo instead of escaping.
    /// </summary>
    public static Task<(bool, ResultInfo)> Run(string opName, Func<Context, IProgressReporter, Task<ResultInfo>> appOp)
    {
        var result = Exec.ProjectForeground(ProgressCreator,
            opName, appOp,
            (ex) => RevisionControl.ProcessAsyncExceptionInfo(ex));
        return result;
    }

    /// <summary>
    /// Falls back to the loaded project's guard, passing null when there is no project. The `as`
    /// cast hands the task null if the reporter is not interactable.
    /// </summary>
    public static Task<(bool, ResultInfo result)> RunInteractable(
        this ResourceGuard guard,
        string opName,
        Func<Context, IInteractableProgressReporter, Task<ResultInfo>> task)
    {
        var result = Exec.Async(
            CancellationToken.None,
            guard ?? UserInfo.Project?.Guard,
            AppOpQueue.Foreground,
            ProgressCreator,
            opName,
            (context, reporter) =>  task(context, reporter as IInteractableProgressReporter),
            RevisionControl.ProcessAsyncExceptionInfo);
        return result;
    }

    /// <summary>
    /// Binds silentReporter into the factory, and the external token allows cancellation from
    /// outside.
    /// </summary>
    public static Task<(bool, ResultInfo)> RunInSilentMode(
        ResourceGuard guard,
        CancellationToken externalToken,
        string opName,
        Func<Context, IInteractableProgressReporter, Task<ResultInfo>> task,
        SilentReporter silentReporter)
    {
        var result = Exec.Async(
            externalToken,
            guard ?? UserInfo.Project?.Guard,
            AppOpQueue.Foreground,
            (context) => RpcSilentProgressCreator(context, silentReporter),
            opName,
            (context, reporter) =>  task(context, reporter as IInteractableProgressReporter),
            RevisionControl.ProcessAsyncExceptionInfo);
        return result;
    }

    /// <summary>
    /// Project-level operations fall back to the application-wide guard, not the project's own
    /// guard, since a project may not be loaded yet.
    /// </summary>
    public static Task<(bool, ResultInfo)> RunProjectOperationInteractable(
        ResourceGuard guard,
        string opName,
        Func<Context, IInteractableProgressReporter, Task<ResultInfo>> task)
    {
        var result = Exec.Async(
            CancellationToken.None,
            guard ?? ResourceGuard.App,
            AppOpQueue.Foreground,
            ProgressCreatorForProjectOperation,
            opName,
            (context, reporter) =>  task(context, reporter as IInteractableProgressReporter),
            RevisionControl.ProcessAsyncExceptionInfo);
        return result;
    }

    public static Task<(bool, ResultInfo)> RunProjectOperationInSilentMode(
        ResourceGuard guard,
        CancellationToken externalToken,
        string opName,
        Func<Context, IInteractableProgressReporter, Task<ResultInfo>> task,
        SilentReporter silentReporter)
    {
        var result = Exec.Async(
            externalToken,
            guard ?? ResourceGuard.App,
            AppOpQueue.Foreground,
            (context) => SilentProgressCreatorForProjectOperation(context, silentReporter),
            opName,
            (context, reporter) =>  task(context, reporter as IInteractableProgressReporter),
            RevisionControl.ProcessAsyncExceptionInfo);
        return result;
    }

    /// <summary>
    /// Only confirmation, warning and deny icons have a title; other types give an empty string.
    /// </summary>
    public static string ConvertToSilentReportMessageTitle(this IconTypeEnum value)
    {
        switch (value)
        {
            case IconTypeEnum.eConfirmation:
                return StringExtensions.LocalizeString("Scheduler.Notification.SilentOperation.Message.Confirmation.Title");
            case IconTypeEnum.eWarning:
                return StringExtensions.LocalizeString("Scheduler.Notification.SilentOperation.Message.Warning.Title");
            case IconTypeEnum.eDeny:
                return StringExtensions.LocalizeString("Scheduler.Notification.SilentOperation.Message.Error.Title");
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Confirmation is reported at Warning level, the same as a warning, and only deny becomes
    /// Error.
    /// </summary>
    public static ralveto.MessageLevel ConvertToLevelInfo(this IconTypeEnum value)
    {
        switch (value)
        {
            case IconTypeEnum.eConfirmation:
                return ralveto.MessageLevel.Warning;
            case IconTypeEnum.eWarning:
                return ralveto.MessageLevel.Warning;
            case IconTypeEnum.eDeny:
                return ralveto.MessageLevel.Error;
            default:
                return ralveto.MessageLevel.None;
        }
    }

    /// <summary>
    /// The localized description is formatted with {0} as the message and {1} as the chosen
    /// button's title. For other icon types both title and description are empty, because
    /// string.Format of "" returns "".
    /// </summary>
    public static (string title, string Description) GetSilentReportMessage(InterruptionViewParams viewParams, string message, UserDecisionEnum decision)
    {
        var title = ConvertToSilentReportMessageTitle(viewParams.iconType);

        var description = "";
        switch (viewParams.iconType)
        {
            case IconTypeEnum.eConfirmation:
                description = StringExtensions.LocalizeString("Scheduler.Notification.SilentOperation.Message.Confirmation.Description");
                break;

            case IconTypeEnum.eWarning:
                description = StringExtensions.LocalizeString("Scheduler.Notification.SilentOperation.Message.Warning.Description");
                break;

            case IconTypeEnum.eDeny:
                description = StringExtensions.LocalizeString("Scheduler.Notification.SilentOperation.Message.Error.Description");
                break;
        }

        return (title, string.Format(description, message, ConvertToButtonTitle(decision, viewParams)));
    }

    /// <summary>
    /// A Confirmation dialog sets only DecisionTitle1, so eSecondDecision would yield null here,
    /// which string.Format renders as empty text.
    /// </summary>
    private static string ConvertToButtonTitle(this UserDecisionEnum decision, InterruptionViewParams viewParams)
    {
        switch (decision)
        {
            case UserDecisionEnum.eFirstDecision:
                return viewParams.DecisionTitle1;
            case UserDecisionEnum.eSecondDecision:
                return viewParams.DecisionTitle2;
            case UserDecisionEnum.eThirdDecision:
                return viewParams.DecisionTitle3;
            case UserDecisionEnum.eCanceled:
                return UserText.Cancel;
            default:
                return string.Empty;
        }
    }

}
