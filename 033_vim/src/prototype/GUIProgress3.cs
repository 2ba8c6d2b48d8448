/*
 * Shared progress display that serves one operation at a time: StartOperation waits in a queue for
 * its turn, then resets the shown name, progress and information and returns a new cancellation
 * token plus a Presenter. The presenter writes through to the display until disposed, which also
 * disposes its queue guard.
 */
using amazon.lib;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace prototype
{
  public class GUIProgress3
  {
    public static GUIProgress3 Instance = new GUIProgress3();

    private CancellationTokenSource cancellationTokenSource;

    private string LocalizedOperationName { get; set; }
    private float Progress { get; set; }
    private string LocalizedInformation { get; set; }

    public async Task<(CancellationToken, vim.AppOp.IProgressPresenter)> StartOperation(vim.AppOp.Context ctx)
    {
      IDisposable queueGuard;
      try
      {
        queueGuard = await queue.StartAsync(ctx.CancellationToken, ctx);
      }
      catch(Exception e)
      {
        Log.Write(e.ToString());
        // A failed or cancelled wait yields an already-cancelled token and a null presenter, which
        // callers treat as refusal.
        return (new CancellationToken(true), null);
      }

      // The previous operation's source is disposed, so Cancel affects only the current operation.
      cancellationTokenSource?.Dispose();
      cancellationTokenSource = new CancellationTokenSource();
      LocalizedOperationName = string.Empty;
      Progress = 0;
      LocalizedInformation = string.Empty;
      return (cancellationTokenSource.Token, new Presenter(this, queueGuard));
    }

    private vim.AppOp.AppOpQueue queue = new vim.AppOp.AppOpQueue("GUIProgress3", 1);
    
    

    public void Cancel()
    {
      cancellationTokenSource?.Cancel();   
    }

    private class Presenter : vim.AppOp.IProgressPresenter, IDisposable
    {
      private GUIProgress3 THIS;
      private IDisposable queueGuard;

      /// <summary>
      /// After Dispose clears THIS, getters return null or 0 and setters do nothing, so a stale
      /// presenter cannot change a later operation's display.
      /// </summary>
      public string LocalizedOperationName { get => THIS?.LocalizedOperationName; set { if (THIS != null) { THIS.LocalizedOperationName = value; } } }
      public float Progress { get => THIS?.Progress ?? 0; set { if (THIS != null) { THIS.Progress = value; } } }
      public string LocalizedInformation { get => THIS?.LocalizedInformation; set { if (THIS != null) { THIS.LocalizedInformation = value; } } }

      public void Dispose()
      {
        queueGuard?.Dispose();
        queueGuard = null;
        THIS = null;
      }
      public Presenter(GUIProgress3 THIS, IDisposable queueGuard)
      {
        this.THIS = THIS;
        this.queueGuard = queueGuard;
      }
    }
  }
}
