/*
 * Gives every mirrored app a shared set of RPC handlers for launching CAD, the editor, the viewer
 * and the service GUI, and for closing apps. Each handler delegates to appShare on
 * ServiceServer.Singleton. The launch handlers answer with the new app's PeerID as a MsgArgInt, or
 * -1 when the launch produced no app. OnStart, OnEnd and OnReplicated are empty hooks that the
 * console and CAD mirrors override.
 */
using amazon.lib;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using vim;


namespace DorviLin;

public class AppMirrorServer : AppServer //представление удаленного App
{
    public virtual void OnStart() { }
    public virtual void OnEnd() { }
    public virtual void OnReplicated(AppServer to) { }

    public AppMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }


    public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        var arg = MsgArg.Deserialize(data);
        // list[0] is required. The models folder and extra models entries become null when they
        // are absent, and a missing bool means useViewerMode is false.
        string appPath = arg.asStrings.list[0];
        string modelsFolder = arg.asStrings.list.Count > 1 ? arg.asStrings.list[1] : null;
        string extraModels = arg.asStrings.list.Count > 2 ? arg.asStrings.list[2] : null;
        bool useViewerMode = arg.asBool?.val == true;
        ServiceServer.Singleton.appShare.LaunchCad(appPath, modelsFolder, extraModels, useViewerMode, (appCad) =>
        {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt(appCad?.PeerID ?? -1)));
        });
    }

    public void rpcRequestLaunchEditor(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        var filePath = MsgArg.Deserialize(data).asString;
        ServiceServer.Singleton.appShare.LaunchEditor(filePath, (appEditor) =>
        {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt(appEditor?.PeerID ?? -1)));
        });
    }

    public void rpcRequestLaunchCadNew(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        var launchArgs = LaunchArgs.Deserialize(data);
        // Arguments are added one at a time, and each environment variable overwrites any
        // inherited value with the same key.
        var processStartInfo = new ProcessStartInfo(launchArgs.FullName);
        foreach (var argument in launchArgs.Args)
            processStartInfo.AddArgument(argument);
        foreach (EnvVariablePair envVariable in launchArgs.EnvVariables)
            processStartInfo.EnvironmentVariables[envVariable.Key] = envVariable.Value;
        // Console launches run without a new window and without the shell.
        if (launchArgs.UseConsole)
        {
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
        }
        ServiceServer.Singleton.appShare.LaunchCad(processStartInfo, launchArgs.KeepProcessPointer, OnCadLaunchCompleted, TimeSpan.FromMinutes(launchArgs.TimeoutInMinutes));
        return;
        // This local callback runs once LaunchCad completes and answers with the CAD PeerID, or -1
        // if the launch gave no app.
        void OnCadLaunchCompleted(AppServer? appCad)
        {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt(appCad?.PeerID ?? -1)));
        }
    }

    [Obsolete("Prefer rpcRequestCloseApp instead.")]
    public void rpcActionCloseCad(AppCommon from, byte[] data)
    {
        // Data that cannot be parsed leaves peerId at -1. Only the first matching app is closed,
        // with timeout 5 and no callback, and no reply is sent.
        MsgArg.TryAsInt(data, -1, out var peerId);
        foreach (var app in ServiceServer.Singleton.apps)
        {
            if (app.PeerID == peerId)
            {
                ServiceServer.Singleton.appShare.CloseAppProcess(app, 5, null);
                break;
            }
        }
    }

    public void rpcRequestCloseApp(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        MsgArg.TryAsInt(data, -1, out var peerId);
        // The close runs on the thread pool, so the handler returns at once. The answer is sent
        // when the CloseAppProcess callback completes, with 300 passed as the timeout.
        _ = Task.Run(async () =>
        {
            var result = await RequestCloseAppImplementation(new CloseAppArgs { PeerId = peerId, TimeoutInSeconds = 300 });
            answer(result.Item2.ToBytes());
        });
    }

    internal static Task<(RPC.Result, MsgArg)> RequestCloseAppImplementation(CloseAppArgs request)
    {
        var app = ServiceServer.Singleton.apps.FirstOrDefault(a => a.PeerID == request.PeerId);
        if (app is not null)
        {
            // The TaskCompletionSource turns the CloseAppProcess callback into an awaitable
            // result. The Result part is Ok on both paths, and the bool carries the callback's
            // value.
            var tcs = new TaskCompletionSource<(RPC.Result, MsgArg)>();
            ServiceServer.Singleton.appShare.CloseAppProcess(app,
                request.TimeoutInSeconds,
                result => tcs.SetResult((RPC.Result.Ok, MsgArg.FromBool(result))));
            return tcs.Task;
        }

        // An unknown PeerId answers false at once, without calling CloseAppProcess.
        return Task.FromResult((RPC.Result.Ok, MsgArg.FromBool(false)));
    }

    public void rpcRequestStartShareGui(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
        {
            // Unlike the launch handlers, a failed GUI launch answers null rather than -1.
            answer(appGUI == null ? null : MsgArgInt.SerializeToBytes(new MsgArgInt(appGUI.PeerID)));
        });
    }

    public void rpcRequestLaunchViewer(AppCommon from, byte[] data, Action<byte[]> answer)
    {
        try
        {
            var arg = data != null ? MsgStrings.Deserialize(data) : null;
            // Items are joined with single spaces and no quoting, so ["-x", "a b"] becomes "-x a
            // b". Null data gives null args.
            var args = arg != null ? string.Join(" ", arg.list) : null;
            ServiceServer.Singleton.appShare.LaunchViewer(args, (appViewer) =>
            {
                answer(MsgArgInt.SerializeToBytes(new MsgArgInt(appViewer?.PeerID ?? -1)));
            });
        }
        catch (Exception e)
        {
            // Any exception from parsing or launching is logged and answered with -1, so the
            // caller still gets a reply.
            SLog.Write(e.ToString());
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt(-1)));
        }
    }
}
