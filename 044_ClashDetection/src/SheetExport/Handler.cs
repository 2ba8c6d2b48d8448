/*
 * Exports sheets to PDF. Export picks the destination: a save-file dialog for one multi-page file,
 * or a folder dialog plus a time-named subfolder for one file per sheet. Once the dialog confirms,
 * InnerExport builds an issue filter from the options and wraps each sheet with the issue markups
 * that pass it. It then merges items sharing a file path, splits multi-sheet items in folder mode,
 * and hands the list to an async task. That task runs the export under a progress state, reports
 * per-sheet errors and warnings, and reveals the output location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using application.logic;
using aux;
using issue;
using issue.filter;
using markup;
using settings;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;

namespace SheetExport
{
	public class Handler
	{
		private const string logPrefix = "Export to pdf: ";

		#region public interface
		
		/// <summary>
		/// Sets the multi-page format so a single sheet always takes the save-file dialog path.
		/// </summary>
		public void Export(Sheet sheetDocument, ExportToPdfOptions options)
		{
			options.pdfFormat = ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE;

			Export(new List<Sheet>() { sheetDocument }, options);
		}

		public void Export(List<Sheet> sheetDocuments, ExportToPdfOptions options)
		{
			// An empty list returns before any dialog is shown.
			if (sheetDocuments.Count == 0)
				return;

			if (options.pdfFormat == ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE)
			{
				// A suggested name is built only for a single sheet; with several sheets the
				// dialog starts with an empty name.
				string tempName = string.Empty;
				if (sheetDocuments.Count == 1)
				{
					tempName = sheetDocuments[0].GetFullName();
					if (options.includeSheetRevision)
						tempName = VectorDocumentHelper.AddRevisionToFilePath(tempName, sheetDocuments[0]);
					
					// The revision is added before invalid characters are replaced, so characters
					// it brings in are cleaned too.
					tempName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(tempName);
				}

				// Export starts only from this callback; a false result exports nothing.
				OpenSaveAsDialog(tempName, (result, filePath) =>
				{
					if (result)
					{
						InnerExport(sheetDocuments, options, filePath, false, true);
					}
				});
			}
			else
			{
				NativeDialogs.ShowSelectFolderDialog(string.Empty, (result, folderPath) =>
				{
					if (result)
					{
						// A subfolder named from the current time is joined onto the chosen
						// folder, and every per-sheet file goes beneath it.
						folderPath = Path.Combine(folderPath, TypeHelperShared.ConvertNowToFolderName());
						InnerExport(sheetDocuments, options, folderPath, true, false);
					}
				});
			}
		}
		#endregion

		/// <summary>
		/// nameFromFileDialog is a file path when isFolderName is false and a folder path when it
		/// is true.
		/// </summary>
		private void InnerExport(List<Sheet> sheetDocuments, ExportToPdfOptions options, string nameFromFileDialog, bool isFolderName, bool allowMultipagedFiles)
		{
			IssueFilteringCore filteringCore = null;
			// BY_PRESET without a preset, and any unlisted value, leave the core null. Every sheet
			// then logs an error and gets no issues.
			switch (options.issuesIncluded)
			{
				case ExportToPdfOptions.IssuesIncluded.BY_PRESET:
					if (options.issuesPresetCore != null)
						filteringCore = CreateCoreByPreset(options.issuesPresetCore);
					break;

				case ExportToPdfOptions.IssuesIncluded.CURRENT:
					filteringCore = LSingleton<IssueFilteringHost>.Instance.GetFilteringCoreClone();
					break;

				case ExportToPdfOptions.IssuesIncluded.ALL:
					// ALL uses a new core with no preset applied.
					filteringCore = new IssueFilteringCore();
					break;
			}

			List<VectorDocumentExportItem> exportItems = CreateVectorData(sheetDocuments, options, filteringCore, nameFromFileDialog, isFolderName);
			
			var exportData = new VectorDocumentProcessor.ExportToPdfData();
			{
				// This is the same list instance later passed to Merge and
				// DivideMultipagedIntoDifferentFiles. Both edit it in place and never reassign it,
				// so the processor sees the merged and divided items.
				exportData.items = exportItems;
				exportData.issuePinSize = options.issuePinSize;
			}

			Merge(ref exportItems);

			// Only folder mode splits; in save-file mode all sheets stay in one multi-page file.
			if (!allowMultipagedFiles)
				DivideMultipagedIntoDifferentFiles(ref exportItems);

			LogExportingItems(exportItems);

			// Save-file mode always yields one item, even when every sheet was null. Folder mode
			// skips null sheets, so an all-null input returns here.
			if (exportItems.Count == 0)
				return;

			// In folder mode this is the first item's directory, which is the time-named folder
			// joined with that sheet's export path.
			string pathItemToSelectAfterExport = isFolderName ? Path.GetDirectoryName(exportItems[0].filePath) : nameFromFileDialog;

			// Not awaited, so InnerExport returns before the export finishes.
			StartProgress(exportData, pathItemToSelectAfterExport).HandleExceptions();
		}

		private static async Task StartProgress(VectorDocumentProcessor.ExportToPdfData exportData, string pathItemToSelectAfterExport)
		{
			try
			{
				// If the progress state cannot be opened, nothing is exported.
				bool gotProgress = await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(UserText.GetLocalizedString("processing"), "");
				if (!gotProgress)
					return;

				// Runs the processor's export as a foreground project operation with its
				// cancellation token. The reporter is cast with as, so it arrives null when it is
				// not the interactive type.
				var (ok, resultList) = await vim.AppOp.Exec.ProjectForeground<List<ResultData>>(ProgressHelperShared.ProgressCreator, "Export sheet to PDF", (ctx, reporter) => 
					VectorDocumentProcessor.Instance.AsyncExportToPDF_TaskBased(ctx.CancellationToken, reporter as vim.AppOp.IInteractableProgressReporter, exportData), _ => null);
				// An app-level cancellation returns before the features state is restored or any
				// result is shown.
				if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested)
					return;

				// Runs whether or not the export succeeded, before any message is shown.
				Singleton<FeaturesController>.Instance.RevertState(true);

				if (ok)
				{
					ShowExportMsg(resultList);
					TypeHelperShared.TryShowPathInExplorer(pathItemToSelectAfterExport);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

	    /// <summary>
	    /// Example: two errors and one warning give the ExportToPDF title, then the error block
	    /// counted 2, a blank line, and the warning block counted 1. That text goes to Trace.Error;
	    /// warnings alone would go to Trace.Warning. With neither, only a success line is logged.
	    /// </summary>
	    private static void ShowExportMsg(List<ResultData> resultList)
	    {
			string msgError = GetMsg(resultList, eResult.ERROR, UserText.LotsOfSheetsExportFailed);
			string msgWarnings = GetMsg(resultList, eResult.WARNING, UserText.WarningsFormat);
			bool hasErrors = !string.IsNullOrEmpty(msgError);
			bool hasWarnings = !string.IsNullOrEmpty(msgWarnings);
			if (hasErrors || hasWarnings)
	        {
				string msgAll = UserText.ExportToPDF + "\n";
				if (hasErrors)
					msgAll += msgError;
				if (hasWarnings)
				{
					if (hasErrors)
						msgAll += "\n\n";
					msgAll += msgWarnings;
				}


				Debug.LogWarning(msgAll);
				if (hasErrors)
					Trace.Error(msgAll);
				else
					Trace.Warning(msgAll);
			}
			else
	        {
				Debug.LogFormat("{0} success", logPrefix);
			}			
		}

		/// <summary>
		/// Appends one line per matching result, as a newline, a space, the sheet name, a colon and
		/// the text, with null text printed as empty. Only when something matched is the format
		/// string, filled with the count, put in front, so no matches return an empty string.
		/// </summary>
		private static string GetMsg(List<ResultData> resultList, eResult resultType, string formatString)
	    {
			int count = 0;
			string result = string.Empty;
			foreach (ResultData resultData in resultList)
			{
				if (resultData.result == resultType)
				{
					count++;
					result += string.Format("\n {0}: {1}", resultData.sheet.GetFullName(), resultData.text ?? string.Empty);
				}
			}
			if(count > 0)
	        {
				result = string.Format(formatString, count) + result;
			}
			return result;
		}


		/// <summary>
		/// File mode puts every non-null sheet into one item at the dialog path with its extension.
		/// Folder mode makes one item per non-null sheet at that sheet's own path.
		/// </summary>
		private List<VectorDocumentExportItem> CreateVectorData(List<Sheet> sheetDocuments, ExportToPdfOptions options, 
			IssueFilteringCore filteringCore, string nameFromFileDialog, bool isFolderName)
		{
			List<VectorDocumentExportItem> exportItems = new List<VectorDocumentExportItem>();
			if (isFolderName)
			{
				var folerPath = nameFromFileDialog;
				foreach (Sheet sheetDoc in sheetDocuments)
				{
					if (sheetDoc != null)
					{
						string filePath = GetSheetNameInFolder(folerPath, sheetDoc, options.includeSheetRevision);
						var item = new SheetWithMarkups(sheetDoc);
						TryFillWithIssueData(options, item, sheetDoc, filteringCore);
						exportItems.Add(new VectorDocumentExportItem(filePath, item));
					}
				}
			}
			else
			{
				string filePath = VectorDocumentHelper.GetFilePathWithEXT(nameFromFileDialog);
				var item = new List<SheetWithMarkups>();
				exportItems.Add(new VectorDocumentExportItem(filePath, item));
				foreach (Sheet sheetDoc in sheetDocuments)
				{
					if (sheetDoc != null)
					{
						var sheetAndMarkups = new SheetWithMarkups(sheetDoc);
						TryFillWithIssueData(options, sheetAndMarkups, sheetDoc, filteringCore);
						item.Add(sheetAndMarkups);
					}
				}
			}
			return exportItems;
		}

		/// <summary>
		/// BY_PRESET, CURRENT and ALL all make the same call; any other value adds no issues.
		/// </summary>
		private static void TryFillWithIssueData(ExportToPdfOptions options, SheetWithMarkups item, Sheet sheetDoc, IssueFilteringCore filteringCore = null)
		{
			switch (options.issuesIncluded)
			{
				case ExportToPdfOptions.IssuesIncluded.BY_PRESET:
					AddIssuesCreatedOnSheetWithFilter(item, options.issuesFormat, sheetDoc, filteringCore, options.issuePinSize);
					break;

				case ExportToPdfOptions.IssuesIncluded.CURRENT:
				case ExportToPdfOptions.IssuesIncluded.ALL:
					AddIssuesCreatedOnSheetWithFilter(item, options.issuesFormat, sheetDoc, filteringCore, options.issuePinSize);
					break;
			}
		}

		private static void AddIssuesCreatedOnSheetWithFilter(SheetWithMarkups item, ExportToPdfOptions.IssuesFormat issuesFormat, Sheet sheetDoc, 
			IssueFilteringCore filteringCore, int issuePinSize)
		{
			// A null core means this sheet gets no issues, and the error is logged once for each
			// sheet.
			if (filteringCore is null)
			{
				UnityEngine.Debug.LogError("selectedPreset isn't a PresetCore");
				return;
			}

			// Must be set before matching, because one core is shared by all sheets of an export.
			filteringCore.SetCurrentSheet(sheetDoc);
			if (issuesFormat == ExportToPdfOptions.IssuesFormat.MARKUPS)
			{
				// MARKUPS keeps every sheet marker that passes the filter. PINS also requires the
				// marker to have been created on this sheet, by UUID, and drops packs that have no
				// data.
				foreach (var createData in Singleton<Markers2>.Instance.GetSheetMarkers(sheetDoc))
				{
					if (!filteringCore.MatchFilter(createData.marker))
					{
						continue;
					}
					item.markups.Add(new PrintMarkupsPack(createData.marker.data, createData.pos, issuePinSize));
				}
			}
			else if (issuesFormat == ExportToPdfOptions.IssuesFormat.PINS)
			{
				foreach (var createData in Singleton<Markers2>.Instance.GetSheetMarkers(sheetDoc))
				{
					if (createData.marker.data.IsMarkerCreatedOnSheet(sheetDoc.UUID) && filteringCore.MatchFilter(createData.marker))
					{
						var pack = new PrintIssueAsMarkupPack(createData);
						if (pack.HasData)
							item.markups.Add(pack);
					}
				}
			}
		}

		/// <summary>
		/// Walks backwards so RemoveAt(i) never shifts an index still to visit. Each item is
		/// searched for only among items 0 to i-1, with paths compared by ordinal string equality.
		/// Example: paths A, B, A become A, holding both sheet lists in order, then B.
		/// </summary>
		private static void Merge(ref List<VectorDocumentExportItem> exportItems)
		{
			for (int i = exportItems.Count - 1; i >= 0; i--)
			{
				VectorDocumentExportItem exportItem = exportItems[i];
				int foundIndex = exportItems.FindIndex(0, i, item => item.filePath == exportItem.filePath);
				if (foundIndex >= 0)
				{
					Debug.LogWarning(logPrefix + $"merging exportItems by path: {exportItem.filePath}");
					exportItems[foundIndex].sheetAndMarkupsList.AddRange(exportItem.sheetAndMarkupsList);
					exportItems.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Split items are appended past i, so the backward loop never revisits them. Sheets are
		/// numbered from the last down, using the name format returned for the sheet count.
		/// Example: x.pdf with three sheets adds files for indexes 2, 1 and 0 in that order, then
		/// removes x.pdf.
		/// </summary>
		private static void DivideMultipagedIntoDifferentFiles(ref List<VectorDocumentExportItem> exportItems)
		{
			for (int i = exportItems.Count - 1; i >= 0; i--)
			{
				VectorDocumentExportItem exportItem = exportItems[i];
				if (exportItem.sheetAndMarkupsList.Count > 1)
				{
					Debug.LogWarning(logPrefix + "divide sheet: " + exportItem.filePath);
					string nameWithoutExt = Path.GetFileNameWithoutExtension(exportItem.filePath);
					string fileDir = Path.GetDirectoryName(exportItem.filePath);
					string nameFormat = IssueFiltersHelper.GetFormat(exportItem.sheetAndMarkupsList.Count);
					for (int ind = exportItem.sheetAndMarkupsList.Count - 1; ind >= 0; ind--)
					{
						SheetWithMarkups sheetAndMarkups = exportItem.sheetAndMarkupsList[ind];
						string fileName = string.Format(nameWithoutExt + "{0:" + nameFormat + "}", ind) + ".pdf";
						// GetDirectoryName can return null, for a root path; the bare file name is
						// then kept.
						if (fileDir != null)
							fileName = Path.Combine(fileDir, fileName);
						exportItems.Add(new VectorDocumentExportItem(fileName, sheetAndMarkups));
						Debug.LogWarning(logPrefix + $"divide sheet into: {fileName}");
					}
					exportItems.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Logs from last to first, for diagnostics only.
		/// </summary>
		private static void LogExportingItems(List<VectorDocumentExportItem> exportItems)
		{
			for (int i = exportItems.Count - 1; i >= 0; i--)
			{
				VectorDocumentExportItem exportItem = exportItems[i];
				Debug.LogFormat("Export to pdf: {0}", exportItem.filePath);
				foreach (SheetWithMarkups sheetAndMarkups in exportItem.sheetAndMarkupsList)
				{
					Debug.LogFormat("Export to pdf: markups: {0}, {1}", sheetAndMarkups.markups.Count, sheetAndMarkups.sheet.GetFullName());
				}
			}
		}

		/// <summary>
		/// Mirrors the sheet's export path under the chosen folder. Invalid-character replacement
		/// is applied to the file name only, not to that folder part.
		/// </summary>
		private string GetSheetNameInFolder(string folderPath, Sheet sheetDocument, bool addRevision)
		{
			var path = sheetDocument.GetPathWithoutName_ForExport();
			string dirPath = Path.Combine(folderPath, path);

			string fileName = sheetDocument.GetFullName();
			if (addRevision)
				fileName = VectorDocumentHelper.AddRevisionToFilePath(fileName, sheetDocument);

			fileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(fileName);

			return VectorDocumentHelper.GetFilePathWithEXT(Path.Combine(dirPath, fileName));
		}


		/// <summary>
		/// Adapts the callback dialog to a task that completes when the dialog calls back.
		/// </summary>
		public static Task<(bool success, string fileName)> OpenSaveAsDialogAsync(string tempName)
		{
			var tcs = new TaskCompletionSource<(bool success, string fileName)>();
			OpenSaveAsDialog(tempName, (success, fileName) => { tcs.SetResult((success, fileName));	});
			return tcs.Task;
		}
		
		public static void OpenSaveAsDialog(string tempName, Action<bool, string> OnExportFileChosen)
		{
			// The same pdf string serves as both the filter and the default extension.
			string ext = "pdf";
			string tempExt = ext;
			string filter = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(ext, "PDF"));
			NativeDialogs.ShowSaveFileDialog(OnExportFileChosen, tempName, filter, tempExt);
		}
		
		/// <summary>
		/// Returns null for a null preset; InnerExport already checks for null before calling.
		/// </summary>
		private static IssueFilteringCore CreateCoreByPreset(issue.PresetCore presetCore)
		{
			if (presetCore != null)
			{
				var core = new IssueFilteringCore();
				core.ApplyPreset(presetCore.filteringPreset);
				return core;
			}

			return null;
		}
	}
}
