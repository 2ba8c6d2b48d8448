/*
 * Receives export bytes from an app and returns result bytes through a callback.
 */
using System;
using System.Linq;

namespace DorviLin
{
    public interface ICadExporter
    {
        System.Windows.Threading.Dispatcher? dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, Action<byte[]?> answer, ralveto.ProgressAsyncInterface? progress);
    }
}
