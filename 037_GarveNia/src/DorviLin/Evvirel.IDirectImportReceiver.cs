/*
 * Declares the receiver for direct-import model requests, which replies through a byte-array
 * answer callback.
 */
using System;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
