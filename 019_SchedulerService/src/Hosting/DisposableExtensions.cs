// Written from its caller (SchedulerServiceHost.Stop): an IDisposable seen as IAsyncDisposable (the
// object itself when it already is one, else a wrapper whose DisposeAsync disposes it).
namespace Scheduler.Service.Hosting;

internal static class DisposableExtensions
{
    public static IAsyncDisposable ToAsyncDisposable(this IDisposable disposable)
        => disposable as IAsyncDisposable ?? new SyncDisposable(disposable);

    private sealed class SyncDisposable(IDisposable disposable) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            disposable.Dispose();
            return default;
        }
    }
}
