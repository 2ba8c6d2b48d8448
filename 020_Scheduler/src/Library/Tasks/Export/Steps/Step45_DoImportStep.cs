/*
 * Sends the stored export args to the scene processor as an import task and forwards progress to a
 * scaled child reporter. A non-Ok RPC status or an OutOfMemory result raises
 * RetrySceneProcessorException. Any other non-OK result raises TaskInternalException carrying the
 * error and user messages.
 */
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using vim;
using TaskInternalException = ralveto.TaskInternalException;
using AppOp = vim.AppOp;

namespace Scheduler.Library.Tasks.Export.Steps
{
	public static class Step45_DoImportStep
	{
		public static async Task Execute(ITaskRunContext context, AppMirrorClient appEditor, float progressScale)
		{
            Log.Write($"PublishTask: Import: {System.DateTime.Now}");
			var childProgress = context.ProgressReporter.CreateChild(progressScale);
			var exportProgress = new RPC.ProgressAsync()
			{
				update = progress =>
				{
					childProgress.Report(new AppOp.ProgressReporterCmd() {
						operationName = "Export",
						cmdEnum = AppOp.ProgressReporterCmd.CmdEnum.Progress,
						progress = progress.Get(out var info),
						information = info,
					});
				}
			};

			// context.ExportArgs must already be set by the export step, because it is serialized
			// here as is.
			RPC.RpcResponse response = await appEditor.rpc.taskAsync("rpcImport", vim.ExportArgs.SerializeToBytes(context.ExportArgs), exportProgress);
			if (context.IsAborted)
			{
				throw new TaskAbortedException();
			}

			var result = response.status;
			if (result != RPC.Result.Ok)
			{
				Log.Write($"SceneProcessor.rpcImport failed with {result}");
				throw new RetrySceneProcessorException();
			}
			var exportArgsRes = response.data != null ? vim.ExportArgs.Deserialize(response.data) : null;
			// Missing response data gives a null result, which is not OK and therefore leads to
			// TaskInternalException.
			var taskResultEnum = (Result?)exportArgsRes?.res;
			if (taskResultEnum == Result.OutOfMemory)
			{
				Log.Write("SceneProcessor failed with OutOfMemory");
				throw new RetrySceneProcessorException();
			}
			if (taskResultEnum != Result.OK)
			{
				throw new TaskInternalException($"SceneProcessor failed with {taskResultEnum} : {exportArgsRes?.error_message}, {exportArgsRes?.user_message}");
			}
		}
	}
}
