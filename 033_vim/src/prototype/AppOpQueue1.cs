/*
 * Runs operations one at a time in arrival order: StartAsync enqueues an item whose semaphore
 * starts open only if it is the head, awaits that semaphore, and returns a handle whose disposal
 * removes the head and opens the next item's semaphore. BlockAsync lets an entry jump ahead of the
 * waiting ones, and a cancelled wait leaves the queue without stalling it.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace prototype
{
  public class AppOpQueue1
  {
    private long executed;
    private struct Item
    {
      public SemaphoreSlim Semaphore;
      public int AppOpLocalId;
      public int[] AppOpStack;
    }

    private object mutex = new object();
    private LinkedList<Item> queue = new LinkedList<Item>();
    private int nextAppOpLocalId = 0;

    public long Executed { get => executed; }
    public int Count { get { lock (mutex) return queue.Count; } }

    public async Task<IDisposable> StartAsync(CancellationToken waitCancellationToken, int[] AppOpStack, bool asLast = true)
    {
      var item = new Item() { AppOpStack = AppOpStack };

      lock(mutex)
      {
        item.AppOpLocalId = nextAppOpLocalId++;
        item.Semaphore = new SemaphoreSlim(queue.Count == 0 ? 1 : 0);
        // With asLast false and at least two items queued, the new item goes right after the
        // running head, so it runs next; with fewer than two this is the same as appending.
        if (asLast || queue.Count < 2)
        {
          queue.AddLast(item);   
        } else
        {
          queue.AddAfter(queue.First, item);
        }
      }


      try
      {
        await item.Semaphore.WaitAsync(waitCancellationToken).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Log.Write(e.ToString());
        lock(mutex)
        {
          // If the cancelled item was already the head, its turn must be passed on, or every later
          // item would wait forever.
          bool wasHead = queue.First.Value.AppOpLocalId == item.AppOpLocalId;
          queue.Remove(item);
          if (wasHead && queue.Count > 0)
          {
            queue.First.Value.Semaphore.Release();
          }
        }
        item.Semaphore.Dispose();
        return null;
      }
      return new AppOpEnded(this);
    }

    public async Task<IDisposable> BlockAsync(CancellationToken waitCancellationToken, int[] AppOpStack)
    {
      var BlockStack = new int[AppOpStack.Length + 1];
      Array.Copy(AppOpStack, BlockStack, AppOpStack.Length);
      // Works on a copy of the caller's stack with 1 appended, so the caller's array is not
      // changed.
      BlockStack[BlockStack.Length - 1] = 1;
      return await StartAsync(waitCancellationToken, BlockStack, false);
    }

    private class AppOpEnded : IDisposable
    {
      private AppOpQueue1 THIS;

      public void Dispose()
      {
        var THIS = this.THIS;
        if (THIS != null)
        {
          this.THIS = null;
          THIS.End();
        }
      }
      public AppOpEnded(AppOpQueue1 THIS)
      {
        this.THIS = THIS;
      }
    }

    private void End()
    {
      lock(mutex)
      {
        var current = queue.First;
        queue.RemoveFirst();
        current.Value.Semaphore.Dispose();

        executed++;

        if (queue.Count > 0)
        {
          queue.First.Value.Semaphore.Release();
        }
      }
    }
  }
}
