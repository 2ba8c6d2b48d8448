/*
 * Exports a set of issue markers to a file whose extension picks the format: Evvirel marker file,
 * BCF or Excel. StandardExport asks for a target path through a native dialog and hands it to
 * Export. Export decides which markers may go to BCF, may ask the user to load the 3D scene, and
 * then runs DoExport under a progress window through ExportProgressAsync. The static used flag
 * allows only one export at a time, and the branches that end an export clear it again.
 */
using System.Collections.Generic;
using System;
using vim;
using static vim.MarkerAPI;
using IEnvBCF = vim.MarkerAPI.IEnvBCF;
using EnvBCFEmpty = vim.MarkerAPI.EnvBCFEmpty;
using aux;
using amazon.lib;
using vim.AppOp;
using application.logic;
using amazon;
using System.Threading.Tasks;
using System.Text;
using System.Linq;

public static class IssuesExporter
{  
    public const string EvvirelExt = "vimmrk";
    public const string BcfExt = "bcfzip";
    public const string Bcf21Ext = "bcf";
    public const string XlsxExt = "xlsx";
    
    /// <summary>
    /// Set by Export and cleared when an export finishes, is declined or fails; while it is set,
    /// further Export calls log an error and return at once.
    /// </summary>
    static bool used = false;

    public static void StandardExport(ICollection<vim.Marker> issues, bool excelFormatOnly)
    {
        // The returned task is passed to HandleExceptions rather than awaited.
        StandardExportAsync(issues, excelFormatOnly).HandleExceptions();
    }

    public static async Task StandardExportAsync(ICollection<vim.Marker> issues, bool excelFormatOnly)
    {
        // Null or empty input returns before any dialog opens, which also keeps
        // PrepareFilterAndExtension from calling First on an empty collection.
        if (issues.IsNullOrEmpty()) {
            return;
        }

        string tempName;
        string filter;
        string defaultExt;

        PrepareFilterAndExtension(issues, excelFormatOnly, out tempName, out filter, out defaultExt);

        try {
            var (accepted, path, bcfVersionIndex) = await NativeDialogs.ShowExportIssuesDialogAsync(tempName, filter, defaultExt);
            
            if (!accepted)
                return;

            await Export(path, issues.ToList(), false, bcfVersionIndex);
        } catch (Exception e) {
            Log.Write(e.ToString());
        }
    }
    
    private static void PrepareFilterAndExtension(ICollection<vim.Marker> selected, bool excelExtOnly, out string tempName, out string filter, out string defaultExt)
    {
        // File dialog
        tempName = string.Empty;
        // A single marker names the file after its Id, e.g. issue_42; several markers use the
        // project title plus _issues.
        if (selected.Count > 1) {
            tempName = $"{LoadedProject.Instance.Title}_issues";
        } else {
            tempName = $"issue_{selected.First().Id}";
        }

        // File extensions filter
        filter = string.Empty;
        var filterList = CreateExtensionsList(excelExtOnly);

        filter = NativeDialogs.MakeExtensionFilterString(filterList);

        defaultExt = EvvirelExt;
    }

    private static List<NativeDialogs.ExtensionFilter> CreateExtensionsList(bool excelExtOnly)
    {
        var list = new List<NativeDialogs.ExtensionFilter>();
        // Excel-only mode offers just the xlsx filter; otherwise Evvirel, BCF and Excel are
        // offered, in that order.
        if (excelExtOnly) {
            list.Add(new NativeDialogs.ExtensionFilter(XlsxExt, "Excel"));
        } else {
            list.Add(new NativeDialogs.ExtensionFilter(EvvirelExt, "Evvirel"));
            list.Add(new NativeDialogs.ExtensionFilter(Bcf21Ext, "BCF"));
            list.Add(new NativeDialogs.ExtensionFilter(XlsxExt, "Excel"));            
        }
        return list;
    }
    
    public static async Task Export(string path, List<vim.Marker> selectedMarkers, bool IsUpdateBCF, BcfVersionIndex bcfVersionIndex = BcfVersionIndex.Index_2_0)
    {
        if (used) {
            UnityEngine.Debug.LogError("Exception: this class is already used, make a new one");
            return;
        }

        used = true;

        try {

        // Both an update of BCF data and a .bcf path count as a BCF export; any other export skips
        // the clash filter below.
        if (IsUpdateBCF || path.GetFileExtensionNoDot().ToLower() == IssuesExporter.Bcf21Ext) {
            if (LoadedProject.Instance?.Params.allowClashBCFExport??false) {
                await exportLoginCheckBcf(selectedMarkers);
            } else {
                // Markers with a non-null rclash are left out of BCF here. For example, 5 selected
                // markers with 2 clashes prompt to export the other 3, while 5 clashes out of 5
                // only show a message.
                var selectedNoEvvirelClash = selectedMarkers.FindAll(issue => issue.rclash == null);
                if (selectedNoEvvirelClash.Count < selectedMarkers.Count) {
                    var count = selectedMarkers.Count - selectedNoEvvirelClash.Count;
                    if (selectedNoEvvirelClash.Any()) {
                        if (await SingletonShared<IMessageBoxAsync>.Instance.ShowConfirmation(string.Format(UserText.XClashesCantBeExportedToBCF, count, selectedNoEvvirelClash.Count), UserText.Export, UserText.Cancel) == @async.UserDecisionEnum.Yes) {
                            await exportLoginCheckBcf(selectedNoEvvirelClash);
                        } else {
                            used = false;
                        }
                    } else {
                        SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(UserText.EvvirelClashesCantBeExportedToBCF);
                        used = false;
                    }
                } else {
                    await exportLoginCheckBcf(selectedNoEvvirelClash);
                }
            }
        } else {
            await exportLoginCheckBcf(selectedMarkers);
        }
        } catch {
            used = false;
            throw;
        }

        async Task exportLoginCheckBcf(List<vim.Marker> markers) {
            if (string.IsNullOrEmpty(path)) {
                used = false;
                return;
            }

            // Only the extension decides here, so an update with a non-.bcf path skips the 3D
            // scene check.
            bool bcf = path.GetFileExtensionNoDot().ToLower() == Bcf21Ext;
            if (bcf) {
                // BCF export needs the 3D scene. If the project has a scene that is not loaded,
                // the user is asked and the scene is loaded before exporting; declining or a
                // failed load ends the export and clears the flag.
                if (LoadedProject.HasScene() && SceneLoader.State == SceneLoader.StateEnum.NotLoaded) {
                    var complition = new TaskCompletionSource<bool>();
                    Scene3DHelper.ShowBCFActionRequires3D(UserText.BCFExport, complition.SetResult);
                    if (await complition.Task) {
                        var (sState, sceneContext) = await Scene3DHelper.LoadTheSceneIfNotLoadedAsync(ResourceGuard.App.Token, null);
                        if (sState == SceneLoader.StateEnum.Loaded) {
                            await ExportProgressAsync(path, markers, IsUpdateBCF, bcfVersionIndex);
                        } else{
                            used = false;
                        }
                    }
                    else{
                        used = false;
                    }
                } else {
                    await ExportProgressAsync(path, markers, IsUpdateBCF, bcfVersionIndex);
                }
            } else {
                await ExportProgressAsync(path, markers, IsUpdateBCF, bcfVersionIndex);
            }
        }
    }
    
    static async Task ExportProgressAsync(string path, List<vim.Marker> markers, bool IsUpdateBCF, BcfVersionIndex bcfVersionIndex = BcfVersionIndex.Index_2_0)
    {
		var operationName = string.Format(UserText.Exporting, string.Empty);

        // If the progress window cannot be opened, the export stops and the flag is cleared.
        if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName, "", 0f, true)) {
            used = false;
            return;
        }

		var (success, result) = await Exec.ProjectForeground<ResultInfo>(Singleton<ProjectOpener>.Instance.CreateMiddleProgress, "IssuesExporter", (ctx, pr) => DoExport(ctx, pr, path, markers, IsUpdateBCF, bcfVersionIndex), RevisionControl.ProcessAsyncExceptionInfo);

        // The flag is cleared before the cancellation check, so it is reset even when the app
        // token has been cancelled.
        used = false;

        if (ResourceGuard.App.Token.IsCancellationRequested)
            return;

        Singleton<FeaturesController>.Instance.RevertState(true);
        
        // The exported file is shown in the file browser only when the foreground task ran and its
        // result is Ok.
        if (success && result.IsOk){
            path.TryShowPathInExplorer();
        }
    }
    
    private static async Task<ResultInfo> DoExport(Context ctx, IInteractableProgressReporter pr, string path, List<vim.Marker> markers, bool IsUpdateBCF, BcfVersionIndex bcfVersionIndex)
    {
        pr.Report(new ProgressReporterCmd().OperationName(string.Format(UserText.Exporting, string.Empty)).Information(string.Empty));

        // IsUpdateBCF forces BCF regardless of the extension; Excel is chosen only for a non-BCF
        // .xlsx path.
        bool bcf = IsUpdateBCF || path.GetFileExtensionNoDot().ToLower() == Bcf21Ext;
        bool excel = !bcf && path.GetFileExtensionNoDot().ToLower() == XlsxExt;

        var res = ResultInfo.Ok;
        List<vim.Marker> partiallyRemovedMarkers = null;
        // Excel export needs a connected service client; an .xlsx path without one falls through
        // to the non-BCF branch below.
        if (DorviLin.ServiceClient.Singleton != null && DorviLin.ServiceClient.Singleton.IsConnected && excel) {
            Statistics.AddStat(StatActionType.ExportIssues, "type", "Excel");
			(res, partiallyRemovedMarkers) = await vim.Marker.api.NewTaskExportFile().DoAsync(ctx, pr, markers);
			if (res.IsOk) {
                if (partiallyRemovedMarkers?.Count > 0) {
                    var markersCopy = new List<vim.Marker>(markers);
                    foreach (var item in partiallyRemovedMarkers) {
                        markersCopy.Remove(item);
                    }
					markers = markersCopy;
                }
                res = await DorviLin.ViewerMaster.Instance.ExportToExcelAsync (ctx, pr.CreateChild (0f), vim.Marker.api.CurrentProjectReference (), LoadedProject.Instance.Title, markers, path);
            }
        } else {
            Statistics.AddStat(StatActionType.ExportIssues, "type", bcf ? "BCF" : "Vimmrk");

            if (bcf) {
                // The BCF environment is built on the calling thread from the tree model. It is
                // null when there is no scene builder, in which case EnvBCFEmpty stands in, and it
                // is finished in the finally block after the background export.
                var envBCF = SceneBuilder.Instance?.TreeModel.CreateEnvBCFImpl(ctx);
				(res, partiallyRemovedMarkers) = await Task.Run(async () => {
                    try {
                        IEnvBCF env = envBCF;
						return await vim.Marker.api.NewTaskExportFile().DoAsync(ctx, pr, markers, env ?? new EnvBCFEmpty(), IsUpdateBCF, path: path, bcfVersionIndex: bcfVersionIndex);
                    }
                    finally {
                        envBCF?.Finish();
                    }
				});
            } else {
				(res, partiallyRemovedMarkers) = await vim.Marker.api.NewTaskExportFile().DoAsync(ctx, pr, markers, null, IsUpdateBCF, path: path);
			}
        }

        if (!res.IsOk) {
            if (!res.IsUserCancel) {
                await ProjectOpener.Error(pr, res.ToString(), UserText.OK);
            }
        } else {
            // Partially exported markers are reported as a warning only when the export itself
            // succeeded.
            var fullMessage = ExportWarning(partiallyRemovedMarkers);
            if (fullMessage != null) {
                await ProjectOpener.Warning(pr, fullMessage);
            }
        }

		return res;
	}

	private static string ExportWarning(List<Marker> markers_err)
	{
		// No warning when no markers were dropped or the marker API is not open.
		if (markers_err == null || markers_err.Count == 0 || !Marker.api.IsOpen())
			return null;

		// Cloud projects list the dropped marker Ids, e.g. Ids 4 and 9 give "4, 9"; local projects
		// report only the count.
		if (Marker.api.CurrentProjectReference().IsCloudProject()) {
			StringBuilder sb = new StringBuilder();
			bool first = true;
			foreach (var marker in markers_err) {
				if (!first) {
					sb.Append(", ");
				}
				first = false;
				sb.Append(marker.Id.ToString());
			}
			return string.Format(aux.UserText.ExportCloudWarning, markers_err.Count, sb);
		}

		return string.Format(aux.UserText.ExportLocalWarning, markers_err.Count);
	}
}
