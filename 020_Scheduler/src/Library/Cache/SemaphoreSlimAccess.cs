/*
 * Disposable hold on a SemaphoreSlim. Lock swallows a failed or cancelled wait and leaves IsLocked
 * false, so callers check IsLocked. Dispose releases only after a successful wait, and only once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;

namespace Scheduler.Library.Cache;

public class SemaphoreSlimAccess: IDisposable
{
    private readonly SemaphoreSlim _semaphoreAccess;

    public bool IsLocked { get; private set; }

    public SemaphoreSlimAccess(SemaphoreSlim semaphoreAccess)
    {
        _semaphoreAccess = semaphoreAccess;
    }

    public async Task<SemaphoreSlimAccess> Lock(Context ctx)
    {
        try
        {
            await _semaphoreAccess.WaitAsync(ctx.CancellationToken);
            IsLocked = true;
        }
        catch { }

        return this;
    }
    
    public void Dispose()
    {
        if (!IsLocked) return;
        IsLocked = false;
        _semaphoreAccess.Release();
    }
}
