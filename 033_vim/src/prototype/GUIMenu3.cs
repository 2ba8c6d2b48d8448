/*
 * Cloud sync button handler built on the vim.AppOp types: it subscribes a Context to the app
 * resource guard, waits for a GUIProgress3 slot, links both cancellation tokens, and runs a
 * simulated update phase and commit phase, each reporting through a 0.5f child of one reporter.
 * Exceptions anywhere in the handler are swallowed.
 */
using amazon.lib;
using System;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;

namespace prototype
{
  public class GUIMenu3
  {

    public async void ButtonCloudSyncPress()
    {
      var ctx = new vim.AppOp.Context("ProjectCloudSync");
      try
      {
        var resourceApp = vim.AppOp.ResourceGuard.App.Subscribe(ctx);
        if (resourceApp.Item2 == null) return;
        // The context first carries only the app token; below it is replaced by a token linked
        // with the progress UI's token.
        ctx.CancellationToken = resourceApp.Item1;
        using (resourceApp.Item2)
        {
          var progress = await GUIProgress3.Instance.StartOperation(ctx);
          if (progress.Item2 == null) return;
          using (var progressMiddle = new ProgressMiddleBase(progress.Item2, true))
          {
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken, progress.Item1))
            {
              ctx.CancellationToken = cancellationTokenSource.Token;
              var pr = progressMiddle.CreateReporter();
              pr.Report(new ProgressReporterCmd().OperationName("Project Update and Commit"));
              var res = await CloudSyncAsync(ctx, pr);
            }
          }
        }
      }
      catch(Exception)
      {
      }
    }

    private async Task<bool> CloudSyncAsync(vim.AppOp.Context ctx, IProgressReporter progressPeporter)
    {
      return await Task.Run(async () =>
      {
        {
          var pr = progressPeporter.CreateChild(0.5f);
          // Update sets a total of 100 and reports complete counts of 10, 20 and so on up to 100
          // over its ten steps; Commit only increments.
          pr.Report(new ProgressReporterCmd().Information("Update").SetTotal(100));
          for (int i = 0; i < 10; i++)
          {
            await Task.Delay(1000);
            // Cancellation is polled after each one-second delay, and a cancelled sync returns
            // false.
            if (ctx.CancellationToken.IsCancellationRequested) return false;
            pr.Report(new ProgressReporterCmd().IncProgress(0.1f).SetComplete(10 * (i + 1)));
          }

        }
        
        {
          var pr = progressPeporter.CreateChild(0.5f);
          pr.Report(new ProgressReporterCmd().Information("Commit"));
          for (int i = 0; i < 10; i++)
          {
            await Task.Delay(1000);
            if (ctx.CancellationToken.IsCancellationRequested) return false;
            pr.Report(new ProgressReporterCmd().IncProgress(0.1f));
          }
        }
        return true;
      });

    }
  }
}
