/*
 * Declares four switchback request handlers, one for each source: 3D, issue, clash and 2D. Each
 * gets the sender, a byte payload and a callback for the byte reply.
 */
using System;

namespace DorviLin
{
    public interface ISwitchbackReceiver
    {
        void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer);
        void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer);
    }
}
