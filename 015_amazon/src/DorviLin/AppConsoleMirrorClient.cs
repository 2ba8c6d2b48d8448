/*
 * Streams the local log to a console peer. On start it subscribes to new log messages and sends
 * the whole current log; each later message then goes out singly as rpcOnLog, and OnEnd
 * unsubscribes.
 */
namespace DorviLin
{
    public class AppConsoleMirrorClient : AppMirrorClient
    {
        public AppConsoleMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }

        void OnMsg(string logMsg)
        {
            MsgStrings msg = new() { list = new() { logMsg } };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msg), null, false);
        }

        public override void OnStart()
        {
            SLog.OnMsg += OnMsg;
            MsgStrings msg = new() { list = SLog.GetLog() };
            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(msg), null, false);
        }

        public override void OnEnd()
        {
            SLog.OnMsg -= OnMsg;
        }
    }
}
