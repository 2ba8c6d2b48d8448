/*
 * Finds, prepares or launches a viewer app and opens a project in it for clash detection runs, and
 * closes viewers when a scheduled run needs a fresh one. Existing viewers are looked up among apps
 * known to DorviLin.ServiceClient.Singleton. New ones are requested over RPC and then found by the
 * peer id in the reply. Failed RPCs map to TaskRunException and an Aborted viewer result maps to
 * TaskAbortedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PellaTia;
using Scheduler.Library.Tasks;
using TaskRun = Scheduler.Library.Tasks.TaskRun;
using Scheduler.Library.Tasks.RunContext;
using Scheduler.Proto;
using ralveto;
using vim;
using vim.AppOp;
using vim.ViewerRpc;

namespace Scheduler.Library.Wrappers;

public static class ViewerHelper
{
	/// <summary>
	/// Returns the viewer and whether it was newly launched, or (null, false) when the project
	/// reference has no bucket name. A viewer already bound to the bucket is reused as is. An idle
	/// viewer is waited on and then given the project. Otherwise a new viewer is launched, and it
	/// opens the project itself.
	/// </summary>
	public static async Task<(DorviLin.AppViewerMirrorClient? viewer, bool newViewer)> GetViewerForClashDetectionOrLaunchNew(
		ISettableViewerRuntime runtime, ITaskRunContext runContext,
		IEvvirelConnector evvirel, Context context, IProgressReporter? progressReporter = null, TaskRun? task = null)
	{
		var bucket = runtime.ProjectItem.Reference?.BucketName;

		if (string.IsNullOrEmpty(bucket))
		{
			return (null, false);
		}

		var viewer = GetViewerForClashDetection(bucket);

		if (viewer is { projectRef: null })
		{
			// Assigned before the wait because TryWaitInitialization reads the viewer from
			// runtime, not from a parameter.
			runtime.Viewer = viewer;
			if (!await TryWaitInitialization(context, runContext, runtime))
			{
				// The idle viewer disconnected during the wait, so a new one is launched below.
				viewer = null;
			}
		}
		// Rechecked after the wait: a viewer bound to another bucket is not reused.
		if (!string.IsNullOrEmpty(viewer?.projectRef?.bucketName) && viewer.projectRef.bucketName != bucket)
		{
			viewer = null;
		}
		if (viewer is { projectRef: null })
		{
			await OpenProjectInViewer(viewer, task, runtime.ProjectItem, runtime.RpcClient, context, progressReporter);
		}

		// Taken before the fallback assignment, so the flag is true exactly when LaunchViewer
		// runs.
		var launchNew = viewer == null;

		viewer ??= await LaunchViewer(runtime.ProjectItem, evvirel, context, task, runtime.RpcClient, progressReporter);

		return (viewer, launchNew);
	}

	/// <summary>
	/// Never throws. It returns the viewer on success or the exception message string on any
	/// failure, so callers must test the result's type.
	/// </summary>
	public static async Task<object> LaunchViewerWithoutProjectAsync(DorviLin.AppMasterClient appMaster)
	{
		try
		{
			return await LaunchViewerWithoutProjectAsync(appMaster.rpc, appMaster.appShare);
		}
		catch (Exception e)
		{
			return e.Message;
		}
	}

	private static async Task<DorviLin.AppViewerMirrorClient> LaunchViewerWithoutProjectAsync(DorviLin.RPC rpc, DorviLin.AppCommon appShare)
	{
		// An empty MsgStrings is sent, unlike LaunchViewer's silent-mode argument. The reply data
		// holds the new viewer's peer id, and a negative id counts as a failed launch.
		var response = await rpc.requestAsync(
			appShare, "rpcRequestLaunchViewer", DorviLin.MsgStrings.SerializeToBytes(new DorviLin.MsgStrings()));

		if (response.status != DorviLin.RPC.Result.Ok || response.data == null)
		{
			throw new TaskRunException(Resources.Scheduler_CannotLaunchViewerWithOutProject, "");
		}

		var viewerPeerId = DorviLin.MsgArgInt.Deserialize(response.data).val;

		if (viewerPeerId < 0)
		{
			throw new TaskRunException(Resources.Scheduler_CannotLaunchViewerWithOutProject, "");
		}

		// The peer id must resolve to a known app that is a viewer mirror client.
		if (DorviLin.ServiceClient.Singleton.FindApp(app => app.PeerID == viewerPeerId)
			    is not DorviLin.AppViewerMirrorClient viewer)
		{
			throw new TaskRunException(Resources.Scheduler_CannotLaunchViewerWithOutProject, "");
		}

		return viewer;
	}

	private static DorviLin.AppViewerMirrorClient? GetViewerForClashDetection(string bucket)
	{
		// A viewer bound to the bucket is preferred, and a viewer with no project is taken only
		// when none is. Returns null when neither exists.
		return DorviLin.ServiceClient.Singleton.FindApp<DorviLin.AppViewerMirrorClient>(
			viewer => viewer.projectRef?.bucketName == bucket) ??
			DorviLin.ServiceClient.Singleton.FindApp<DorviLin.AppViewerMirrorClient>(
				viewer => viewer.projectRef == null);
	}

	private static async Task<DorviLin.AppViewerMirrorClient> LaunchViewer(
		amazon.lib.RevisionControl.ProjectItem project, IEvvirelConnector evvirel, Context context,
		TaskRun? task, amazon.lib.IViewer rpcClient, IProgressReporter? progressReporter)
	{
		var args = new DorviLin.MsgStrings { list = new() { "interactivityMode=Silent" } };

		var response = await evvirel.Rpc.requestAsync(evvirel.AppShare, "rpcRequestLaunchViewer", DorviLin.MsgStrings.SerializeToBytes(args));

		if (response == null || response.status != DorviLin.RPC.Result.Ok || response.data == null)
		{
			throw new TaskRunException(string.Format(Resources.Scheduler_CannotLaunchViewerWithProject, project.Title), "");
		}

		var viewerPeerId = DorviLin.MsgArgInt.Deserialize(response.data).val;

		if (viewerPeerId < 0)
		{
			throw new TaskRunException(string.Format(Resources.Scheduler_CannotLaunchViewerWithProject, project.Title), "");
		}

		if (DorviLin.ServiceClient.Singleton.FindApp(app => app.PeerID == viewerPeerId) is not
		    DorviLin.AppViewerMirrorClient viewer)
		{
			throw new TaskRunException(string.Format(Resources.Scheduler_CannotLaunchViewerWithProject, project.Title), "");
		}

		// The launch itself succeeded by now. If waiting or opening fails, the new viewer is
		// force-closed before the exception is rethrown, so it is not left running.
		try
		{
			await WaitInitialization(project, context, rpcClient, viewer);
			await OpenProjectInViewer(viewer, task, project, rpcClient, context, progressReporter);
		}
		catch (Exception)
		{
			await rpcClient.RequestForceClose(viewer, viewer, context);
			throw;
		}

		return viewer;
	}

	private static async Task WaitInitialization(amazon.lib.RevisionControl.ProjectItem project, Context context, amazon.lib.IViewer rpcClient, DorviLin.AppViewerMirrorClient viewer)
	{
		var (result, response) = await rpcClient.WaitInitialization(viewer, viewer, context);

		if (result != DorviLin.RPC.Result.Ok)
		{
			throw new TaskRunException(string.Format(Resources.Scheduler_CannotOpenProject, project.Title), "");
		}

		if (response.Result == ViewerResult.Aborted)
		{
			throw new TaskAbortedException();
		}

		// Any result other than Success or Aborted fails with the viewer's reason, or a fallback
		// message when the reason is empty.
		if (response.Result != ViewerResult.Success)
		{
			string? reason = response.Reason;
			if (string.IsNullOrEmpty(reason))
			{
				reason = Resources.Scheduler_CannotFindLaunchedViewerWithProject;
			}
			throw new TaskRunException(Resources.Error, reason);
		}
	}

	/// <summary>
	/// Returns false as soon as the runtime's viewer is absent or disconnected. Returns true on
	/// Success, or when there is no run context to show a popup through. RPC errors, Failed and
	/// Aborted throw.
	/// </summary>
	private static async Task<bool> TryWaitInitialization(Context context, ITaskRunContext? runContext,
		IViewerRuntime runtime)
	{
		while (true)
		{
			// Checked on every pass, so a viewer closed while a popup is shown ends the wait with
			// false.
			if (runtime.Viewer?.IsConnected != true)
			{
				return false;
			}

			var (result, response) = await runtime.RpcClient.WaitInitialization(runtime.Viewer, runtime.Viewer, context);

			if (result != DorviLin.RPC.Result.Ok || response.Result == ViewerResult.Failed)
			{
				throw new TaskRunException(string.Format(Resources.Scheduler_CannotOpenProject, runtime.ProjectItem.Title),
					"");
			}

			switch (response.Result)
			{
				case ViewerResult.Aborted:
					throw new TaskAbortedException();
				case ViewerResult.Success:
					return true;
			}

			// The result is neither Success nor Aborted, but without a run context the viewer is
			// accepted as it stands.
			if (runContext == null)
				return true;

			var message = response.Reason;
			var popupMesage = string.Format(
				Resources.Scheduler_PopupWithTimeout_ClashDetection_ViewerIsNotInWhiteListState,
				runContext.TaskName, runtime.ProjectItem.Title, message);

			var (popupResult, popupResponse) =
				await ServiceDialogs.ShowPopupAsync(
					runContext, runtime, runContext.TaskName, popupMesage, false);

			switch (popupResult)
			{
				// An RPC timeout while showing the popup simply retries the initialization wait.
				case DorviLin.RPC.Result.Timeout:
					continue;
				default:
					switch (popupResponse?.Status)
				{
					case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Rejected:
						throw new TaskRunException(Resources.Scheduler_RunError_ViewerWasBlockedByTheWindow, "");
					case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Timeout:
					// Timeout or acceptance retries the wait, so the loop can repeat any number of
					// times until the viewer is ready or a terminal status arrives.
					case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Accepted:
						continue;
					case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Canceled:
						throw new TaskAbortedException();
					case vim.Rpc.ServiceDialogs.PopupWithTimeoutStatus.Error:
						throw new TaskRunException(Resources.Scheduler_RunError_ErrorWhenShowingPopup, "");
				}

					// Reached for a status not handled above or a null response; a non-Ok popup
					// RPC result is then an error.
					if (popupResult != DorviLin.RPC.Result.Ok)
					{
					throw new TaskRunException(Resources.Scheduler_RunError_ErrorWhenShowingPopup, "");
				}

					// Exits only the switch, so the while loop waits on the viewer again.
					break;
			}
		}
	}

	private static async Task OpenProjectInViewer(DorviLin.AppViewerMirrorClient viewer, TaskRun? task,
		amazon.lib.RevisionControl.ProjectItem project, amazon.lib.IViewer rpcClient, Context context, IProgressReporter? progressReporter)
	{
		// Without a task, the run uuid is sent as an empty string.
		var openProjectArgs = new OpenProjectArgs { TaskRunUuid = task?.Uuid ?? string.Empty , ProjectDescriptor = project.ToProto()};

		var (result, response) = await rpcClient.RequestOpenProject(viewer, viewer, context, progressReporter, openProjectArgs);

		if (result != DorviLin.RPC.Result.Ok)
		{
			throw new TaskRunException(string.Format(Resources.Scheduler_CannotOpenProject, project.Title), "");
		}

		if (response.Result == ViewerResult.Aborted)
		{
			throw new TaskAbortedException();
		}

		// The viewer's reason becomes the exception detail, and it may be null or empty.
		if (response.Result != ViewerResult.Success)
		{
			string? reason = response.Reason;
			throw new TaskRunException(string.Format(Resources.Scheduler_CannotOpenProject, project.Title), reason);
		}
	}

	private static ProjectDescriptor ToProto(this amazon.lib.RevisionControl.ProjectItem value)
	{
		return new()
		{
			title = value.Title,
			bucketName = value.BucketName,
			filePath = value.FilePath
		};
	}

	public static List<string> ToCmdArguments(this ralveto.ProjectReference value)
	{
		List<string> args = new(2);

		if (!string.IsNullOrEmpty(value.BucketName))
		{
			args.Add("bucketName=" + value.BucketName);
		}
		if (!string.IsNullOrEmpty(value.FilePath))
		{
			args.Add("fileToOpenUrl=\"file://" + value.FilePath + "\"");
		}

		return args;
	}

	public static string ToCmdLine(this ralveto.ProjectReference value)
	{
		// Joined with spaces; the result is an empty string when neither field is set.
		List<string> args = value.ToCmdArguments();

		return string.Join(' ', args);
	}

	/// <summary>
	/// Returns false when there is no connected viewer. For a scheduled trigger run it closes the
	/// viewer and returns true only if that close fails. Any other trigger kind keeps the viewer.
	/// </summary>
	internal static async Task<bool> ShouldWaitForViewer(this DorviLin.AppViewerMirrorClient? viewer,
		ITaskRunContext context)
	{
		// we do not have a viewer or the launched viewer got closed
		if (viewer == null || !viewer.IsConnected)
		{
			return false;
		}
		
		// we do have a viewer, but we want a new one at a scheduled run
		if (context.TriggerKind == TaskRunTriggerKind.Trigger)
		{
			return !await CloseViewerAsync(context, viewer);
		}

		// we want to use our good old viewer
		return true;
	}

	/// <summary>
	/// Uses an IViewer client from DorviLin.RPC.GetClient rather than a runtime's client. Returns
	/// true only when the force-close RPC result is Ok.
	/// </summary>
	internal static async Task<bool> CloseViewerAsync(ITaskRunContext context,
		DorviLin.AppViewerMirrorClient viewer)
	{
		amazon.lib.Log.Write("Trying to close viewer");
		var (result, _) = await DorviLin.RPC.GetClient<amazon.lib.IViewer>().RequestForceClose(
			viewer, viewer, context.Context);

		return result == DorviLin.RPC.Result.Ok;
	}
}
