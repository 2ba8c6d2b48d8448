// Written from its callers: CancellationTokenRegistration.DisposeAsync, which .NET Framework 4.8
// lacks (the viewer awaits it, or `await using`s the registration, after a dialog closes).
using System.Threading;
using System.Threading.Tasks;

public static class CancellationTokenRegistrationExtensions
{
    /// <summary>Unregisters the callback, waiting for it if it is running, as Dispose does.</summary>
    public static ValueTask DisposeAsync(this CancellationTokenRegistration registration)
    {
        registration.Dispose();
        return default;
    }
}
