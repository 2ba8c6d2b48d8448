/*
 * Declares a single Cancel operation for objects whose work can be stopped.
 */
namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
}
