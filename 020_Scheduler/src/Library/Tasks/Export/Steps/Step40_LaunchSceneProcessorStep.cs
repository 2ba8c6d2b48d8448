/*
 * Starts the scene processor (editor) through the shared RPC endpoint and wraps it in a
 * SceneProcessorProcess. Disposing that object asynchronously requests the app to close. The
 * launch request carries an optional low-memory flag, and the reply carries the editor id, which
 * the service client resolves to a connected app. The import step throws
 * RetrySceneProcessorException when the import RPC fails or runs out of memory.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using ralveto;

namespace Scheduler.Library.Tasks.Export.Steps
{
    public class SceneProcessorProcess : IAsyncDisposable
    {
        public AppMirrorClient AppEditor { get; }
        readonly IEvvirelConnector _evvirel;

        public SceneProcessorProcess(AppMirrorClient appEditor, IEvvirelConnector evvirel)
        {
            _evvirel = evvirel;
            AppEditor = appEditor;
        }

        public async ValueTask DisposeAsync()
        {
            // Closing is skipped for an editor that is already disconnected. Close errors are
            // logged rather than thrown, so a failed close request does not propagate.
            if (!AppEditor.IsConnected) return;

            try
            {
                await RPC.GetClient<ISharedService>()
                 .RequestCloseApp(_evvirel.AppShare, _evvirel.AppShare, new vim.AppOp.Context("CadProcess.DisposeAsync"),
                     new CloseAppArgs() { PeerId = AppEditor.PeerID, TimeoutInSeconds = 30});
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }
    }

    public class RetrySceneProcessorException : Exception
    {
        internal RetrySceneProcessorException()
        {
        }
    }

    public static class Step40_LaunchSceneProcessorStep
    {
        public static async Task<SceneProcessorProcess> Execute(ITaskRunContext context, bool lowMemoryMode)
        {
            context.Stats.LaunchSceneProcessorPhaseStart = DateTime.Now;
            Log.Write($"PublishTask: LaunchEditor: {DateTime.Now}");
            // An empty string means normal mode; "low_mem" is the only other value sent.
            string lowMemMode = "";
            if (lowMemoryMode)
            {
                Log.Write("try to run editor in low memory mode");
                lowMemMode = "low_mem";
            }
            var req = MsgArg.FromSingleString(lowMemMode);
            var res = await context.Evvirel.Rpc.requestAsync(context.Evvirel.AppShare, "rpcRequestLaunchEditor", req.ToBytes());
            var result = res.status;
            var editorIdBytes = res.data;

            // Abort is checked after the request returns and before the status, so an aborted run
            // takes precedence over a failed launch.
            if (context.IsAborted)
            {
                throw new TaskAbortedException();
            }
            if (result != RPC.Result.Ok)
            {
                throw new TaskInternalException("rpcRequestLaunchEditor failed");
            }
            var editorId = MsgArgInt.Deserialize(editorIdBytes).val;
            // A negative id from the launcher means the processor did not start.
            if (editorId < 0)
            {
                throw new TaskInternalException("SceneProcessor did not start");
            }

            // A null lookup means the id did not resolve to a known app, which is treated as an
            // internal error.
            var appEditor = ServiceClient.Singleton.GetApp(editorId);
            if (appEditor == null)
            {
                throw new TaskInternalException("Could not find editor app");
            }
            context.Stats.LaunchSceneProcessorPhaseEnd = DateTime.Now;
            return new SceneProcessorProcess(appEditor, context.Evvirel);
        }
    }
}
