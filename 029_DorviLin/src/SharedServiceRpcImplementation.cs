/*
 * Implements the shared RPC service: it launches a CAD process through the share master and closes
 * apps on request. Register creates the single instance and binds two numeric request ids to
 * byte-level handlers. Each handler deserializes its argument, calls the typed interface method on
 * the instance and serializes the result. LaunchCad completes its task from the share master's
 * callback, not on return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using vim.AppOp;
using System.Diagnostics;

namespace DorviLin;

public class SharedServiceRpcImplementation : RpcService,
    ISharedService
{
    private static SharedServiceRpcImplementation _instance;

    /// <summary>
    /// Throws until Register has created the instance, so the handlers only work after
    /// registration.
    /// </summary>
    private static SharedServiceRpcImplementation _nninstance => _instance ?? throw new NullReferenceException();

    private SharedServiceRpcImplementation()
    {
    }

    public static void Register()
    {
        // Once an instance exists, later calls return before taking the lock.
        if (_instance != null)
            return;
        lock (RpcService.Mutex)
        {
            _instance = new SharedServiceRpcImplementation();
            RPC.RegisterRequestService(16564826645381277467ul, new RpcRequest(_instance.Request16564826645381277467));
            RPC.RegisterRequestService(5195494794329162321ul, new RpcRequest(_instance.Request5195494794329162321));
        }
    }

    /// <summary>
    /// Arguments and environment variables are copied onto the start info. UseConsole suppresses
    /// the window and turns off shell execution. The returned task completes only when the share
    /// master's callback fires; val is the new peer's id, or -1 when the callback receives null.
    /// The timeout and the cancellation token are passed on to the share master.
    /// </summary>
    public Task<(RPC.Result, MsgArgInt)> LaunchCad(AppCommon from, AppCommon to, Context context, IProgressReporter progress, LaunchArgs launchArgs)
    {
        var processStartInfo = new ProcessStartInfo(launchArgs.FullName);
        foreach (var arg in launchArgs.Args)
            processStartInfo.AddArgument(arg);
        
        foreach (var pair in launchArgs.EnvVariables)
            processStartInfo.EnvironmentVariables[pair.Key] = pair.Value;

        if (launchArgs.UseConsole)
        {
            processStartInfo.CreateNoWindow     = true;
            processStartInfo.UseShellExecute    = false;
        }

        var tcs = new TaskCompletionSource<(RPC.Result, MsgArgInt)>();

        // ReSharper disable once AccessToModifiedClosure
        ServiceServer.Singleton.appShare.LaunchCad(processStartInfo, keepProcessPointer: launchArgs.KeepProcessPointer, result =>
        {
            tcs.SetResult((RPC.Result.Ok, new MsgArgInt(){
                val = result == null ? -1 : result.PeerID
            }));
        }, TimeSpan.FromMinutes(launchArgs.TimeoutInMinutes), context.CancellationToken);
        return tcs.Task;
    }

    public Task<(RPC.Result, MsgArg)> RequestCloseApp(AppCommon from, AppCommon to, Context context, CloseAppArgs request)
    {
        return AppMirrorServer.RequestCloseAppImplementation(request);
    }

    /// <summary>
    /// A null payload reaches LaunchCad as a null LaunchArgs, and a null result payload comes back
    /// as null bytes.
    /// </summary>
    public async Task<(RPC.Result, byte[])> Request16564826645381277467(AppCommon app, AppCommon source, Context ctx, IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
    {
        LaunchArgs launchArgs = null;
        if (bytes_arg != null)
            launchArgs = LaunchArgs.Deserialize(bytes_arg);

        var result = await ((ISharedService)_nninstance).LaunchCad(app, source, ctx, pr, launchArgs).ConfigureAwait(false);

        byte[] resultBytes = null;
        if (result.Item2 != null)
            resultBytes = MsgArgInt.SerializeToBytes(result.Item2);
        return (result.Item1, resultBytes);
    }

    /// <summary>
    /// Same wrapping as the launch handler: a null payload becomes a null request, and a null
    /// result becomes null bytes.
    /// </summary>
    public async Task<(RPC.Result, byte[])> Request5195494794329162321(AppCommon app, AppCommon source, Context ctx, IProgressReporter pr, byte[] bytes_arg, IAsyncEnumerable<byte[]> bytes_enumerable)
    {
        CloseAppArgs request = null;
        if (bytes_arg != null)
            request = CloseAppArgs.Deserialize(bytes_arg);

        var result = await ((ISharedService)_nninstance).RequestCloseApp(app, source, ctx, request).ConfigureAwait(false);

        byte[] resultBytes = null;
        if (result.Item2 != null)
            resultBytes = MsgArg.SerializeToBytes(result.Item2);
        return (result.Item1, resultBytes);
    }
}
