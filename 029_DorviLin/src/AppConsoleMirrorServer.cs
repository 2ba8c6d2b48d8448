/*
 * Streams the service log to a remote console app. OnStart subscribes to SLog.OnMsg and sends the
 * whole log so far; each later message then goes out as a one-item rpcOnLog action until OnEnd
 * unsubscribes.
 */
using System.Windows;
using vim;

namespace DorviLin;

//Full-function client-side binding
public class AppConsoleMirrorServer : AppMirrorServer
{
    public AppConsoleMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
    {
    }

    public void rpcOnExitService(AppCommon from, byte[] data)
    {
        // Shutdown with exit code -1 is queued onto the main thread.
        MainThreadActions.Add(() => (Application.Current as App)?.OnServerExit(-1));
    }

    private void OnMsg(string logMsg)
    {
        var logMsgList = new MsgStrings { list = [logMsg] };
        rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(logMsgList));
    }

    public override void OnStart()
    {
        SLog.OnMsg += OnMsg;
        var logMsgList = new MsgStrings { list = SLog.GetLog() };
        rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(logMsgList));
    }

    public override void OnEnd()
    {
        SLog.OnMsg -= OnMsg;
    }
}
