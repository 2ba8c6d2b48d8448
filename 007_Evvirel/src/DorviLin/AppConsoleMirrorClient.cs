/*
 * Streams the log to a console peer. OnStart subscribes to SLog.OnMsg and sends the whole existing
 * log in one rpcOnLog call, and after that each new line is sent on its own. OnEnd unsubscribes,
 * so the two calls must be paired.
 */
using System.Collections.Generic;

namespace DorviLin
{
    public class AppConsoleMirrorClient : AppMirrorClient
    {
        public AppConsoleMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }

        private void OnMsg(string logMsg)
        {
            MsgStrings msg = new MsgStrings
            {
                list = new List<string>() { logMsg }
            };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msg));
        }

        public override void OnStart()
        {
            SLog.OnMsg += OnMsg;
            MsgStrings msg = new MsgStrings
            {
                list = SLog.GetLog()
            };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msg));
        }

        public override void OnEnd()
        {
            SLog.OnMsg -= OnMsg;
        }
    }
}
