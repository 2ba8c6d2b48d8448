/*
 * Handles a positioning-transform request as bytes, replying through a callback.
 */
namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, System.Action<byte[]?> answer);
    }
}
