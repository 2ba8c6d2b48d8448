/*
 * Launches the authoring application for a model and wraps the connection in a CadProcess.
 * Disposing a CadProcess asynchronously asks the shared service to close that app. Execute first
 * warns when an instance with the same project is already open, then launches a fresh one and
 * stores it on the run context.
 */
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using DorviLin;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Library.Wrappers;
using ralveto;
using vim;
using AppOp = vim.AppOp;

namespace Scheduler.Library.Tasks.Export.Steps
{
	public sealed class CadProcess : IAsyncDisposable
	{
		public readonly AppCadMirrorClient AppCad;
		readonly IEvvirelConnector _evvirel;
		public HostApp.Id HostAppId { get; }

		public CadProcess(AppCadMirrorClient appCad, IEvvirelConnector evvirel)
		{
			AppCad = appCad;
			HostAppId = Converters.HostAppId(appCad.config.type);
			_evvirel = evvirel;
		}

		public async ValueTask DisposeAsync()
		{
			// Does nothing when already disconnected; otherwise it requests a close with a
			// 30-second timeout, and an exception from that request reaches the caller.
			if (!AppCad.IsConnected) return;

			await RPC.GetClient<ISharedService>()
				.RequestCloseApp(_evvirel.AppShare, _evvirel.AppShare, new AppOp.Context("CadProcess.DisposeAsync"),
					new CloseAppArgs() { PeerId = AppCad.PeerID, TimeoutInSeconds = 30 });
		}
	}

	public static class Step20_LaunchCadStep
	{
		public static async Task<CadProcess> Execute(RunContext.ITaskRunContext context, RuntimeResources runtime, ralveto.DataModels.Model model)
		{
            Log.Write("PublishTask: LaunchCad");

            // For Viewer models the CAD full id is replaced with a fixed value, while other models
            // keep theirs; the adjusted copy is what gets launched.
            var adjustedModel = model with
            {
                CadFullId = model.CadId == HostApp.Id.Viewer ? "WelraRio" : model.CadFullId
            };

			Log.Write("ModelInfo {");
			Log.PushIndent();

			Log.Write($"FilePath: {adjustedModel.FilePath}\nModel Name: {adjustedModel.ModelName}");
            
			Log.PopIndent();
			Log.Write($"}}");

			AppCadMirrorClient appCad = null, appCadByInfo = null;

            // Both the adjusted and the original model are checked; a match only adds a warning
            // and does not stop the launch.
            if (ServiceClient.Singleton.TryFindLoadedAppCad(adjustedModel, out appCad)
                || ServiceClient.Singleton.TryFindLoadedAppCad(model, out appCadByInfo))
			{
				var cadName = HostApp.GetPublicId(model.CadFullId, model.CadId);
				context.AddMessage(MessageLevel.Warn, new LocalizedString(string.Format(Resources.Scheduler_RunWarning_InstanceWithTheSameProjectIsAlreadyOpened, cadName)), null);
			}

			appCad = await ExportTask.LaunchCad(adjustedModel, runtime.Settings.ExportParams, false, timeoutLoadingCad: context.TimeoutLoadingCad);
			// A null result means no connection could be made, and the error names the adjusted
			// model's public id.
			if (appCad == null)
			{
				var cadName = HostApp.GetPublicId(adjustedModel.CadFullId, adjustedModel.CadId);
				throw new TaskRunException(
					string.Format(Resources.Scheduler_RunExport_CouldNotConnectToAuthoringTool,
						cadName), "");
			}
			context.AppCad = appCad;

            return new CadProcess(appCad, context.Evvirel);
		}
	}
}
