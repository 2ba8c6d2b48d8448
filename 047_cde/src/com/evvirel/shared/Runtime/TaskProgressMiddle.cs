/*
 * Connects progress reporters to an interactable presenter. GuiProgressReport copies onto the
 * presenter only the fields a report flags as changed, and one variant localizes the text first.
 * Reporters can also ask the user a question: the request goes to the presenter's ShowMessage
 * along with three decision callbacks. The awaiting task finishes when one of those callbacks
 * runs, or when the presenter's token or the app token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using aux;
using vim.AppOp;
using async;
using IconTypeEnum = async.IconTypeEnum;
using InterruptionViewParams = async.InterruptionViewParams;

namespace com.evvirel.shared.Runtime
{
  public class TaskProgressMiddle : ProgressMiddleBase
  {
    /// <summary>
    /// Kept apart from the base presenter because reporters need its CancellationToken and
    /// ShowMessage; Dispose clears it along with progressGui before base disposal.
    /// </summary>
    IInteractablePresenter interactablePresenter;

    public TaskProgressMiddle(IInteractablePresenter presenter, bool useSwitchContext = true) : base(presenter, useSwitchContext)
    {
      interactablePresenter = presenter;
    }

    public override void Dispose()
    {
      progressGui = null;
      interactablePresenter = null;
      base.Dispose();
    }

    protected override IProgressReporter createReporter(float scale)
    {
      return new InteractableReporterImpl(this, scale);
    }

    public IInteractableProgressReporter CreateInteractableReporter(IProgressReporter parent = null, float scale = 1f)
    {
      // Returns null when the created reporter does not implement IInteractableProgressReporter.
      return CreateReporter(parent, scale) as IInteractableProgressReporter;
    }

    protected override void GuiProgressReport(IProgressPresenter progressGui, State report)
    {
      // changed is a bit set, so a report flagged only with Progress updates the bar and leaves
      // the shown operation name and information as they were.
      if ((report.changed & State.ChangedEnum.OperationName) != 0)
      {
        progressGui.LocalizedOperationName = report.operationName;
      }
      if ((report.changed & State.ChangedEnum.Information) != 0)
      {
        progressGui.LocalizedInformation = report.information;
      }
      if ((report.changed & State.ChangedEnum.Progress) != 0)
      {
        progressGui.Progress = report.progress;
      }
    }

    // the interactable reporters' question, for callers that hold the core's IInteractableProgressReporter
    internal static Task<UserDecisionEnum> RequestUserDecision(IInteractableProgressReporter pr, string message, InterruptionViewParams viewParams, SilentModeParameters silentParameters)
      => ((InteractableReporterImpl)pr).RequestUserDecision(message, viewParams, silentParameters);

    /// <summary>
    /// The reporter type handed out by createReporter; each instance asks its questions through the
    /// owning middle's presenter.
    /// </summary>
    protected class InteractableReporterImpl : ProgressReporterImpl, IInteractableProgressReporter
    {
      private event Action<string, @async.InterruptionViewParams> OnRequestUserDecision;

      readonly CancellationToken cancellationToken;

      public InteractableReporterImpl(TaskProgressMiddle THIS, float scale) : base(THIS, scale)
      {
        // Captured once at construction: the presenter's token when there is a presenter,
        // otherwise the application-wide ResourceGuard.App.Token.
        cancellationToken = THIS.interactablePresenter?.CancellationToken ?? ResourceGuard.App.Token;
        OnRequestUserDecision += THIS.interactablePresenter.ShowMessage;
      }

      /// <summary>
      /// A shortcut that asks with an attention icon and a single Ok choice bound to the space key.
      /// </summary>
      public async Task<UserDecisionEnum> RequestUserDecision(string message, SilentModeParameters silentModeParameters)
      {
        var viewParams = new InterruptionViewParams()
        {
          iconType = IconTypeEnum.Attention,
          DecisionTitle1 = "Ok",
          DecisionHotkey1 = UnityEngine.KeyCode.Space
        };

        return await RequestUserDecision(message, viewParams, silentModeParameters);
      }

      public virtual async Task<UserDecisionEnum> RequestUserDecision(string message, InterruptionViewParams viewParams, SilentModeParameters silentModeParameters)
      {
        var decisionWaiter = new TaskCompletionSource<UserDecisionEnum>();
        // Cancelling the token cancels the awaited task, so the caller gets a
        // TaskCanceledException when it awaits.
        cancellationToken.Register(() => decisionWaiter.TrySetCanceled());

        // Only the first answer, or a cancellation, completes the task; later ones are
        // ignored.
        Action DecisionOption1 = () => decisionWaiter.TrySetResult(UserDecisionEnum.Option1);
        Action DecisionOption2 = () => decisionWaiter.TrySetResult(UserDecisionEnum.Option2);
        Action DecisionOption3 = () => decisionWaiter.TrySetResult(UserDecisionEnum.Option3);

        // Each of the three decision slots is bound to its own option, and the argument the view
        // passes back is ignored.
        viewParams.Decision1ActionOption_set((_) => DecisionOption1());
        viewParams.Decision2ActionOption_set((_) => DecisionOption2());
        viewParams.Decision3ActionOption_set((_) => DecisionOption3());

        // Raises the event subscribed in the constructor, which shows the message and its choices
        // on the presenter.
        OnRequestUserDecision(message, viewParams);

        // ConfigureAwait(false) lets the caller resume on whichever thread set the result instead
        // of the captured context.
        return await decisionWaiter.Task.ConfigureAwait(false);
      }

      public IInteractableProgressReporter CreateInteractableChild(float scale)
      {
        return CreateChild(scale) as IInteractableProgressReporter;
      }
    }
  }

  /// <summary>
  /// Uses the same changed-flag handling as TaskProgressMiddle, except that operation name and
  /// information pass through UserText.GetLocalizedString before they reach the presenter.
  /// </summary>
  public class TaskProgressMiddleWithLocalization : TaskProgressMiddle
  {
    public TaskProgressMiddleWithLocalization(IInteractablePresenter presenter, bool useSwitchContext = true) : base(presenter, useSwitchContext)
    {
    }

    protected override void GuiProgressReport(IProgressPresenter progressGui, State report)
    {
      if ((report.changed & State.ChangedEnum.OperationName) != 0)
      {
        progressGui.LocalizedOperationName = UserText.GetLocalizedString(report.operationName);
      }
      if ((report.changed & State.ChangedEnum.Information) != 0)
      {
        progressGui.LocalizedInformation = UserText.GetLocalizedString(report.information);
      }
      if ((report.changed & State.ChangedEnum.Progress) != 0)
      {
        progressGui.Progress = report.progress;
      }
    }
  }

}

namespace vim.AppOp
{
  /// <summary>The members the viewer's callers use on the core's interactable reporter (their types are the viewer's).</summary>
  public static class InteractableProgressReporterExtensions
  {
    /// <summary>
    /// Yields null when the child reporter is not interactable.
    /// </summary>
    public static IInteractableProgressReporter CreateInteractableChild(this IInteractableProgressReporter pr, float scale = 1f)
      => pr.CreateChild(scale) as IInteractableProgressReporter;

    /// <summary>A share of the progress that is reported done when the block using it ends.</summary>
    public static System.IDisposable CreateFling(this IInteractableProgressReporter pr, float scale)
      => new Fling(pr.CreateChild(scale));

    /// <summary>
    /// Holds a child reporter and reports it at progress 1 when disposed; if the child is null,
    /// Dispose does nothing.
    /// </summary>
    sealed class Fling : System.IDisposable
    {
      readonly IProgressReporter child;
      public Fling(IProgressReporter child) => this.child = child;
      public void Dispose() => child?.Report(new ProgressReporterCmd().SetProgress(1));
    }

    /// <summary>
    /// Forwards to the static helper, which casts pr to InteractableReporterImpl, so pr must come
    /// from a TaskProgressMiddle or one of its subclasses.
    /// </summary>
    public static Task<@async.UserDecisionEnum> RequestUserDecision(this IInteractableProgressReporter pr, string message, @async.InterruptionViewParams viewParams, @async.SilentModeParameters silentParameters = default)
      => com.evvirel.shared.Runtime.TaskProgressMiddle.RequestUserDecision(pr, message, viewParams, silentParameters);
  }
}
