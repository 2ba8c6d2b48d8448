/*
 * Tracks running work against application shutdown: Subscribe hands out the shared cancellation
 * token plus a guard that must be disposed, and Close cancels that token and then waits until
 * every issued guard has been disposed before logging the close.
 */
using amazon.lib;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace prototype
{
  public class AppGuard
  {
    public static AppGuard Instance = new AppGuard();

    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    private SemaphoreSlim semaphore = null;
    private object mutex = new object();
    private int subscriberCounter = 0;

    public CancellationToken Token { get => cancellationTokenSource.Token; }
    public bool IsClosing { get => semaphore != null; }

    public async Task Close()
    {
      lock (mutex)
      {
        if (IsClosing) return;
        // A starting count of 1 lets the wait below pass at once when nobody is subscribed;
        // otherwise the last Unsubscribe releases it.
        semaphore = new SemaphoreSlim(subscriberCounter == 0 ? 1 : 0);
        cancellationTokenSource.Cancel();
      }
      await semaphore.WaitAsync();
      Log.Write("AppClosed");
    }

    private void Unsubscribe()
    {
      lock (mutex)
      {
        subscriberCounter--;
        if (subscriberCounter == 0)
        {
          semaphore?.Release();   
        }
      }
    }

    public (CancellationToken, IDisposable) Subscribe()
    {
      lock (mutex)
      {
        // Once closing, no guard is issued; callers get the cancelled token and a null guard,
        // which they must check.
        if (IsClosing) return (Token, null);
        subscriberCounter++;
      }
      return (Token, new Guard(this));
    }

    private class Guard : IDisposable
    {
      private AppGuard THIS;
      public void Dispose()
      {
        var THIS = this.THIS;
        if (THIS != null)
        {
          this.THIS = null;
          THIS.Unsubscribe();
        }
      }
      public Guard(AppGuard THIS)
      {
        this.THIS = THIS;
      }
    }
  }
}
