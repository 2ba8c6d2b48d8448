/*
 * Declares request contracts between components. Each request method takes the sender, a raw byte
 * payload and an answer callback that receives the byte reply. The exporter also exposes a WPF
 * Dispatcher.
 */
using System;
using System.Windows.Threading;
using amazon.lib;

namespace DorviLin
{
    public interface ICadExporter
    {
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);
        public Dispatcher dispatcher { get; }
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
