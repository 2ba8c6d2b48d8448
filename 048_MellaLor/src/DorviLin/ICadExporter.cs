/*
 * Declares the contracts for handling requests from an AppCommon sender. Each handler receives the
 * request as raw bytes and replies by passing bytes to the answer callback. An exporter also
 * exposes a WPF dispatcher and takes a progress interface.
 */
using System;

namespace DorviLin
{
  /// <summary>
  /// Implementers stop their running work when Cancel is called.
  /// </summary>
  public interface ICancellable
  {
    void Cancel();
  }

  public interface ITransformProviderReceiver
  {
    void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
  }

  public interface IDirectImportReceiver
  {
    void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
  }

  public interface ICadExporter
  {
    /// <summary>
    /// The dispatcher that callers can use to run work on the exporter's UI thread.
    /// </summary>
    System.Windows.Threading.Dispatcher dispatcher { get; }

    void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);
  }
}
