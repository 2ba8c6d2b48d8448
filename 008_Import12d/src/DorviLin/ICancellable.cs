/*
 * Exposes a single Cancel call for objects that support cancellation.
 */
namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
}
