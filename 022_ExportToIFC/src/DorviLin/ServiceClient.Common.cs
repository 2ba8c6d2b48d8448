/*
 * Declares the contracts peers implement: cancellation, CAD export handlers that run on a given
 * dispatcher and report progress, and request receivers that get the sender, raw request bytes and
 * a callback for the reply bytes.
 */
using System;
using System.Windows.Threading;

namespace DorviLin
{
    using ralveto;

    public interface ICancellable
    {
        void Cancel();
    }

    public interface ICadExporter
    {
        Dispatcher dispatcher { get; }

        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
    }

    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }

    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
