/*
 * Handles a direct model-import request as bytes, replying through a callback.
 */
namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, System.Action<byte[]?> answer);
    }
}
