/*
 * Guards a resource that operations use and that can be shut down, optionally nested under a
 * parent guard. Subscribe records an operation's stack under an id and returns the resource token
 * plus a guard; Close cancels the token, waits up to closeTimeout for all guards to be disposed,
 * then releases the parent subscription and disposes its own token source and semaphore, after
 * which the resource counts as closed.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace prototype
{
  public class ResourceGuard1
  {
    public static ResourceGuard1 App = new ResourceGuard1(null, ResourceEnum.App);

    private ResourceEnum resourceEnum;
    private IDisposable parent;
    private TimeSpan closeTimeout;
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
    private SemaphoreSlim semaphore = null;
    private object mutex = new object();
    private int subscribersCounter = 0;
    private int nextSubscriberId = 0;
    private Dictionary<int, int[]> subscribersMap = new Dictionary<int, int[]>();

    public int Subscribers { get => subscribersCounter; }

    /// <summary>
    /// After Close finishes the source is null, so callers get an already-cancelled token.
    /// </summary>
    public CancellationToken Token { get => cancellationTokenSource?.Token ?? new CancellationToken(true); }
    public bool IsClosing { get => semaphore != null; }
    public bool IsClosed { get => cancellationTokenSource == null; }

    public ResourceGuard1(ResourceGuard1 parentGuard, ResourceEnum resourceEnum, TimeSpan closeTimeout)
    {
      this.resourceEnum = resourceEnum;
      this.closeTimeout = closeTimeout;

      if (parentGuard != null)
      {
        // The child subscribes to its parent with a one-entry stack holding its resource value and
        // closes itself when the parent's token is cancelled; if the parent is already closing,
        // the guard is null and Register runs Close at once.
        AppOpContext2 parentCtx = new AppOpContext2() { AppOpStack = new[] { (int)resourceEnum } };
        var subscriber = parentGuard.Subscribe(parentCtx.AppOpStack);
        this.parent = subscriber.Item2;
        subscriber.Item1.Register(() => Close().ConfigureAwait(false));
      }
    }

    public ResourceGuard1(ResourceGuard1 parentGuard, ResourceEnum resourceEnum)
      : this(parentGuard, resourceEnum, Timeout.InfiniteTimeSpan)
    { }



    public async Task Close()
    {
      lock (mutex)
      {
        if (IsClosing || IsClosed) return;
        // A count of 1 when nobody is subscribed lets the wait pass at once; otherwise the last
        // Unsubscribe releases it.
        semaphore = new SemaphoreSlim(subscribersCounter == 0 ? 1 : 0);
        try
        {
          cancellationTokenSource.Cancel();
        }
        catch (Exception e)
        {
          Log.Write(e.ToString());
        }
      }

            Log.Write($"Resource '{resourceEnum}' Closing");

      // A timeout only logs; teardown goes ahead even if guards are still held.
      if (!await semaphore.WaitAsync(closeTimeout).ConfigureAwait(false))
      {
        Log.Write($"Resource '{resourceEnum}' closed after timeout {closeTimeout}");
      }
            lock (mutex)
            {
                // Releasing the parent subscription here lets a parent that is also closing finish
                // its own wait.
                if (parent != null)
                {
                    parent.Dispose();
                    parent = null;
                }
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                semaphore.Dispose();
                semaphore = null;
            }
            Log.Write($"Resource '{resourceEnum}' Closed");
        }

        private void Unsubscribe(int subscriberId)
    {
      lock (mutex)
      {
        subscribersCounter--;
        subscribersMap.Remove(subscriberId);
        if (subscribersCounter == 0)
        {
          semaphore?.Release();   
        }
      }
    }

    public (CancellationToken, IDisposable) Subscribe(int[] AppOpStack)
    {
      int subscriberId;
      lock (mutex)
      {
        if (IsClosing || IsClosed) return (Token, null);
        subscribersCounter++;
        subscriberId = nextSubscriberId++;
        subscribersMap[subscriberId] = AppOpStack;
      }
      return (Token, new Guard(this, subscriberId));
    }

    private class Guard : IDisposable
    {
      private ResourceGuard1 THIS;
      private int subscriberId;

      public void Dispose()
      {
        var THIS = this.THIS;
        if (THIS != null)
        {
          this.THIS = null;
          THIS.Unsubscribe(subscriberId);
        }
      }
      public Guard(ResourceGuard1 THIS, int subscriberId)
      {
        this.THIS = THIS;
        this.subscriberId = subscriberId;
      }
    }
  }
}
