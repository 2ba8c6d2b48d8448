/*
 * Declares two receiver contracts, each with one handler that takes a sender, a raw byte payload
 * and a callback for replying.
 */
using Evvirel;
using System;
using System.Linq;

namespace DorviLin
{
    public interface IDirectImportReceiver
    {
        /// <summary>
        /// Reply bytes go through answer, not a return value.
        /// </summary>
        void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer);
    };

    public interface ITransformProviderReceiver
    {
        void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer);
    };
}
