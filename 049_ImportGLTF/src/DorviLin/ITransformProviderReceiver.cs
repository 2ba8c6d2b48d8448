/*
 * Declares one handler that takes request bytes and answers through a byte-array callback.
 */
using System;

namespace DorviLin
{
    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, Byte[] data, Action<Byte[]> answer);
    }
}
