/*
 * Declares one parameterless Cancel method for types that support cancellation.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace DorviLin
#pragma warning restore IDE0130 // Namespace does not match folder structure
{
    public interface ICancellable
    {
        void Cancel();
    }
}
