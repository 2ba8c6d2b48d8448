/*
 * A progress middle that forwards GUI progress reports to a SilentReporter and answers
 * user-decision requests without asking anyone. Its reporters log the message and return the
 * decision fixed in the silent parameters.
 */
using System.Threading.Tasks;
using vim.AppOp;
using async;
using IconTypeEnum = async.IconTypeEnum;
using InterruptionViewParams = async.InterruptionViewParams;

namespace com.evvirel.shared.Runtime
{
  public sealed class RpcSilentProgressMiddle : TaskProgressMiddle
  {
    readonly SilentReporter reporter;

    public RpcSilentProgressMiddle(IInteractablePresenter presenter, SilentReporter reporter, bool useSwitchContext = true)
        : base(presenter, useSwitchContext)
    {
      this.reporter = reporter;
    }

    protected override void GuiProgressReport(IProgressPresenter progressGui, State report)
    {
      // The report goes to the silent reporter first, and then the base class updates the
      // presenter.
      reporter.ProgressReporter?.Report(report.ToCmd());
      base.GuiProgressReport(progressGui, report);
    }

    protected override IProgressReporter createReporter(float scale)
    {
      return new SilentReporterImpl(this, scale);
    }

    sealed class SilentReporterImpl : InteractableReporterImpl
    {
      readonly ILogger logger;


      public SilentReporterImpl(RpcSilentProgressMiddle THIS, float scale) : base(THIS, scale)
      {
        // The logger stays null when no SilentReporter was given, and in that case messages are
        // dropped.
        logger = THIS.reporter?.Logger;
      }

      public override Task<UserDecisionEnum> RequestUserDecision(string message, InterruptionViewParams viewParams, SilentModeParameters silentParameters)
      {
        (var alertMsg, var title) = ProgressHelperShared.GetSilentReportMessage(viewParams, message, silentParameters.Decision);
        logger?.Report(ProgressHelperShared.ConvertToLevelInfo(viewParams.iconType), alertMsg, title);

        // Completes at once with silentParameters.Decision; nothing is shown and no cancellation
        // token is involved.
        return Task.FromResult(silentParameters.Decision);
      }
    }
  }
}
