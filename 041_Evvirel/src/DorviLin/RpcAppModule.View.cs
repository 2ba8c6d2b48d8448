/*
 * Handles a request to import models directly, replying through the answer callback.
 */
using System;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
