/*
 * Imports issues from a non-BCF file through the same progress flow as the BCF importer. It calls
 * api.Import with a CustomStatusImportConfigurator and needs no environment object. It reports no
 * rejected-issue count.
 */
using System;
using System.Threading.Tasks;
using application.logic;
using aux;
using ui5;
using UnityEngine;
using amazon.lib;
using vim.AppOp;
using com.evvirel.shared.Runtime;
using static vim.Marker;

namespace JSONMessages.IssuesImporters
{
	public class IssuesImporterRegular
	{
		public void Import(string path)
		{
			// Here the flag becomes true only after the progress state has opened inside
			// ImportProgressAsync, not in this method.
			if (used)
			{
				Debug.LogError("Exception: this class is already used, make a new one");
				return;
			}

			ImportProgressAsync(path);
		}

		async void ImportProgressAsync(string path)
		{
			if (!(await TaskProgressController.OpenProgressStateAsync(UserText.Importing, "", 0f, true)))
				return;
			Func<Context, IInteractableProgressReporter, Task<ResultInfo>> taskReporter = async (ctx, pr) =>
			{
				pr?.Report(new ProgressReporterCmd().OperationName(UserText.Importing).Information(string.Empty));
				var env = new CustomStatusImportConfigurator();
				// The configurator is passed as the import environment.
				var importDescription = await api.Import(ctx, pr, path, env);
                
				// Only failures that are not user cancellations prompt a confirmation and log the
				// result.
				if (!importDescription.IsOk && !importDescription.IsUserCancel)
				{
					var text = string.Format(UserText.GetLocalizedString("An error occurred while importing file '{0}'"), path);
					await pr?.Confirmation(text, UserText.Cancel);
					Debug.LogError($"import result NOT OK: {importDescription}");
				}

				return importDescription;
			};

			// The flag stays true only while the project-foreground task runs.
			used = true;
			await Exec.ProjectForeground(
				context => TaskProgressController.CreateMiddleProgress(context, presenter => new TaskProgressMiddle(presenter, true)),
				"ImportIssues",
				taskReporter,
				RevisionControl.ProcessAsyncExceptionInfo,
				true);
			used = false;
			// During app shutdown, the feature state is not reverted.
			if (ResourceGuard.App.Token.IsCancellationRequested)
				return;
			
			Singleton<FeaturesController>.Instance.RevertState();
		}

		bool used;
	}
}
