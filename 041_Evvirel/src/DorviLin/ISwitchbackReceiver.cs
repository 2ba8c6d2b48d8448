/*
 * Receives switchback requests from four sources: 3D views, issues, clashes and 2D views. Each
 * handler gets the calling application, a serialized request payload and an answer callback that
 * takes the reply bytes.
 */
using amazon.lib;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using System;
using System.Linq;

using Evvirel.LIILS.AUTOCAD;

using vim;
using vimexp;

using ralveto;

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
