using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using aux;
using amazon.lib;
using vim;
using QuavoBex;
using MsgStrings = DorviLin.MsgStrings;

public static class Ipad2WindowsLink
{
    /// <summary>
    /// RPC target the peer calls to switch log forwarding. A non-zero int enables it, and a payload
    /// that fails to deserialize is logged and leaves the flag unchanged.
    /// </summary>
    private class LogP2P
    {
        public bool IsEnable;
        public void rpcActionLogEnable(byte[] data)
        {
            try
            {
                MsgArg arg = MsgArg.Deserialize(data);
                IsEnable = arg.asInt.val != 0;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("{0}", ex.ToString());
            }
        }
    }

    private static LinkTcp linkUSB;
    public static RPC rpcUSB;
    private static RPC rpcLogUSB;
    private static LogP2P logP2P;

    public static Action OnConnectChanged;

    public static bool IsConnected {get {return (linkUSB != null) && (linkUSB.IsConnected);}}

    public static bool SkipCheckLocalStorageFolder = false;


    /// <summary>
    /// Blocks the calling thread on an event until the RPC callback fires. Returns false when not
    /// connected or when the request does not return Ok.
    /// </summary>
    private static bool CheckLocalStorageFolder(string folder)
    {
        if (SkipCheckLocalStorageFolder)
            return true;

        if (!IsConnected)
            return false;

        bool res = false;
        AutoResetEvent autoEvent = new AutoResetEvent(false);
        rpcUSB.request("rpcRequestCheckFolder", MsgArg.SerializeToBytes(new MsgArg {asString = folder}),
            (RPC.Result resRPC, byte[] data) =>
            {
                if (resRPC == RPC.Result.Ok)
                {
                    var arg = MsgArg.Deserialize(data);
                    res = (arg.asInt.val != 0);
                }
                autoEvent.Set();
            });
        autoEvent.WaitOne();
        return res;
    }

    public static void RequestSelectFolderDialog(string projectTitle, string path,
        ralveto.ProgressAsyncInterface progressAsync, Action<bool, string> answer)
    {
        if (!IsConnected)
        {
            answer(false, null);
            return;
        }
        var arg = new MsgArg {
            asStrings = new MsgStrings {
                list = new List<string>() {projectTitle, path}}};
        rpcUSB.task("rpcTaskSelectFolderDialog", MsgArg.SerializeToBytes(arg),
            (RPC.Result resRPC, byte[] data) =>
            {
                // The answer always runs on the main thread. A non-Ok result or an exception ends
                // in answer(false, null).
                MainThreadActions.Add(() =>
                {
                    try
                    {
                        if (resRPC == RPC.Result.Ok)
                        {
                            var resArg = MsgArg.Deserialize(data);
                            answer(resArg.asInt.val != 0, resArg.asString);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        amazon.lib.Log.Write("{0}", ex.ToString());
                    }
                    answer(false, null);
                });
            },
            progressAsync);
    }

    public static void ActionOnProjectLoaded(string projectTitle)
    {
        if (IsConnected)
        {
            rpcUSB.action("rpcActionOnProjectLoaded", MsgArg.SerializeToBytes(new MsgArg(){asString = projectTitle}));
        }
    }

    public static void TryStartServer()
    {
        // Starts only when Configure has created the link and the server is not already running.
        if ((linkUSB != null) && (!linkUSB.IsStarted)) {
            IPEndPoint epUSB = new IPEndPoint(IPAddress.Loopback, 21012);
            linkUSB.StartServer(epUSB);
        }
    }

    public static void Configure()
    {
        linkUSB = new LinkTcp();

        TryStartServer();

        rpcUSB = new RPC("FileP2P", null, linkUSB);
        rpcUSB.OnConnectChanged += () => {
            MainThreadActions.Add(() => {
                // The project info cache is cleared only when some handler is subscribed to
                // OnConnectChanged.
                if (OnConnectChanged != null) {
                    amazon.lib.RevisionControl.CloudProjectClient.ClearProjectInfoCache();
                    OnConnectChanged();
                }
            });
        };

        logP2P = new LogP2P();
        rpcLogUSB = new RPC("LogP2P", logP2P, linkUSB);
        amazon.lib.Log.writeLogEvent += new Log.WriteLogEventHandler((message) =>
        {
            if (linkUSB.IsConnected && logP2P.IsEnable)
            {
                rpcLogUSB.action("rpcActionLogMessage", MsgArg.SerializeToBytes(new MsgArg { asString = message }));
            }
        });

        UnityEngine.Application.logMessageReceived += (logString, stackTrace, logType) =>
        {
            // Unity messages are passed into the library log, whose handler above forwards them to
            // the peer. Exceptions include the stack trace, and plain logs starting with "Skipped"
            // are dropped.
            if (!linkUSB.IsConnected || !logP2P.IsEnable || logString == null)
                return;
            if (logType == UnityEngine.LogType.Exception)
                amazon.lib.Log.Write("{0} : {1}. {2}", logType, logString, stackTrace);
            else if (logType == UnityEngine.LogType.Log && logString.StartsWith("Skipped"))
                return;
            else
                amazon.lib.Log.Write("{0} : {1}", logType, logString);
        };

        amazon.lib.RevisionControl.ExternalCheckLocalStorageFolder = CheckLocalStorageFolder;
    }

}

public class WebWrap
{
    public static void Configure()
    {
        ralveto.WebRequestSimpleFactory.External = SingletonShared<IPlatformSpecific>.Instance.CreateRequestSimpleWrapUploader;
        amazon.lib.WebRequestWrapFactory.External = (url) =>
        {
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return new amazon.lib.WebRequestWrapFile();
            }
            return SingletonShared<IPlatformSpecific>.Instance.CreateRequestWrapUploader();
        };
        amazon.lib.WebSocketWrap.WebSocketWrapFactory.External = SingletonShared<IPlatformSpecific>.Instance.CreateWebSocketWrapUploader;
    }
}
