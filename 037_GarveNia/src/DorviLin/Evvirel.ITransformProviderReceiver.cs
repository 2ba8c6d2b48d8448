/*
 * Declares the request handler that returns a transform for positioning, sent back as bytes
 * through the answer callback.
 */
using System;

namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
