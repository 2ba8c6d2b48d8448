/*
 * Declares a single Cancel operation for work that can be stopped on request.
 */
using amazon.lib;
using Autodesk.AutoCAD.DatabaseServices;
using ralveto;

namespace DorviLin
{
    public interface ICancellable
    {
        void Cancel();
    }
}
