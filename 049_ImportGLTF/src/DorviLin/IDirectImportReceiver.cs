/*
 * Declares one handler that takes a caller's request bytes and replies through a byte-array
 * callback.
 */
using System;
using vim;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {

        void RpcRequest_DirectImport_ImportModels(AppCommon from, Byte[] data, Action<Byte[]> answer);
    }
}
