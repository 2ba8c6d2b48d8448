/*
 * Two prototype handlers for a cloud sync button. The first holds an AppGuard subscription and a
 * GUIProgress slot, links their tokens, and runs a simulated two-phase sync that reports through
 * child reporters; the second passes a lambda to Helper, which does similar setup around an
 * AppOpContext2 and ResourceGuard1.App.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace prototype
{
  public class GUIMenu
  {

    /// <summary>
    /// The fixed seed 100 makes the simulated errors repeat in the same order for each GUIMenu
    /// instance.
    /// </summary>
    private Random Randomizer = new Random(100);

    public async void ButtonCloudSyncPress()
    {
      var app = AppGuard.Instance.Subscribe();
      // A null guard means the application is already closing, so nothing starts.
      if (app.Item2 == null) return;
      using (app.Item2)
      {
        var progress = await GUIProgress.Instance.Start(app.Item1, AppOpEnum.CloudSync.ToString());
        if (progress.Item2 == null) return;
        using (progress.Item2)
        {
          // The linked token is cancelled when either the app closes or the progress UI cancels.
          using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(app.Item1, progress.Item1))
          {
            AppOpContext ctx = new AppOpContext()
            {
              Operation = AppOpEnum.CloudSync,
              Foreground = true,
              Step = AppOpStepEnum.Default,
              CancellationToken = cancellationTokenSource.Token,
              ProgressReporter = new AppOpProgressReporter(progress.Item2),
              OperationId = Guid.NewGuid().ToString(),
            };
            var res = await CloudSyncAsync(ctx);
            amazon.lib.Log.Write($"CloudSyncAsync result: {res}");
          }
        }
      }
    }

    private async Task<bool> CloudSyncAsync(AppOpContext ctx)
    {
      return await Task.Run(async () =>
      {


        var parentReporter = ctx.ProgressReporter;


        ctx.Step = AppOpStepEnum.CloudUpdate;
        // Each phase gets a fresh child reporter made with 0.5f from the original reporter, then
        // ten Inc(0.1f) calls.
        ctx.ProgressReporter = new AppOpProgressReporter(parentReporter, 0.5f);
        ctx.ProgressReporter.SetStepName(AppOpStepEnum.CloudUpdate.ToString(), true);

        for (int i = 0; i < 10; i++)
        {
          await Task.Delay(1000);
          // Cancellation is checked only after each one-second delay, so a cancel can take up to a
          // second to end the sync with false.
          if (ctx.CancellationToken.IsCancellationRequested) return false;

          // Next(100) yields 0 to 99, so draws of 51 to 99 count as an error, just under half of
          // them.
          var errorHasOccurred = Randomizer.Next(100) > 50;


          if (errorHasOccurred)
          {
            // Without an extended reporter the decision defaults to Button1, which continues;
            // Button2 ends the sync with false.
            var desion = await (ctx.ProgressReporter.ReporterExt?.RequestUserDesion("Retry?") ?? Task.FromResult(UserDecisionEnum.Button1));
            if (desion == UserDecisionEnum.Button2) return false;
          }

          ctx.ProgressReporter.Inc(0.1f, true);
        }

        ctx.ProgressReporter.Finish();
          
        
        

        ctx.Step = AppOpStepEnum.CloudCommit;
        ctx.ProgressReporter = new AppOpProgressReporter(parentReporter, 0.5f);
        ctx.ProgressReporter.SetStepName(AppOpStepEnum.CloudCommit.ToString(), true);

        for (int i = 0; i < 10; i++)
        {
          await Task.Delay(1000);
          if (ctx.CancellationToken.IsCancellationRequested) return false;
          ctx.ProgressReporter.Inc(0.1f, true);
        }

        ctx.ProgressReporter.Finish();



        return true;
      });

    }

    
    public async void ButtonCloudSyncPress3()
    {
      var res = true;

      var result = await Helper(ResourceGuard1.App, AppOpEnum2.CloudSync, "Sync", async (ctx)=>
      {
        return res;
      });

    }

    private async Task<TResult> Helper<TResult>(ResourceGuard1 resourceGuard, AppOpEnum2 appOpEnum, string progressTitle,
      Func<AppOpContext2, Task<TResult>> appOp)
    {
      var ctx = new AppOpContext2(appOpEnum);
      try
      {
        // The subscription records the new context's stack, headed by a fresh negative id.
        var resource = ResourceGuard1.App.Subscribe(ctx.AppOpStack);
        if (resource.Item2 == null)
        {
          return default(TResult);
        }

        using (resource.Item2)
        {
          var progress = await GUIProgress.Instance.Start(resource.Item1, AppOpEnum.CloudSync.ToString());
          if (progress.Item2 == null)
          {
            return default(TResult);
          }

          ctx.ProgressReporter = new AppOpProgressReporter(progress.Item2);

          using (progress.Item2)
          {
            using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(resource.Item1, progress.Item1))
            {

              ctx.CancellationToken = cancellationTokenSource.Token;

              return await appOp(ctx);
            }
          }
        }

      }
      catch(Exception)
      {
        return default(TResult);
      }
    }
  }
}
