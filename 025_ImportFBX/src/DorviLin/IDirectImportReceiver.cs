/*
 * Declares a handler that takes a byte payload to import models and replies through a callback.
 */
using System;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
