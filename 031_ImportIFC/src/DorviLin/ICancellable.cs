/*
 * Defines one member, Cancel, for objects whose work can be cancelled.
 */
namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
}
