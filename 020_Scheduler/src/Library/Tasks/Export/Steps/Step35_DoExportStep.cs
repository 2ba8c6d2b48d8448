/*
 * Runs the CAD-side export for a model over RPC and turns failures into task exceptions. It
 * updates the scene's path, name and host id, normalizes export params and builds ExportArgs from
 * the current revision, branch and merge data. The args are stored on the context for the later
 * import step. Viewer models send the args wrapped in ExportHandlerArgs, while other hosts send
 * bare ExportArgs. Progress goes to a child reporter scaled by progressScale. The RPC status and
 * the result code inside the returned args are checked separately.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using ralveto;
using vim;
using AppOp = vim.AppOp;
using vimexp;

namespace Scheduler.Library.Tasks.Export.Steps
{
	public static class Step35_DoExportStep
	{
		public static async Task Execute(ExportParams exportParams, ITaskRunContext context, RuntimeResources runtime, ralveto.DataModels.Model model, float progressScale)
		{
            if (context.IsAborted)
            {
                throw new TaskAbortedException();
            }
			context.Stats.ExportPhaseStart = DateTime.Now;
            Log.Write("PublishTask: Night export started: {0} {{", DateTime.Now);
			// The child reporter covers progressScale of the parent's range, and each RPC update
			// is forwarded as an Export progress command with its info text.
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
			var opContext = context.Context;
			// Cancellation of the run's operation token is passed on to the RPC progress object so
			// the export request is cancelled too.
			opContext.CancellationToken.Register(() =>
			{
				exportProgress.CancelRequest();
			});

			var cad = runtime.CadScene;
			var project = runtime.Project;
			var mergeData = context.CadMergeData;
			cad.UpdateCadPath(model.FilePath);
			cad.UpdateModelNameAndHostAppId(model.ModelName, (int)model.CadId);
			// Applied before exportParams is placed in the args, logged and serialized.
			DefaultExportParams.Fix(model.CadId, exportParams);

			var exportArgs = new vim.ExportArgs()
			{
				project_folder_name   = project.GetProjectReference().FolderName,
				project_revision_id   = project.currentProjectRev.id,
				document_cad_id       = cad.id,
				export_params         = exportParams,
				is_night              = true,
				bucket_name           = project.GetProjectReference().BucketName,
				scene_merge_params    = mergeData,
				branch_folder         = project.CurrentBranchFolderPath(),
			};
			// The import step later serializes these same args for the scene processor.
			context.ExportArgs = exportArgs;

			// Viewer models take their type from the model; others read it from the connected
			// app's config.
			HostApp.Id cadType = model.CadId == HostApp.Id.Viewer ? HostApp.Id.Viewer : Converters.HostAppId(context.AppCad.config.type);
			if (cadType == HostApp.Id.Point)
			{
				var ext = Path.GetExtension(model.FilePath);
				// Path.GetExtension includes the leading dot, so this compares against ".obj"
				// with it.
				if (!string.Equals(ext, ".obj", StringComparison.OrdinalIgnoreCase))
				{
					_ = ralveto.Utils.PointCloud.GetType(ext);
				}
			}

			Log.Write($"exportParams: {JsonSerializer.Serialize(exportParams)}");
			Log.Write(SystemHealthChecker.GetSystemMemoryInfo());

			byte[] bytes;
			if (model.CadId == HostApp.Id.Viewer)
			{
				bytes = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs()
				{
					cad_id = model.CadFullId,
					cad_host_app_id = (int)model.CadId,
					cad_file_path = model.FilePath,
					ModelName = model.ModelName,
					exportArgs = exportArgs,
					TaskRunUuid = context.TaskRunUuid
				});
			}
			else
			{
				bytes = vim.ExportArgs.SerializeToBytes(exportArgs);
			}

			RPC.RpcResponse response = await context.AppCad.rpc.taskAsync("rpcExport", bytes, exportProgress);
			// Abort is checked before status, so an aborted run throws TaskAbortedException even
			// if the RPC also failed.
			if (context.IsAborted)
			{
				throw new TaskAbortedException();
			}

			var result = response.status;
			var exportArgsRes = response.data != null ? vim.ExportArgs.Deserialize(response.data) : null;

			// A non-Ok RPC status means the call itself failed: Failed maps to a
			// stopped-unexpectedly message that names the CAD, and any other status maps to a
			// generic internal error.
			if (result != RPC.Result.Ok)
			{
				Log.Write($"Export failed at first phase (CAD): rpc status: {result}, data status: {exportArgsRes?.res.ToString() ?? "null"}");
				if (result == RPC.Result.Failed)
				{
					string messageCadNotLoaded;
					if (vim.HostApp.IsImportPlugin(model.CadId))
						messageCadNotLoaded = string.Format(Resources.Scheduler_RunExport_StoppedUnexpectedly, Path.GetFileName(ralveto.Utils.RegGetCadLocation(model.CadFullId)));
					else
						messageCadNotLoaded = string.Format(Resources.Scheduler_RunExport_StoppedUnexpectedly, model.GetCadPublicId());
					throw new TaskRunException(messageCadNotLoaded, "");
				}

				throw new TaskRunException(
					Resources.Scheduler_RunExport_InternalError,
					Resources.Scheduler_RunExport_InternalError_Description);
			}

			var exportResult = (Result?)exportArgsRes?.res;
			// Missing response data also counts as failure, because a null res never equals OK.
			if (exportArgsRes?.res != (int)Result.OK)
			{
				// For import plugins, a missing source file is reported before the generic error.
				if (vim.HostApp.IsImportPlugin(model.CadId) && !File.Exists(model.FilePath))
				{
					throw new TaskRunException(
						string.Format(Resources.Scheduler_RunError_FileDoesNotExist, model.FilePath),
						"");
				}

				Log.Write($"Export failed with {exportResult}: {exportArgsRes?.error_message}");
				Log.Write($"User message: {exportArgsRes?.user_message}");

				// Only Viewer models surface the plugin's own user message. A Viewer result of
				// BrokenLinksError gets the broken-links title, and every other failure gets the
				// internal-error title.
				var userMessage = (
					model.CadId == HostApp.Id.Viewer &&
					!string.IsNullOrEmpty(exportArgsRes?.user_message))
					? exportArgsRes.user_message
					: Resources.Scheduler_RunExport_InternalError_Description;

				throw new TaskRunException(
					(model.CadId == HostApp.Id.Viewer && exportResult == Result.BrokenLinksError)
						? Resources.Scheduler_RevitBrokenLinks_Message
						: Resources.Scheduler_RunExport_InternalError,
					userMessage);
			}

			// An abort after a successful export returns without setting ExportPhaseEnd.
			if (context.IsAborted)
            {
                return;
            }
			context.Stats.ExportPhaseEnd = DateTime.Now;
		}
	}
}
