/*
 * Declares a handler that takes a byte request for a positioning transform and replies through a
 * callback.
 */
using System;

namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
