/*
 * Imports issues from a BCF file at a given path while a progress UI is shown. Import allows one
 * import per instance, then starts a fire-and-forget async method. That method opens a progress
 * state and runs a task delegate through Exec.ProjectForeground. The delegate builds a BCF
 * environment from the scene's tree model, imports on a thread-pool thread, logs the result and
 * reports rejected issues. After the run, the feature state is reverted unless the app is shutting
 * down.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using messagesqueue;
using ui5;
using UnityEngine;
using vim.AppOp;
using com.evvirel.shared.Runtime;
using static vim.Marker;
using static vim.MarkerAPI;

namespace JSONMessages.IssuesImporters
{
	public class IssuesImporterBCF
	{
		public void Import(string path)
		{
			// The flag is set before any async work starts, so a second call on the same instance
			// while an import runs is logged and ignored.
			if (used)
			{
				Debug.LogError("Exception: this class is already used, make a new one");
				return;
			}
			used = true;
			ImportProgressAsync(path);
		}

		async void ImportProgressAsync(string path)
		{
			// If the progress state cannot be opened, the import never starts.
			if (!(await TaskProgressController.OpenProgressStateAsync(UserText.Importing, "", 0f, true)))
				return;
			Func<Context, IInteractableProgressReporter, Task<ResultInfo>> taskReporter = async (ctx, pr) =>
			{
				pr?.Report(new ProgressReporterCmd().OperationName(UserText.Importing).Information(string.Empty));
				var envBCF = SceneBuilder.Instance?.TreeModel.CreateEnvBCFImpl(ctx);
				// Finish is called on the environment inside the same background task, after the
				// import completes.
				var (importDescription, importStats) = await Task.Run(async () =>
				{
					var result = await api.ImportFromBCFAsync(
						ctx,
						pr,
						envBCF,
						new CustomStatusImportConfigurator(),
						path);
					envBCF?.Finish();
					return result;
				});
				Log.Write($"ImportFromBCF result: {importDescription}");
				// Rejected issues become one queued user message with their count; for example, 3
				// rejected issues give one message carrying 3.
				if (importStats.Rejected > 0)
					LSingleton<MessagesQueue>.Instance.AddIssueBCFImportErrorMessage(importStats.Rejected);
				// A user cancellation is not an error, so it gets no confirmation prompt.
				if (!importDescription.IsOk && !importDescription.IsUserCancel)
				{
					await pr?.Confirmation(string.Format(UserText.GetLocalizedString("An error occurred while importing file '{0}'"), path), UserText.Cancel);
					Debug.LogError("import result NOT OK: " + importDescription.res);
				}
				return importDescription;
			};

			await Exec.ProjectForeground(
				context => TaskProgressController.CreateMiddleProgress(context, presenter => new TaskProgressMiddle(presenter, true)),
				"ImportBCF",
				taskReporter,
				RevisionControl.ProcessAsyncExceptionInfo,
				true);
			used = false;

			// When the app-wide token is cancelled, feature state is left as it is.
			if (ResourceGuard.App.Token.IsCancellationRequested)
				return;

			Singleton<FeaturesController>.Instance.RevertState();
		}

		ralveto.ProgressAsync progressAsync;
		bool used;
	}
}
