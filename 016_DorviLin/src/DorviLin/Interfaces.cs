using System;
using System.Windows.Threading;
using vim.SearchProto;
using vim.AppOp;

namespace DorviLin
{
	/// <summary>
	/// All incoming RPC requests must be with paramenter "AppCommon" and with answer
	/// </summary>
	public interface ICadExporter
	{
		Dispatcher dispatcher { get; }
		/// <summary>
		/// answer must be called with the serialized result; ProgressBar.End does this once per
		/// export.
		/// </summary>
		void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress);
	}
	/// <summary>
	/// Implemented by work that can be stopped on request.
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
}
