/*
 * Handles five RPC requests: uploading or syncing a project through RevisionControl, and writing
 * Excel workbooks with EPPlus for model rows, sheet rows and issues read from a marker cache.
 * Register creates the single instance and binds each numeric request id to a byte-level
 * RequestNNN wrapper. Each wrapper deserializes the argument, calls the typed method through
 * _nninstance and serializes the result. Each typed method logs its own exceptions and reports
 * them inside ResultInfo or SyncResult, and the RPC.Result it returns is always Ok, so the caller
 * reads the real outcome from the payload. The Excel exporters delete any existing target file and
 * split rows over worksheets of at most MaxLinesPerSheet entries, and the issue export counts
 * hyperlinks across all of its worksheets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Style.XmlAccess;
using DorviLin;
using ralveto;
using ralveto.ProjectExtensions.Extensions;
using vim;
using vim.AppOp;
using static vim.Marker;

namespace BribeRo
{
	// ReSharper disable once InconsistentNaming
	public sealed class UploaderService : RpcService, IUploader
	{
		private const int MaxLinesPerSheet = 1000000; // 1048576 (limit) - 48576 (the first worksheet with comments)
		/// <summary>
		/// Once SetHyperLink has been called this many times for one workbook, it stops attaching
		/// real hyperlinks and falls back to a HYPERLINK formula or plain text. The count covers
		/// all issue worksheets because ExportToExcelAsync passes one counter to every fill call.
		/// </summary>
		private const int MaxHyperLinksCountPerDocument = 65530;
		/// <summary>
		/// The by-metre position columns get the ToBCF() result multiplied by this factor, and the
		/// by-feet columns next to them get ToBCF() unchanged.
		/// </summary>
		private const double MetersPerFoot = 0.3048;

		/// <summary>
		/// Reads the whole incoming stream of data packs into one list before writing anything,
		/// because the sheet split needs the total row count. Both arg and enumerable are
		/// dereferenced with !, so a null from the wrapper raises an exception inside the try and
		/// comes back as an Exception result.
		/// </summary>
		public async Task<(RPC.Result, ResultInfo)> RequestExportModelsToExcelAsync(AppCommon app, AppCommon target, Context ctx,
			IProgressReporter pr, ExportModelsToExcelPayload? arg, IAsyncEnumerable<ExportModelsDataPack>? enumerable)
		{
			try
			{
				var fi = new FileInfo(arg!.TargetPath);
				// A FileInfo caches whether the file exists, so after an earlier export is deleted
				// a fresh instance is created. The package then starts from an empty workbook
				// instead of opening the old file.
				if (fi.Exists)
				{
					fi.Delete();
					fi = new FileInfo(arg.TargetPath);
				}
				// The using declaration disposes the package when the method exits, whether after
				// Save or because of an exception.
				using var ep = new ExcelPackage(fi);

				var lstsSpan = new List<ExportModelData>();
				var enumerator = enumerable!.GetAsyncEnumerator();
				// await using disposes the async enumerator even when MoveNextAsync throws partway
				// through the stream.
				await using (enumerator)
				{
					while (await enumerator.MoveNextAsync())
					{
						var current = enumerator.Current;
						lstsSpan.AddRange(current.ModelsData);
					}
				}
				
				Log.Write("Got payload: " + arg.TargetPath);

				// Up to MaxLinesPerSheet rows go on a single sheet named Models. Above that, the
				// rows are cut into consecutive blocks with one worksheet each.
				if (lstsSpan.Count <= MaxLinesPerSheet)
				{
					FillModels(lstsSpan, ep.Workbook.Worksheets.Add("Models"), arg.ColumnsNames);
				}
				else
				{
					// Ceiling division. For example, 2,500,000 rows give (2,500,000 + 999,999) /
					// 1,000,000 = 3 sheets, named Models (1) to Models (3), and the last one holds
					// 500,000 rows.
					var parts = (lstsSpan.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
					for (var i = 0; i < parts; i++)
					{
						// Block i covers rows i*MaxLinesPerSheet up to the next multiple, so every
						// row lands on exactly one sheet and input order is kept.
						var pp = lstsSpan.Skip(i*MaxLinesPerSheet).Take(MaxLinesPerSheet);
						FillModels(pp, ep.Workbook.Worksheets.Add("Models" + $" ({i+1})"), arg.ColumnsNames);
					}
				}
				
				// Nothing is written to disk before Save, which writes the package to the FileInfo
				// given at construction.
				ep.Save();
				return (RPC.Result.Ok, ResultInfo.Ok);
			}
			catch (Exception e)
			{
				// The exception is logged and attached to the ResultInfo; the transport result
				// stays Ok.
				SLog.Write(e.ToString());

				return (RPC.Result.Ok, new ResultInfo(Result.Exception, null, e));
			}
		}

		/// <summary>
		/// Writes header names in row 1 and one row per model starting at row 2. The first three
		/// data columns are always LineNumber, ModelName and ParentName, and ColumnsData follows in
		/// order. For the headers to line up, columnsNames has to list those three names first and
		/// then one name per ColumnsData entry.
		/// </summary>
		private void FillModels(IEnumerable<ExportModelData> lstsSpan, ExcelWorksheet ws, List<string> columnsNames)
		{
			// Формат заголовка
			ws.Cells[1, 1, 1, columnsNames.Count].Style.Font.Bold = true;

			var column = 1;
			foreach (var columnName in columnsNames)
			{
				ws.Cells[1, column++].Value = columnName;
			}
	
			// Row 1 holds the header, so data starts at row 2.
			var row = 2;
			foreach (var obj in lstsSpan)
			{
				// column is reset for each model, and the three fixed cells move it to 4 before
				// ColumnsData begins.
				column = 1;
				ws.Cells[row, column++].Value = obj.LineNumber;
				ws.Cells[row, column++].Value = obj.ModelName;
				ws.Cells[row, column++].Value = obj.ParentName;
				foreach (var objColumnData in obj.ColumnsData)
				{
					// An entry with a non-default DateTime is written as a date, and
					// ExcelExporter.ChangeFormatToDateTime is applied to its whole column. This
					// happens again for every dated cell. Any other entry writes Value unchanged
					// into the same column.
					if (objColumnData.DateTime != default)
					{
						ExcelExporter.ChangeFormatToDateTime(ws.Column(column));
						ws.Cells[row, column++].Value = ExcelExporter.GetDateTimeValue(objColumnData.DateTime);
					}
					else
					{
						ws.Cells[row, column++].Value = objColumnData.Value;
					}
				}
				row++;
			}
	
			// Sets top vertical alignment on every cell of the sheet.
			ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
			// AutoFitColumns can throw while measuring text. The error is only logged, the columns
			// keep their default widths and the export still goes on to Save.
			try
			{
				ws.Cells.AutoFitColumns();
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
			}
		}
		/// <summary>
		/// Follows the same flow as the models export, but for ExportSheetData rows, using a fixed
		/// twelve-column layout with header names taken from Resources.
		/// </summary>
		public async Task<(RPC.Result, ResultInfo)> RequestExportSheetsToExcelAsync(AppCommon app, AppCommon target, Context ctx,
			IProgressReporter pr, ExportSheetsToExcelPayload? arg, IAsyncEnumerable<ExportSheetsDataPack>? enumerable)
		{
			try
			{
				var fi = new FileInfo(arg!.TargetPath);
				if (fi.Exists)
				{
					fi.Delete();
					fi = new FileInfo(arg.TargetPath);
				}
				using var ep = new ExcelPackage(fi);

				var lstsSpan = new List<ExportSheetData>();
				var enumerator = enumerable!.GetAsyncEnumerator();
				await using (enumerator)
				{
					while (await enumerator.MoveNextAsync())
					{
						var current = enumerator.Current;
						lstsSpan.AddRange(current.SheetsData);
					}
				}
				
				Log.Write("Got payload: " + arg.TargetPath);

				// The same single-sheet or split rule as the models export applies, and split
				// sheets get the localised name plus a number in parentheses.
				if (lstsSpan.Count <= MaxLinesPerSheet)
				{
					FillSheets(lstsSpan, ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_Sheets));
				}
				else
				{
					// For example, 1,000,001 rows give (1,000,001 + 999,999) / 1,000,000 = 2
					// sheets, holding 1,000,000 rows and 1 row.
					var parts = (lstsSpan.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
					for (var i = 0; i < parts; i++)
					{
						var pp = lstsSpan.Skip(i*MaxLinesPerSheet).Take(MaxLinesPerSheet);
						FillSheets(pp, ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_Sheets + $" ({i+1})"));
					}
				}
				
				ep.Save();
				return (RPC.Result.Ok, ResultInfo.Ok);
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());

				return (RPC.Result.Ok, new ResultInfo(Result.Exception, null, e));
			}
		}
		/// <summary>
		/// Header cells 1 to 12 must stay in step with the value cells written for each row below.
		/// The bold range covers exactly those twelve columns.
		/// </summary>
		private void FillSheets(IEnumerable<ExportSheetData> lstsSpan, ExcelWorksheet ws)
		{
			// Формат заголовка
			ws.Cells[1, 1, 1, 12].Style.Font.Bold = true;

			ws.Cells[1, 1].Value = Resources.Export_ColumnName_LineNumber;
			ws.Cells[1, 2].Value = Resources.Export_ColumnName_SheetNumber;
			ws.Cells[1, 3].Value = Resources.Export_ColumnName_SheetName;
			ws.Cells[1, 4].Value = Resources.Export_ColumnName_CDE;
			ws.Cells[1, 5].Value = Resources.Export_ColumnName_LastSync;
			ws.Cells[1, 6].Value = Resources.Export_ColumnName_Author;
			ws.Cells[1, 7].Value = Resources.Export_ColumnName_Revision;
			ws.Cells[1, 8].Value = Resources.Export_ColumnName_SourceFileName;
			ws.Cells[1, 9].Value = Resources.Export_ColumnName_InternalId;
			ws.Cells[1, 10].Value = Resources.Export_ColumnName_TotalIssues;
			ws.Cells[1, 11].Value = Resources.Export_ColumnName_Tags;
			ws.Cells[1, 12].Value = Resources.Export_ColumnName_Hierarchy;

			// Data rows start under the header. Column 5, which holds LastSync, is the only column
			// given the date format.
			var row = 2;
			// дата и время
			ExcelExporter.ChangeFormatToDateTime(ws.Column(5));

			// Each item fills one row with all twelve columns, in input order.
			foreach (var sheetData in lstsSpan)
			{
				ws.Cells[row, 1].Value = sheetData.LineNumber;
				ws.Cells[row, 2].Value = sheetData.SheetNumber;
				ws.Cells[row, 3].Value = sheetData.SheetName;
				ws.Cells[row, 4].Value = sheetData.CDE;
				ws.Cells[row, 5].Value = ExcelExporter.GetDateTimeValue(sheetData.LastSync);
				ws.Cells[row, 6].Value = sheetData.Author;
				ws.Cells[row, 7].Value = sheetData.Revision;
				ws.Cells[row, 8].Value = sheetData.SourceFileName;
				ws.Cells[row, 9].Value = sheetData.InternalId;
				ws.Cells[row, 10].Value = sheetData.TotalIssues;
				ws.Cells[row, 11].Value = sheetData.Tags;
				ws.Cells[row, 12].Value = sheetData.Hierarchy;

				row++;
			}

			ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
			// As in FillModels, a failed auto-fit is logged and otherwise ignored.
			try
			{
				ws.Cells.AutoFitColumns();
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
			}
		}
		
		/// <summary>
		/// Checks the login, then builds the project parameters from the flat license fields of
		/// UploadArgs. It opens the local project found at arg.folder, selects its viewer revision
		/// and uploads it.
		/// </summary>
		public async Task<(RPC.Result, ResultInfo)> UploadAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, UploadArgs arg)
		{
			// Without a logged-in user nothing is opened, and the call returns result code -9 with
			// the text shown.
			if (!UserInfo.IsLogin)
			{
				SLog.Write("UploaderUpload. Not Restored ticket");
				return (RPC.Result.Ok, new ResultInfo((Result)(-9), "Not Restored ticket", null));
			}

			try
			{
				ResultInfo res;
				// lic_role is cast directly to UserInfo.UserRole, so its integer value has to
				// match that enum.
				var project_key = new RevisionControl.CreateProjectParams()
				{
					name = arg.name,
					license = new UserInfo.License()
					{
						id = arg.lic_id,
						name = arg.lic_name,
						role = (UserInfo.UserRole) arg.lic_role,
						region = arg.lic_region,
						frozen = arg.lic_frozen,
						clashAutomation = arg.lic_clashAutomation,
						allowClashBCFExport = arg.lic_allowClashBCFExport,
						isWorkflowEnabled = arg.lic_isWorkflowEnabled,
					},
					is_cloud = arg.is_cloud,
					shared_location_path = arg.shared_location_path,
				};
				// The reference has no bucket and no shared location path here, so the project is
				// found only by the file path built from arg.folder.
				var prj = RevisionControl.OpenProject(new ProjectReference(null, ProjectReference.MakeFilePath(arg.folder), null), false);
				
				// This call runs before UploadProjectAsync, which receives the project in that
				// state.
				prj.Prj4_selectViewerRevision();
				
				Project? res_prj;
				(res, res_prj) = await RevisionControl.UploadProjectAsync(ctx, pr, project_key, prj);
				// If the upload returns a project, that handle is disposed; otherwise the project
				// opened above is disposed.
				if (res_prj != null)
				{
					res_prj.Dispose();
				}
				else
				{
					prj.Dispose();
				}
				// res carries the upload outcome, and the transport result is Ok either way.
				return (RPC.Result.Ok, res);
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				return (RPC.Result.Ok, new ResultInfo(Result.Exception, null, e));
			}
		}

		/// <summary>
		/// Syncs the project given by bucket, folder and shared location path to arg.revision and
		/// arg.commit. It reports the bucket back and, when the sync returns a previous project,
		/// that project's license and folder details.
		/// </summary>
		public async Task<(RPC.Result, SyncResult?)> SyncAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, SyncArgs arg)
		{
			// The login check mirrors UploadAsync, but the -9 result is wrapped in a SyncResult.
			if (!UserInfo.IsLogin)
			{
				SLog.Write("UploaderSync. Not Restored ticket");
				return (RPC.Result.Ok, new SyncResult
				{
					resInfo = new ResultInfo((Result) (-9), "Not Restored ticket", null)
				});
			}

			try
			{
				// Unlike the upload, this reference includes both the bucket and the shared
				// location path.
				var prj_ref = new ProjectReference(arg.bucket, ProjectReference.MakeFilePath(arg.folder), arg.shared_location_path);
				// ConfigureAwait(false) lets the rest of the method continue on any thread. Only
				// local objects are touched after the await.
				var (res, old_prj, _) = await RevisionControl.SyncAsync(ctx, pr, null, prj_ref, arg.revision, arg.commit, true).ConfigureAwait(false);

				var sync_res = new SyncResult
				{
					resInfo = res,
					bucket = arg.bucket
				};
				// Params can be null even when a project came back, so license fields are copied
				// only when both are present. license_role is stored as its integer value.
				if (old_prj?.Params != null)
				{
					sync_res.license_id = old_prj.Params.license_id;
					sync_res.license_role = (int)old_prj.Params.license_role;
				}
				// Folder and shared path are read before Dispose releases the project handle.
				if (old_prj != null)
				{
					sync_res.folder = old_prj.GetProjectReference().FolderName;
					sync_res.shared_location_path = old_prj.GetProjectReference().LocalStoragePath;
					old_prj.Dispose();
				}

				// SyncResult always carries the bucket from the request, even when no project came
				// back.
				return (RPC.Result.Ok, sync_res);
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				return (RPC.Result.Ok, new SyncResult
				{
					resInfo = new ResultInfo(Result.Exception, null, e)
				});
			}
		}

		/// <summary>
		/// Does its work synchronously and returns an already completed Task. It opens the marker
		/// cache for the project, picks and sorts the markers and resolves user names. It then
		/// writes human-readable sheets, raw-data sheets and one info sheet, in that order.
		/// </summary>
		public Task<(RPC.Result, ResultInfo)> ExportToExcelAsync(AppCommon app, AppCommon target, Context ctx, IProgressReporter pr, ExportToExcelArgs arg)
		{
			// Declared outside the try so that finally can close the cache project on every path.
			MarkerAPI.Cache cache = null;
			try
			{
				var prj_ref = new ProjectReference(arg.bucket, ProjectReference.MakeFilePath(arg.folder), null);
				cache = new MarkerAPI.Cache();
				cache.OpenProject(prj_ref, null, false, false);

				var lst = new List<SMarker>();
				// A non-empty guid list selects only those markers, and a guid with no marker in
				// the cache is skipped. A malformed guid string makes the Guid constructor throw
				// FormatException, which ends the export in the catch.
				if (arg.marker_guids is { Count: > 0 })
				{
					foreach (var s in arg.marker_guids)
					{
						var marker = cache.Get(new Guid(s), 0);
						if (marker != null)
						{
							lst.Add(marker);
						}
					}
				}
				else // export all issues
				{
					// When there is no guid list, or it is empty, every marker returned by
					// cache.All(true) is exported.
					foreach (var marker in cache.All(true))
					{
						lst.Add(marker);
					}
				}

				// Orders by id, then by title for equal ids. For example, ids 7, 3, 7 with titles
				// B, A, A come out as 3/A, 7/A, 7/B.
				lst.Sort((x, y) =>
				{
					var res = x.id - y.id;
					if (res == 0) res = string.Compare(x.title, y.title);
					return res;
				});

				var teamUsers = cache.teamLoad();
				// Maps each team member's e-mail to the member. Dictionary.Add throws on a
				// repeated e-mail, and the catch then ends the export.
				var users = new Dictionary<string, Project.TeamUser>();
				foreach (var user in teamUsers)
				{
					users.Add(user.EMail, user);
				}
				// Returns the member's full name for a known e-mail and the e-mail itself for an
				// unknown one. Null or empty input gives an empty string.
				var userName = (string email) =>
				{
					if (!string.IsNullOrEmpty(email))
					{
						return users.TryGetValue(email, out var user) ? user.FullName : email;
					}
					return string.Empty;
				};

				Utils.EnsureDirectory(arg.path);
				var fi = new FileInfo(arg.path);
				// As in the other exports, a fresh FileInfo after Delete makes the package start
				// an empty workbook.
				if (fi.Exists)
				{
					fi.Delete();
					fi = new FileInfo(arg.path);
				}
				using var ep = new ExcelPackage(fi);

				// The offset context and bind3D of this project provide the world coordinates for
				// the camera and issue position columns. The using declaration disposes the
				// project when the method exits.
				using var revisionControlProject = RevisionControl.OpenProject(prj_ref, true);
				var projectOffset = revisionControlProject!.GetProjectOffset();
				// row serves as the hyperlink counter. It starts at zero and is passed by ref
				// through every fill call, so SetHyperLink counts links across the whole workbook
				// and not per sheet.
				var row = 0;
				
				// The named style has to exist before any SetHyperLink call, because that method
				// assigns StyleName HyperLink to linked cells.
				var hyperLinkRefStyle = ep.Workbook.Styles.CreateNamedStyle("HyperLink");
				hyperLinkRefStyle.Style.Font.UnderLine = true;
				hyperLinkRefStyle.Style.Font.Color.SetColor(System.Drawing.Color.Blue);

				// Both the human-readable group and the raw-data group get the same blocks of
				// markers. With more than MaxLinesPerSheet markers, each group becomes a set of
				// numbered sheets.
				if (lst.Count <= MaxLinesPerSheet)
				{
					FillHumanReadable(lst, ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_HumanReadable),
						userName, cache, revisionControlProject, projectOffset, ref row);
				}
				else
				{
					// For example, 1,000,001 markers give two sheets per group, holding 1,000,000
					// markers and 1 marker.
					var parts = (lst.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
					for (var i = 0; i < parts; i++)
					{
						var pp = lst.Skip(i*MaxLinesPerSheet).Take(MaxLinesPerSheet);
						FillHumanReadable(pp, ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_HumanReadable + $" ({i+1})"),
							userName, cache, revisionControlProject, projectOffset, ref row);
					}
				}
				
				if (lst.Count <= MaxLinesPerSheet)
				{
					FillRawData(lst, ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_RawData),
						userName, cache, revisionControlProject, projectOffset, ref row);
				}
				else
				{
					var parts = (lst.Count + MaxLinesPerSheet - 1) / MaxLinesPerSheet;
					for (var i = 0; i < parts; i++)
					{
						var pp = lst.Skip(i*MaxLinesPerSheet).Take(MaxLinesPerSheet);
						FillRawData(pp, ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_RawData + $" ({i+1})"),
							userName, cache, revisionControlProject, projectOffset, ref row);
					}
				}

				// Added last, so it is the final worksheet. It records who exported the file,
				// when, and for which project.
				var infoSheet = ep.Workbook.Worksheets.Add(Resources.Export_WorksheetName_Info);
				{
					// Bold covers the title row and the three label cells in column 1, rows 3 to
					// 5.
					infoSheet.Cells[1, 1, 1, 2].Style.Font.Bold = true;
					infoSheet.Cells[3, 1, 5, 1].Style.Font.Bold = true;

					infoSheet.Cells[1, 2].Value = Resources.Export_ColumnName_EvvirelExportToExcel;
					infoSheet.Cells[3, 1].Value = Resources.Export_ColumnName_Issues_Author;
					infoSheet.Cells[4, 1].Value = Resources.Export_ColumnName_Exported;
					infoSheet.Cells[5, 1].Value = Resources.Export_ColumnName_Project;

					// Shows the current user's full name followed by the e-mail in parentheses.
					infoSheet.Cells[3, 2].Value = $"{UserInfo.CurrentUser.FullName} ({UserInfo.CurrentUserEMail})";
					ExcelExporter.ChangeFormatToDateTime(infoSheet.Column(2));
					// DateTime.Now is local time, shown with the date format just applied to
					// column 2.
					infoSheet.Cells[4, 2].Value = ExcelExporter.GetDateTimeValue(DateTime.Now);
					// The bucket is added in parentheses only when one is given.
					if (string.IsNullOrEmpty(arg.bucket))
					{
						infoSheet.Cells[5, 2].Value = $"{arg.title}";

					}
					else
					{
						infoSheet.Cells[5, 2].Value =  $"{arg.title} ({arg.bucket})";
					}
				}

				// Minimum widths of 20 and 50 are passed to AutoFit for the label and value
				// columns.
				infoSheet.Column(1).AutoFit(20.0);
				infoSheet.Column(2).AutoFit(50.0);

				ep.Save();

				return Task.FromResult<(RPC.Result, ResultInfo)>((RPC.Result.Ok, ResultInfo.Ok));
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
				// The failure is logged and returned in ResultInfo, and the Task is still
				// completed with transport result Ok.
				return Task.FromResult<(RPC.Result, ResultInfo)>((RPC.Result.Ok, new ResultInfo(Result.Exception, null, e)));
			}
			finally
			{
				// Runs on success and on failure. cache is null only when the failure happened
				// before the cache was created.
				cache?.CloseProject();
			}
		}
		/// <summary>
		/// Writes one header row and, for each marker, one main row followed by outline rows for
		/// each comment that gets displayed. row therefore advances by one plus the number of
		/// written comments. Columns 8 to 10 hold comment data on those sub-rows and are grouped at
		/// outline level 1.
		/// </summary>
		private void FillHumanReadable(IEnumerable<SMarker> lst, ExcelWorksheet ws, Func<string, string> userName,
			MarkerAPI.Cache cache, Project project, ProjectOffsetContext projectOffset, ref int counterHyperLinks)
		{
			// Receives TryGetIssuePosition's out value, and its value is written only when that
			// call succeeds.
			Vector3 issuePosition = default;

			// Bold covers the 35 header columns written below, so adding a column means widening
			// this range.
			ws.Cells[1, 1, 1, 35].Style.Font.Bold = true;
			ws.Column(8).OutlineLevel = 1;
			ws.Column(9).OutlineLevel = 1;
			ws.Column(10).OutlineLevel = 1; // дата и время

			ws.Cells[1, 1].Value = Resources.Export_ColumnName_ID;
			ws.Cells[1, 2].Value = Resources.Export_ColumnName_Snapshot;
			ws.Cells[1, 3].Value = Resources.Export_ColumnName_Created;
			ws.Cells[1, 4].Value = Resources.Export_ColumnName_Status;
			ws.Cells[1, 5].Value = Resources.Export_ColumnName_Priority;
			ws.Cells[1, 6].Value = Resources.Export_ColumnName_Title;
			ws.Cells[1, 7].Value = Resources.Export_ColumnName_Issues_Assignee;
			ws.Cells[1, 8].Value = Resources.Export_ColumnName_Comment;
			ws.Cells[1, 9].Value = Resources.Export_ColumnName_CommentReporter;
			ws.Cells[1, 10].Value = Resources.Export_ColumnName_CommentDate;

			ws.Cells[1, 11].Value = Resources.Export_ColumnName_Issues_Deadline;
			ws.Cells[1, 12].Value = Resources.Export_ColumnName_Reporter;
			ws.Cells[1, 13].Value = Resources.Export_ColumnName_Watchers;
			ws.Cells[1, 14].Value = Resources.Export_ColumnName_Issues_Tags;

			ws.Cells[1, 15].Value = Resources.Export_ColumnName_StampAbbreviation;
			ws.Cells[1, 16].Value = Resources.Export_ColumnName_StampCategory;
			ws.Cells[1, 17].Value = Resources.Export_ColumnName_GUID;
			ws.Cells[1, 18].Value = Resources.Export_ColumnName_ClosedDate;
			ws.Cells[1, 19].Value = Resources.Export_ColumnName_ProcoreLink;
			
			ws.Cells[1, 20].Value = Resources.Export_ColumnName_Level;
			ws.Cells[1, 21].Value = Resources.Export_ColumnName_GridLocation;
			ws.Cells[1, 22].Value = Resources.Export_ColumnName_Room;
			ws.Cells[1, 23].Value = Resources.Export_ColumnName_Space;
			ws.Cells[1, 24].Value = Resources.Export_ColumnName_Area;
			ws.Cells[1, 25].Value = Resources.Export_ColumnName_Zone;

			ws.Cells[1, 26].Value = Resources.Export_ColumnName_StampTitle;
			ws.Cells[1, 27].Value = Resources.Export_ColumnName_CreatedFrom;
			
			ws.Cells[1, 28].Value = Resources.Export_ColumnName_CameraPositionByMetre;
			ws.Cells[1, 29].Value = Resources.Export_ColumnName_CameraPositionByFeet;
			
			ws.Cells[1, 30].Value = Resources.Export_ColumnName_CoordinatesByMetre;
			ws.Cells[1, 31].Value = Resources.Export_ColumnName_CoordinatesByFeet;

			ws.Cells[1, 32].Value = Resources.Export_ColumnName_Type;
			ws.Cells[1, 33].Value = Resources.Export_ColumnName_StatusCategory;
			ws.Cells[1, 34].Value = Resources.Export_ColumnName_RFIStatus;
			ws.Cells[1, 35].Value = Resources.Export_ColumnName_LinkedRFI;
			
			// Created and comment dates use the full date format; deadline and closed date use the
			// short one.
			var row = 2;
			ExcelExporter.ChangeFormatToDateTime(ws.Column(3));
			ExcelExporter.ChangeFormatToDateTime(ws.Column(10));
			ExcelExporter.ChangeFormatToShortDateTime(ws.Column(11));
			ExcelExporter.ChangeFormatToShortDateTime(ws.Column(18));

			foreach (var marker in lst)
			{
				ws.Cells[row, 1].Value = marker.id;

				var set_hyper_link = false;
				// The last ORIGINAL_MARKUP comment wins, because the loop keeps overwriting. When
				// one exists it decides the Snapshot cell even without a link, and marker.snapshot
				// is then not consulted.
				SMarker.Comment? originalMarkupComment = null;
				foreach (var comment in marker.comments)
				{
					if (comment.type == SMarker.Comment.CommentType.ORIGINAL_MARKUP)
					{
						originalMarkupComment = comment;
					}
				}
				if (originalMarkupComment != null)
				{
					if (!string.IsNullOrEmpty(originalMarkupComment.links.original))
					{
						try
						{
							// Below the hyperlink limit, a link that cannot become a Uri throws
							// after the cell text is set. The empty catch leaves that text in
							// place and the counter unchanged.
							SetHyperLink(ws.Cells[row, 2], "Snapshot", originalMarkupComment.links.original, ref counterHyperLinks);
						}
						catch
						{
						}
					}
					else
					{
						ws.Cells[row, 2].Value = "Snapshot";
					}
					set_hyper_link = true;
				}

				if (!set_hyper_link)
				{
					// Used only when no ORIGINAL_MARKUP comment exists. A snapshot without a link
					// still shows the word Snapshot as plain text.
					var snapshot = marker.snapshot;
					if (snapshot != null)
					{
						if (!string.IsNullOrEmpty(snapshot.links.original))
						{
							try
							{
								SetHyperLink(ws.Cells[row, 2], "Snapshot", snapshot.links.original, ref counterHyperLinks);
							}
							catch
							{
							}
						}
						else
						{
							ws.Cells[row, 2].Value = "Snapshot";
						}
					}
				}

				// дата и время
				ws.Cells[row, 3].Value = ExcelExporter.GetDateTimeValue(marker.created);

				// Status and status category are filled only when the marker has a custom status
				// guid, which is parsed and looked up in cache.Custom.
				if (!string.IsNullOrEmpty(marker.custom_status_guid))
				{
					var status = cache.Custom.StatusByGuid[new Guid(marker.custom_status_guid)];

					PrintCustomStatus(ws.Cells[row, 4], status);
					ws.Cells[row, 33].Value = strStatusCategory(status.Category);
				}

				ws.Cells[row, 5].Value = marker.priority.ToString();
				ws.Cells[row, 6].Value = marker.title;
				// Assignee e-mails are turned into full names by the userName lookup.
				ws.Cells[row, 7].Value = userName(marker.assigned);

				// сроки
				ws.Cells[row, 11].Value = marker.deadline == DateTime.MinValue ? "Not set" : ExcelExporter.GetDateTimeValue(marker.deadline);

				ws.Cells[row, 12].Value = userName(marker.reporter);
				// Each watcher e-mail becomes a name, and toString joins them and drops empty
				// entries.
				if (marker.watchers != null && marker.watchers.Count > 0)
				{
					var letter = new List<string>(marker.watchers.Count);
					foreach (var watcher in marker.watchers)
					{
						letter.Add(userName(watcher));
					}
					ws.Cells[row, 13].Value = toString(letter);
				}

				if (marker.tags != null && marker.tags.Count > 0)
				{
					ws.Cells[row, 14].Value = toString(marker.tags);
				}

				// Category and title are both looked up from the stamp abbreviation, and either
				// lookup gives an empty string when no preset matches.
				if (!string.IsNullOrEmpty(marker.stamp_abbr))
				{
					ws.Cells[row, 15].Value = marker.stamp_abbr;
					ws.Cells[row, 16].Value = findStampCategoryByAbbr(cache, marker.stamp_abbr);
					ws.Cells[row, 26].Value = findStampTitleByAbbr(cache, marker.stamp_abbr);
				}
				
				ws.Cells[row, 17].Value = userName(marker.guid);

				// The status time is used as the closed date only for CLOSED markers. Every other
				// status writes DateTime.MinValue through GetDateTimeValue.
				var lastStatus = DateTime.MinValue;
				if (marker.status == SMarker.StatusEnum.CLOSED)
				{
					lastStatus = marker.t_status;
				}
				ws.Cells[row, 18].Value = ExcelExporter.GetDateTimeValue(lastStatus);

				// The RFI link serves as both the shown text and the link target, and a failed
				// link is swallowed like the snapshot links.
				if (marker.procore?.RFILink is { Length: >0 })
				{
					try
					{
						SetHyperLink(ws.Cells[row, 19], marker.procore.RFILink, marker.procore.RFILink, ref counterHyperLinks);
					}
					catch
					{
					}
				    
				}

				// Место
				if (marker.clash is { } clash)
				{
					// clash
					if (clash.items is {} clashItems)
					{
						// Only one location source is used per marker: clash first, then rclash,
						// then prop. For clash items, each item adds its level and a grid1:grid2
						// pair. toString32000 then drops repeats, so several items on one level
						// show that level once.
						var levels = new List<string>(clashItems.Count);
						var locations = new List<string>(clashItems.Count);
						foreach (var item in clashItems)
						{
							levels.Add(item.level);
							locations.Add($"{item.grid1}:{item.grid2}");
						}
						ws.Cells[row, 20].Value = toString32000(levels);
						ws.Cells[row, 21].Value = toString32000(locations);
					}
				}
				else if (marker.rclash is { } rclash)
				{
					// rclash
					if (rclash.items is { } rclashItems)
					{
						// For rclash items, empty fields are skipped per item, and a grid pair is
						// added only when ClosestGrid is present.
						var levels = new List<string>(rclashItems.Count);
						var locations = new List<string>(rclashItems.Count);
						var rooms = new List<string>(rclashItems.Count);
						var spaces = new List<string>(rclashItems.Count);
						var areas = new List<string>(rclashItems.Count);
						var zones = new List<string>(rclashItems.Count);
						foreach (var item in rclashItems)
						{
							if (!string.IsNullOrEmpty(item.Level))
							{
								levels.Add(item.Level);
							}

							if (item.ClosestGrid is { } grid)
							{
								locations.Add($"{grid.GridPair.ItemA}:{grid.GridPair.ItemB}");
							}
							if (!string.IsNullOrEmpty(item.Room))
							{
								rooms.Add(item.Room);
							}
							if (!string.IsNullOrEmpty(item.Space))
							{
								spaces.Add(item.Space);
							}
							if (!string.IsNullOrEmpty(item.Area))
							{
								areas.Add(item.Area);
							}
							if (!string.IsNullOrEmpty(item.Zone))
							{
								zones.Add(item.Zone);
							}
						}
						ws.Cells[row, 20].Value = toString32000(levels);
						ws.Cells[row, 21].Value = toString32000(locations);
						ws.Cells[row, 22].Value = toString32000(rooms);
						ws.Cells[row, 23].Value = toString32000(spaces);
						ws.Cells[row, 24].Value = toString32000(areas);
						ws.Cells[row, 25].Value = toString32000(zones);
					}
				}
				else if (marker.prop is { } prop)
				{
					// prop
					if (!string.IsNullOrEmpty(prop.Level))
					{
						// prop describes a single location, so its fields are written directly
						// without joining.
						ws.Cells[row, 20].Value = prop.Level;
					}
					if (prop.ClosestGrid is { } grid)
					{
						ws.Cells[row, 21].Value = $"{grid.GridPair.ItemA}:{grid.GridPair.ItemB}";
					}
					if (!string.IsNullOrEmpty(prop.Room))
					{
						ws.Cells[row, 22].Value = prop.Room;
					}
					if (!string.IsNullOrEmpty(prop.Space))
					{
						ws.Cells[row, 23].Value = prop.Space;
					}
					if (!string.IsNullOrEmpty(prop.Area))
					{
						ws.Cells[row, 24].Value = prop.Area;
					}
					if (!string.IsNullOrEmpty(prop.Zone))
					{
						ws.Cells[row, 25].Value = prop.Zone;
					}
				}

				// Column 27 is filled for every marker, whatever its location source.
				ws.Cells[row, 27].Value = SMarkersHelper.GetIdentificationType(marker);

				if (marker.camera != null && project != null)
				{
					// The camera position is converted from viewer to world coordinates. Both
					// position columns need a camera and a project, and the issue coordinates also
					// need TryGetIssuePosition to succeed.
					var positionInWorldCoordinates = project.bind3D.ConvertViewerToWorld(marker.camera.position);
					ws.Cells[row, 28].Value = positionInWorldCoordinates.ToBCF() * MetersPerFoot;
					ws.Cells[row, 29].Value = positionInWorldCoordinates.ToBCF();
					if (projectOffset.TryGetIssuePosition(marker, out issuePosition))
					{
						ws.Cells[row, 30].Value = issuePosition.ToBCF() * MetersPerFoot;
						ws.Cells[row, 31].Value = issuePosition.ToBCF();
					}
				}

				if (!string.IsNullOrEmpty(marker.custom_type_guid))
				{
					// The type name comes from cache.Custom and is written only when a custom type
					// guid is set.
					CustomType type = cache.Custom.TypeByGuid[new Guid(marker.custom_type_guid)];
					ws.Cells[row, 32].Value = type.Name;
				}
				
				ws.Cells[row, 34].Value = strRFIStatus(marker);
				ws.Cells[row, 35].Value = strLinkedRFI(marker);
				// Moves past the main row, so comment rows start directly under it.
				row++;

				// Stays true until a comment row has been written. The first written
				// ORIGINAL_MARKUP row is therefore labelled Original Markup, and later ones Markup
				// changed.
				var firstComment = true;
				foreach (var comment in marker.comments)
				{
					// When set to true, this comment gets no row: row is not advanced, and the
					// next comment writes into the same row.
					var need_next_line = false;
					switch (comment.type)
					{
						// FILE shows the file name and ORIGINAL_MARKUP shows a markup label.
						// Either one becomes a link when links.original is set.
						case SMarker.Comment.CommentType.FILE:
						case SMarker.Comment.CommentType.ORIGINAL_MARKUP:
							{
								var value = string.Empty;
								if (comment.type == SMarker.Comment.CommentType.ORIGINAL_MARKUP)
								{
									value = firstComment ? "Original Markup" : "Markup changed";
								}
								else
								{
									value = comment.filename;
								}
								if (!string.IsNullOrEmpty(comment.links.original))
								{
									try
									{
										SetHyperLink(ws.Cells[row, 8], value, comment.links.original, ref counterHyperLinks);
									}
									catch
									{
									}
								}
								else
								{
									ws.Cells[row, 8].Value = value;
								}
							}
							break;
						case SMarker.Comment.CommentType.MARKER_CHANGE:
							{
								// Change entries are not listed on this sheet; the raw-data sheet
								// reads them for its status dates.
								need_next_line = true;
							}
							break;
						case SMarker.Comment.CommentType.USER_COMMENT: // comment
							{
								// User comments show their text as plain content, with no link.
								ws.Cells[row, 8].Value = comment.text;
							}
							break;
						case SMarker.Comment.CommentType.USER_FILE: // user file
						case SMarker.Comment.CommentType.UNKNOWN: // unknown comment
						default:
							{
								// User files, unknown types and any other type are skipped in the
								// same way.
								need_next_line = true;
							}
							break;
					}

					if (!need_next_line)
					{
						// A written comment row also gets the reporter's name and the comment
						// date. It is then put at outline level 1 and collapsed under its marker
						// row.
						ws.Cells[row, 9].Value = userName(comment.reporter);

						ws.Cells[row, 10].Value = ExcelExporter.GetDateTimeValue(comment.created);
						ws.Row(row).OutlineLevel = 1;
						ws.Row(row).Collapsed = true;

						row++;
						firstComment = false;
					}
				}
			}

			// Включим перенос по словам для комментария
			ws.Column(6).Style.WrapText = true;
			// Wrapping is also turned on for the comment, watchers and tags columns, which can
			// hold long joined text.
			ws.Column(8).Style.WrapText = true;
			ws.Column(13).Style.WrapText = true;
			ws.Column(14).Style.WrapText = true;

			ws.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
			try
			{
				// A failed auto-fit is logged and otherwise ignored, and the explicit widths below
				// are still applied.
				ws.Cells.AutoFitColumns();
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
			}
			// These columns are fitted again with minimum widths after the general auto-fit, so
			// the long text columns stay at least that wide.
			ws.Column(6).AutoFit(40.0);
			ws.Column(8).AutoFit(40.0);
			ws.Column(13).AutoFit(50.0);
			ws.Column(14).AutoFit(20.0);
			ws.Column(17).AutoFit(40.0);

			// Freezes everything above row 2, which keeps the header row in view while scrolling.
			ws.View.FreezePanes(2, 1);
		}
		/// <summary>
		/// Writes one 52-column row per marker, with no comment sub-rows. Comments are summarised
		/// instead as last-status dates, a count and the last user comment. Location and element
		/// data come from clash, rclash or prop and the selections, in that order of precedence.
		/// </summary>
		private void FillRawData(IEnumerable<SMarker> lst, ExcelWorksheet ws, Func<string, string> userName,
			MarkerAPI.Cache cache, Project project, ProjectOffsetContext projectOffset, ref int counterHyperLinks)
		{
			Vector3 issuePosition = default;

			// Bold covers the 52 header columns written below.
			ws.Cells[1, 1, 1, 52].Style.Font.Bold = true;
			ws.Cells[1, 1].Value = Resources.Export_ColumnName_GUID;
			ws.Cells[1, 2].Value = Resources.Export_ColumnName_ID;
			ws.Cells[1, 3].Value = Resources.Export_ColumnName_Snapshot;
			ws.Cells[1, 4].Value = Resources.Export_ColumnName_Created;
			ws.Cells[1, 5].Value = Resources.Export_ColumnName_Status;
			ws.Cells[1, 6].Value = Resources.Export_ColumnName_Priority;
			ws.Cells[1, 7].Value = Resources.Export_ColumnName_Title;
			ws.Cells[1, 8].Value = Resources.Export_ColumnName_Issues_Assignee;
			ws.Cells[1, 9].Value = Resources.Export_ColumnName_Reporter;
			ws.Cells[1, 10].Value = Resources.Export_ColumnName_Issues_Deadline;
			ws.Cells[1, 11].Value = Resources.Export_ColumnName_Watchers;
			ws.Cells[1, 12].Value = Resources.Export_ColumnName_Issues_Tags;

			ws.Cells[1, 13].Value = Resources.Export_ColumnName_StampAbbreviation;
			ws.Cells[1, 14].Value = Resources.Export_ColumnName_StampCategory;
			ws.Cells[1, 15].Value = Resources.Export_ColumnName_Public;
			ws.Cells[1, 16].Value = Resources.Export_ColumnName_LastUpdated;
			        
			ws.Cells[1, 17].Value = Resources.Export_ColumnName_LastInProgress;
			ws.Cells[1, 18].Value = Resources.Export_ColumnName_LastSolved;
			ws.Cells[1, 19].Value = Resources.Export_ColumnName_LastClosed;
			ws.Cells[1, 20].Value = Resources.Export_ColumnName_LastComment;
			ws.Cells[1, 21].Value = Resources.Export_ColumnName_NumberOfComments;
			ws.Cells[1, 22].Value = Resources.Export_ColumnName_Camera;
			ws.Cells[1, 23].Value = Resources.Export_ColumnName_Sheet;
			ws.Cells[1, 24].Value = Resources.Export_ColumnName_ClashGUID;
			ws.Cells[1, 25].Value = Resources.Export_ColumnName_Issues_ClashName;
			ws.Cells[1, 26].Value = Resources.Export_ColumnName_ClashTest;
			ws.Cells[1, 27].Value = Resources.Export_ColumnName_ClashGroup;
			ws.Cells[1, 28].Value = Resources.Export_ColumnName_Discipline;
			ws.Cells[1, 29].Value = Resources.Export_ColumnName_Category;
			ws.Cells[1, 30].Value = Resources.Export_ColumnName_Level;
			ws.Cells[1, 31].Value = Resources.Export_ColumnName_SourceFile;
			ws.Cells[1, 32].Value = Resources.Export_ColumnName_GridLocation;
			ws.Cells[1, 33].Value = Resources.Export_ColumnName_Distance;
			ws.Cells[1, 34].Value = Resources.Export_ColumnName_ElementIDs;
			ws.Cells[1, 35].Value = Resources.Export_ColumnName_Selection;
			ws.Cells[1, 36].Value = Resources.Export_ColumnName_AuthoringSelection;
			ws.Cells[1, 37].Value = Resources.Export_ColumnName_ClosedDate;

			ws.Cells[1, 38].Value = Resources.Export_ColumnName_ProcoreLink;
			
			ws.Cells[1, 39].Value = Resources.Export_ColumnName_Room;
			ws.Cells[1, 40].Value = Resources.Export_ColumnName_Space;
			ws.Cells[1, 41].Value = Resources.Export_ColumnName_Area;
			ws.Cells[1, 42].Value = Resources.Export_ColumnName_Zone;
			ws.Cells[1, 43].Value = Resources.Export_ColumnName_StampTitle;
			ws.Cells[1, 44].Value = Resources.Export_ColumnName_CreatedFrom;
			ws.Cells[1, 45].Value = Resources.Export_ColumnName_CameraPositionByMetre;
			ws.Cells[1, 46].Value = Resources.Export_ColumnName_CameraPositionByFeet;
			
			ws.Cells[1, 47].Value = Resources.Export_ColumnName_CoordinatesByMetre;
			ws.Cells[1, 48].Value = Resources.Export_ColumnName_CoordinatesByFeet;
			
			ws.Cells[1, 49].Value = Resources.Export_ColumnName_Type;
			ws.Cells[1, 50].Value = Resources.Export_ColumnName_StatusCategory;
			ws.Cells[1, 51].Value = Resources.Export_ColumnName_RFIStatus;
			ws.Cells[1, 52].Value = Resources.Export_ColumnName_LinkedRFI;
			
			var row = 2;
			
			// Created, last-updated, last-status and last-comment columns get the full date
			// format; deadline and closed date get the short one.
			ExcelExporter.ChangeFormatToDateTime(ws.Column(4));
			ExcelExporter.ChangeFormatToShortDateTime(ws.Column(10));
			ExcelExporter.ChangeFormatToDateTime(ws.Column(16));
			ExcelExporter.ChangeFormatToDateTime(ws.Column(17));
			ExcelExporter.ChangeFormatToDateTime(ws.Column(18));
			ExcelExporter.ChangeFormatToDateTime(ws.Column(19));
			ExcelExporter.ChangeFormatToShortDateTime(ws.Column(37));
		    ExcelExporter.ChangeFormatToDateTime(ws.Column(20));
		    
			foreach (var marker in lst)
			{
				ws.Cells[row, 1].Value = marker.guid;
				ws.Cells[row, 2].Value = marker.id;
				
				var set_hyper_link = false;
				// Uses the same Snapshot rule as the human-readable sheet, written to column 3.
				SMarker.Comment originalMarkupComment = null;
				foreach (SMarker.Comment comment in marker.comments)
				{
					if (comment.type == SMarker.Comment.CommentType.ORIGINAL_MARKUP)
					{
						originalMarkupComment = comment;
					}
				}
				if(originalMarkupComment != null)
				{
					if (!string.IsNullOrEmpty(originalMarkupComment.links.original))
					{
						try
						{
							SetHyperLink(ws.Cells[row, 3], "Snapshot", originalMarkupComment.links.original, ref counterHyperLinks);
						}
						catch
						{
						}
					}
					else
					{
						ws.Cells[row, 3].Value = "Snapshot";
					}
					set_hyper_link = true;
				}

				if (!set_hyper_link)
				{
					var snapshot = marker.snapshot;
					if (snapshot != null)
					{
						if (!string.IsNullOrEmpty(snapshot.links.original))
						{
							try
							{
								SetHyperLink(ws.Cells[row, 3], "Snapshot", snapshot.links.original, ref counterHyperLinks);
							}
							catch
							{
							}
						}
						else
						{
							ws.Cells[row, 3].Value = "Snapshot";
						}
					}
				}
				
				// дата и время
				ws.Cells[row, 4].Value = ExcelExporter.GetDateTimeValue(marker.created);

				// The status cell gets the name and colours, and column 50 gets its category.
				if (!string.IsNullOrEmpty(marker.custom_status_guid))
				{
					var customStatusGuid = new Guid(marker.custom_status_guid);
					var status = cache.Custom.StatusByGuid[customStatusGuid];
					PrintCustomStatus(ws.Cells[row, 5], status);
					ws.Cells[row, 50].Value = strStatusCategory(status.Category);
				}
				ws.Cells[row, 6].Value = marker.priority.ToString();
				ws.Cells[row, 7].Value = marker.title;
				ws.Cells[row, 8].Value = userName(marker.assigned);
				ws.Cells[row, 9].Value = userName(marker.reporter);
				// A deadline equal to DateTime.MinValue is written as the text Not set instead of
				// a date.
				ws.Cells[row, 10].Value = marker.deadline == DateTime.MinValue ? "Not set" : ExcelExporter.GetDateTimeValue(marker.deadline);
				if (marker.watchers != null && marker.watchers.Count > 0)
				{
					var letter = new List<string>(marker.watchers.Count);
					foreach (var watcher in marker.watchers)
					{
						letter.Add(userName(watcher));
					}
					ws.Cells[row, 11].Value = toString(letter);
				}
				if (marker.tags != null && marker.tags.Count > 0)
				{
					ws.Cells[row, 12].Value = toString(marker.tags);
				}

				if (!string.IsNullOrEmpty(marker.stamp_abbr))
				{
					ws.Cells[row, 13].Value = marker.stamp_abbr;
					ws.Cells[row, 14].Value = findStampCategoryByAbbr(cache, marker.stamp_abbr);
					ws.Cells[row, 43].Value = findStampTitleByAbbr(cache, marker.stamp_abbr);
				}
				// Only VisibilityEnum.All counts as public. The strings true and false are
				// written, not booleans.
				ws.Cells[row, 15].Value = marker.visibility == SMarker.VisibilityEnum.All ? "true" : "false"; // public visibility
				// Last updated is the created time of the final comment in the list, and with no
				// comments it stays DateTime.MinValue.
				var last_updated = DateTime.MinValue;
				if (marker.comments.Count > 0)
				{
					last_updated = marker.comments[marker.comments.Count-1].created;
				}
				ws.Cells[row, 16].Value = ExcelExporter.GetDateTimeValue(last_updated);

				// сроки
				var lastInProgress = DateTime.MinValue;
				var lastSolved = DateTime.MinValue;
				var lastClosed = DateTime.MinValue;

				var comments_count = 0;
				// One pass fills the three last-status dates and the comment count. A comment
				// counts as a status change only when it is MARKER_CHANGE, has new_marker, and
				// includes the STATUS flag in its differences. A later change to the same status
				// overwrites the earlier date, so SOLVED, IN_PROGRESS, SOLVED leaves lastSolved at
				// the second SOLVED.
				foreach (var markerComment in marker.comments)
				{
					if (markerComment.type == SMarker.Comment.CommentType.MARKER_CHANGE &&
					    markerComment.new_marker != null &&
					    (markerComment.differences & SMarker.DifferenceEnum.STATUS) != 0)
					{
						// Any other new status leaves all three dates unchanged.
						switch (markerComment.new_marker.status)
						{
							case SMarker.StatusEnum.IN_PROGRESS:
							{
								lastInProgress = markerComment.created;
							}
							break;
							case SMarker.StatusEnum.SOLVED:
							{
								lastSolved = markerComment.created;
							}
							break;
							case SMarker.StatusEnum.CLOSED:
							{
								lastClosed = markerComment.created;
							}
							break;
						}
					}

					// comments count
					if (markerComment.type == SMarker.Comment.CommentType.USER_COMMENT ||
					    markerComment.type == SMarker.Comment.CommentType.FILE)
					{
						// Only user comments and files are counted; markup and change entries are
						// not.
						comments_count++;
					}
				}

				ws.Cells[row, 17].Value = ExcelExporter.GetDateTimeValue(lastInProgress);
				ws.Cells[row, 18].Value = ExcelExporter.GetDateTimeValue(lastSolved);
				ws.Cells[row, 19].Value = ExcelExporter.GetDateTimeValue(lastClosed);

				// Keeps the last USER_COMMENT in list order, which is written as [date] name
				// (e-mail): text.
				SMarker.Comment lastComment = null;
				foreach (SMarker.Comment markerComment in marker.comments)
				{
					if (markerComment.type == SMarker.Comment.CommentType.USER_COMMENT)
					{
						lastComment = markerComment;
					}
				}

				if (lastComment != null)
				{
					ws.Cells[row, 20].Value =
						$"[{ExcelExporter.GetDateTimeValue(lastComment.created)}] {userName(lastComment.reporter)} ({lastComment.reporter}): {lastComment.text}";
				}

				// The count is written as text, not as a number.
				ws.Cells[row, 21].Value = comments_count.ToString();
				// камера
				if (marker.camera != null)
				{
					// The full camera object is serialised with LitJson, independent of whether
					// the project is available.
					ws.Cells[row, 22].Value = LitJson.JsonMapper.ToJson(marker.camera);
					if (project != null)
					{
						var positionInWorldCoordinates = project.bind3D.ConvertViewerToWorld(marker.camera.position);
						ws.Cells[row, 45].Value = positionInWorldCoordinates.ToBCF() * MetersPerFoot;
						ws.Cells[row, 46].Value = positionInWorldCoordinates.ToBCF();
						if (projectOffset.TryGetIssuePosition(marker, out issuePosition))
						{
							ws.Cells[row, 47].Value = issuePosition.ToBCF() * MetersPerFoot;
							ws.Cells[row, 48].Value = issuePosition.ToBCF();
						}
					}
				}

				// лист
				if (marker.sheet != null)
				{
					var sheetGuid = marker.sheet.guid;
					// Prefers the project's full sheet name and falls back to number - name from
					// the marker; the guid in brackets is always added. For example, number A1,
					// name Plan and no match give A1 - Plan followed by the bracketed guid.
					ws.Cells[row, 23].Value = $"{project.GetSheet(sheetGuid,null)?.GetFullName() ?? $"{marker.sheet.number} - {marker.sheet.name}"} [{sheetGuid}]";
				}

				// конфликт #1
				if (marker.clash != null)
				{
					// clash, rclash and the prop-and-selection branch exclude each other, and only
					// the first one present fills the location and element columns.
					var clashItem = marker.clash;
					ws.Cells[row, 24].Value = clashItem.guid;
					ws.Cells[row, 25].Value = clashItem.name;
					ws.Cells[row, 26].Value = clashItem.test;
					ws.Cells[row, 27].Value = clashItem.group;
					if (clashItem.items != null)
					{
						// Lists that take both sides of each item are sized for two entries per
						// item.
						var disciplines = new List<string>(clashItem.items.Count * 2);
						var levels = new List<string>(clashItem.items.Count);
						var categories = new List<string>(clashItem.items.Count * 2);
						var srcs = new List<string>(clashItem.items.Count * 2);
						var locations = new List<string>(clashItem.items.Count);
						var distances = new List<string>(clashItem.items.Count);
						var authoringToolIds = new List<string>(clashItem.items.Count * 2);

						foreach (var item in clashItem.items)
						{
							// Disciplines are written as their integer enum values, two per item.
							disciplines.Add(((int)item.discipline0).ToString());
							disciplines.Add(((int)item.discipline1).ToString());
							categories.Add(item.category0);
							categories.Add(item.category1);
							levels.Add(item.level);
							srcs.Add(item.src0);
							srcs.Add(item.src1);
							locations.Add($"{item.grid1}:{item.grid2}");
							distances.Add(item.distance.ToString());
							if (!string.IsNullOrEmpty(item.authoring_tool_id0))
							{
								authoringToolIds.Add(item.authoring_tool_id0);
							}
							if (!string.IsNullOrEmpty(item.authoring_tool_id1))
							{
								authoringToolIds.Add(item.authoring_tool_id1);
							}
						}
						ws.Cells[row, 28].Value = toString32000(disciplines);
						ws.Cells[row, 29].Value = toString32000(categories);
						ws.Cells[row, 30].Value = toString32000(levels);
						ws.Cells[row, 31].Value = toString32000(srcs);
						ws.Cells[row, 32].Value = toString32000(locations);
						ws.Cells[row, 33].Value = toString32000(distances);
						// Authoring tool ids fall back to the marker's selections only when no
						// clash item had one.
						if (authoringToolIds.Count == 0 && marker.selections is {} selections)
						{
							foreach (var selection in selections)
							{
								if (!string.IsNullOrEmpty(selection.authoring_tool_id))
								{
									authoringToolIds.Add(selection.authoring_tool_id);
								}
							}
						}
						if (authoringToolIds.Count > 0)
						{
							ws.Cells[row, 34].Value = toString32000(authoringToolIds);
						}
					}
				}
				// конфликт #2
				else if (marker.rclash is { } rclash)
				{
					var rclashItem = rclash;
					// The rclash guid is written as a string, and the group column stays empty for
					// rclash.
					ws.Cells[row, 24].Value = rclashItem.GUID.ToString();
					ws.Cells[row, 25].Value = rclashItem.Name;
					ws.Cells[row, 26].Value = rclashItem.test;
					
					if (rclashItem.items is {} items)
					{
						var levels = new List<string>(items.Count);
						var srcs = new List<string>(items.Count * 2);
						var locations = new List<string>(items.Count);
						var rooms = new List<string>(items.Count);
						var spaces = new List<string>(items.Count);
						var areas = new List<string>(items.Count);
						var zones = new List<string>(items.Count);
						var elementIds = new List<string>(items.Count * 2);
						foreach (var item in items)
						{
							if (!string.IsNullOrEmpty(item.Level))
							{
								levels.Add(item.Level);
							}
							srcs.Add(item.SrcA);
							srcs.Add(item.SrcB);
							if (item.ClosestGrid is { } grid)
							{
								locations.Add($"{grid.GridPair.ItemA}:{grid.GridPair.ItemB}");
							}
							if (!string.IsNullOrEmpty(item.Room))
							{
								rooms.Add(item.Room);
							}
							if (!string.IsNullOrEmpty(item.Space))
							{
								spaces.Add(item.Space);
							}
							if (!string.IsNullOrEmpty(item.Area))
							{
								areas.Add(item.Area);
							}
							if (!string.IsNullOrEmpty(item.Zone))
							{
								zones.Add(item.Zone);
							}
							// Bit value 64 of state decides which ids form each element pair: the
							// firstObject ids when it is set, the geometry ids otherwise. Both
							// sides are written as sceneBindUniqueId:id with long casts.
							if ((item.state & 64) != 0)
							{
								elementIds.Add($"{(long)item.sceneBindUniqueIdA}:{(long)item.firstObjectA_evvirel_id}");
								elementIds.Add($"{(long)item.sceneBindUniqueIdB}:{(long)item.firstObjectB_evvirel_id}");
							}
							else
							{
								elementIds.Add($"{(long)item.sceneBindUniqueIdA}:{(long)item.geometryA_evvirel_id}");
								elementIds.Add($"{(long)item.sceneBindUniqueIdB}:{(long)item.geometryB_evvirel_id}");
							}
						}
						// rclash fills no discipline, category or distance columns.
						ws.Cells[row, 30].Value = toString32000(levels);
						ws.Cells[row, 31].Value = toString32000(srcs);
						ws.Cells[row, 32].Value = toString32000(locations);
						ws.Cells[row, 34].Value = toString32000(elementIds);
						ws.Cells[row, 39].Value = toString32000(rooms);
						ws.Cells[row, 40].Value = toString32000(spaces);
						ws.Cells[row, 41].Value = toString32000(areas);
						ws.Cells[row, 42].Value = toString32000(zones);
					}
				}
				else
				{
					// конфликт #3
					if (marker.prop is { } prop)
					{
						var propItem = prop;
						// prop fields are written only when non-empty, into the same columns
						// rclash uses.
						if (!string.IsNullOrEmpty(propItem.Level))
						{
							ws.Cells[row, 30].Value = propItem.Level;
						}
						if (propItem.ClosestGrid is { } grid)
						{
							ws.Cells[row, 32].Value = $"{grid.GridPair.ItemA}:{grid.GridPair.ItemB}";
						}
						if (!string.IsNullOrEmpty(propItem.Room))
						{
							ws.Cells[row, 39].Value = propItem.Room;
						}
						if (!string.IsNullOrEmpty(propItem.Space))
						{
							ws.Cells[row, 40].Value = propItem.Space;
						}
						if (!string.IsNullOrEmpty(propItem.Area))
						{
							ws.Cells[row, 41].Value = propItem.Area;
						}
						if (!string.IsNullOrEmpty(propItem.Zone))
						{
							ws.Cells[row, 42].Value = propItem.Zone;
						}
					}

					// выделенные элементы #1
					if (marker.selection_names is {} selection_names && selection_names.Count > 0)
					{
						// selection_names take precedence, and selections are read only when
						// selection_names is null or empty. Entries with a default entity_id add
						// no element id but can still add their ATID.
						var element_ids = new List<string>(selection_names.Count);
						var algId = new List<string>(selection_names.Count);
						foreach (var selectionName in selection_names)
						{
							if (selectionName.entity_id != default)
							{
								element_ids.Add($"{selectionName.sceneBindUniqueId}:{selectionName.entity_id}");
							}

							if (!string.IsNullOrEmpty(selectionName.ATID))
							{
								algId.Add(selectionName.ATID);
							}
						}

						if (element_ids.Count > 0)
						{
							ws.Cells[row, 35].Value = toString32000(element_ids);
						}
						if (algId.Count > 0)
						{
							ws.Cells[row, 36].Value = toString32000(algId);
						}
					}
					// выделенные элементы #2
					else if (marker.selections is {} selections && selections.Count > 0)
					{
						// Entries with a default unique_evvirel_id add no element id, and empty
						// authoring tool ids are skipped.
						var element_ids = new List<string>(selections.Count);
						var algId = new List<string>(selections.Count);
						foreach (var selection in selections)
						{
							if (selection.unique_evvirel_id != default)
							{
								element_ids.Add(selection.unique_evvirel_id.ToString());
							}
							if (!string.IsNullOrEmpty(selection.authoring_tool_id))
							{
								algId.Add(selection.authoring_tool_id);
							}
						}

						if (element_ids.Count > 0)
						{
							ws.Cells[row, 35].Value = toString32000(element_ids);
						}
						if (algId.Count > 0)
						{
							ws.Cells[row, 36].Value = toString32000(algId);
						}
					}
				}

				// дата и врея закрытия
				var lastStatus = DateTime.MinValue;
				// Same closed-date rule as the human-readable sheet.
				if (marker.status == SMarker.StatusEnum.CLOSED)
				{
					lastStatus = marker.t_status;
				}
				ws.Cells[row, 37].Value = ExcelExporter.GetDateTimeValue(lastStatus);

				if (marker.procore?.RFILink is {Length: > 0 } )
				{
					try
					{
						// The RFI link is both the text and the target, and failures are
						// swallowed.
						SetHyperLink(ws.Cells[row, 38], marker.procore.RFILink, marker.procore.RFILink, ref counterHyperLinks);
					}
					catch
					{
					}
				}
				

				ws.Cells[row, 44].Value = SMarkersHelper.GetIdentificationType(marker);

				if (!string.IsNullOrEmpty(marker.custom_type_guid))
				{
					// The type name is looked up the same way as on the human-readable sheet.
					CustomType t = cache.Custom.TypeByGuid[new Guid(marker.custom_type_guid)];
					ws.Cells[row, 49].Value = t.Name;
				}

				ws.Cells[row, 51].Value = strRFIStatus(marker);
				ws.Cells[row, 52].Value = strLinkedRFI(marker);
				row++;
			}

			try
			{
				// A failed auto-fit is logged and otherwise ignored.
				ws.Cells.AutoFitColumns();
			}
			catch (Exception e)
			{
				SLog.Write(e.ToString());
			}
			ws.View.FreezePanes(2, 1);
		}
		/// <summary>
		/// Joins non-empty strings with a comma and a space, keeping order and repeats, and an
		/// all-empty list gives an empty string. For example, [a, empty, b, a] gives a, b, a.
		/// </summary>
		private readonly Func<List<string>, string> toString = (List<string> list) =>
		{
			var res = new StringBuilder();
			var first = true;
			foreach (var s in list)
			{
				if (!string.IsNullOrEmpty(s))
				{
					if (!first)
					{
						res.Append(", ");
					}
					first = false;
					res.Append(s);
				}
			}
			return res.ToString();
		};
		/// <summary>
		/// Works like toString but drops repeats and stops before the text passes 32000 characters.
		/// len counts characters already appended, separators included, and the check always
		/// reserves two characters for a separator, even for the first item. For example, with len
		/// at 31990, a 9-character item gives 2 + 31990 + 9 = 32001, and the loop breaks so every
		/// later item is dropped, however short.
		/// </summary>
		private readonly Func<List<string>, string> toString32000 = (List<string> list) =>
		{
			var unique = new HashSet<string>();
			var len = 0;
			var res = new StringBuilder();
			var first = true;
			foreach (var s in list)
			{
				if (!string.IsNullOrEmpty(s) && !unique.Contains(s))
				{
					// The string is marked as seen before the length check runs.
					unique.Add(s);
					// ", ".Length - 2
					// s.Length - s
					if (2 + len + s.Length > 32000)
					{
						break;
					}
					len += s.Length;
					if (!first)
					{
						res.Append(", ");
						len += 2;
					}
					first = false;
					res.Append(s);
				}
			}
			return res.ToString();
		};
		/// <summary>
		/// Maps the Procore status string to a localised label. draft and any unlisted value both
		/// give Draft, the match is case-sensitive, and markers without procore data give an empty
		/// string.
		/// </summary>
		private readonly Func<SMarker, string> strRFIStatus =  (SMarker sm) =>
		{
			if (sm.procore is { } procore)
			{
				switch (procore.status)
				{
					case "draft":
					default:
						return Resources.IssueTracker_RFIStatus_Draft;
					case "open":
						return Resources.IssueTracker_RFIStatus_Open;
					case "accepted":
						return Resources.IssueTracker_RFIStatus_Accepted;
					case "closed":
						return Resources.IssueTracker_RFIStatus_Closed;
				}
			}
			return string.Empty;
		};
		private readonly Func<CustomStatus.CategoryEnum, string> strStatusCategory = (CustomStatus.CategoryEnum category) =>
		{
			return category switch
			{
				CustomStatus.CategoryEnum.Todo => Resources.IssueTracker_Status_Todo,
				CustomStatus.CategoryEnum.Tracking => Resources.IssueTracker_Status_Tracking,
				CustomStatus.CategoryEnum.Done => Resources.IssueTracker_Status_Done,
				_ => string.Empty
			};
		};
		/// <summary>
		/// Only Procore items of type rfi, or with no type, get a title. A draft flag or a missing
		/// RFI number selects the draft template, which receives only the subject.
		/// </summary>
		private readonly Func<SMarker, string> strLinkedRFI = static (SMarker sm) =>
		{
			if (sm.procore is { } procore && (procore.type == "rfi" || string.IsNullOrEmpty(procore.type)))
			{
				if (procore.RFIDraft || string.IsNullOrEmpty(procore.RFINumber))
				{
					return string.Format(Resources.IssueTracker_Info_RfiTitle_Draft, procore.RFISubject);
				}
				return string.Format(Resources.IssueTracker_Info_RfiTitle_Numbered, procore.RFINumber, procore.RFISubject);
			}
			return string.Empty;
		};

		/// <summary>
		/// Writes the status name and paints the cell with the status colours. Each colour goes
		/// through Color32.ToColor32 and is rebuilt as an ARGB System.Drawing.Color, and the solid
		/// pattern is what makes the background fill show.
		/// </summary>
		private static void PrintCustomStatus(ExcelRange wsCell, CustomStatus customStatus)
		{
			wsCell.Value = customStatus.Name;

			var backgroundColor32 = ralveto.ProjectExtensions.Fragments.Description.Color32.ToColor32(customStatus.BackgroundColor);
			var textColor32 = ralveto.ProjectExtensions.Fragments.Description.Color32.ToColor32(customStatus.TextColor);

			var bgColor = System.Drawing.Color.FromArgb(backgroundColor32.Alpha, backgroundColor32.Red, backgroundColor32.Green, backgroundColor32.Blue);
			var textColor = System.Drawing.Color.FromArgb(textColor32.Alpha, textColor32.Red, textColor32.Green, textColor32.Blue);
			
			wsCell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
			wsCell.Style.Fill.BackgroundColor.SetColor(bgColor);
			wsCell.Style.Font.Color.SetColor(textColor);
		}

		/// <summary>
		/// Below the limit, the cell gets the text, a real hyperlink and the HyperLink style. Past
		/// the limit, links shorter than 255 characters become a HYPERLINK formula, and longer ones
		/// are written as plain link text with no style. The counter grows by one on every call
		/// that completes, whichever branch ran.
		/// </summary>
		private static void SetHyperLink(ExcelRange wsCell, string value, string link, ref int counterHyperLinks)
		{
			if (counterHyperLinks < MaxHyperLinksCountPerDocument)
			{
				wsCell.Value = value;
				wsCell.Hyperlink = new Uri(link);
				wsCell.StyleName = "HyperLink";
			}
			else if (link.Length < 255)
			{
				wsCell.Formula = $"=HYPERLINK(\"{link}\", \"{value}\")";
				wsCell.StyleName = "HyperLink";
			}
			else
			{
				wsCell.Value = link;
			}
			counterHyperLinks += 1;
		}
		private string findStampCategoryByAbbr(MarkerAPI.Cache cache, string abbr)
		{
			// Returns the parent preset's title as the category. An unknown abbreviation or
			// unknown parent gives an empty string, and a preset with an empty ParentGUID gives No
			// Category.
			MarkerPreset preset = cache.presets.GetByAbbr(abbr);
			if (preset == null)
			{
				return string.Empty;
			}

			if (preset.ParentGUID == Guid.Empty)
			{
				return "No Category";
			}

			MarkerPreset parentPreset = cache.presets.Get(preset.ParentGUID);
			if (parentPreset == null)
			{
				return string.Empty;
			}

			return parentPreset.Title;
		}

		/// <summary>
		/// Looks up the preset title by abbreviation; a missing preset or a null title both give an
		/// empty string.
		/// </summary>
		private string findStampTitleByAbbr(MarkerAPI.Cache cache, string abbr)
		{
			var preset = cache.presets.GetByAbbr(abbr);
			if (preset == null)
			{
				return string.Empty;
			}

			return preset.Title ?? string.Empty;
		}

		/// <summary>
		/// Byte-level entry point for UploadAsync. It deserializes UploadArgs when bytes are given
		/// and serializes the returned ResultInfo, and the byte stream is not read. With no bytes,
		/// null reaches UploadAsync, whose try block turns the resulting exception into an
		/// Exception result once the login check has passed.
		/// </summary>
		public async Task<(RPC.Result result, byte[]? res)> Request16181557651412937169(AppCommon app, AppCommon source, Context ctx,
			IProgressReporter pr, byte[]? bytes_arg, IAsyncEnumerable<byte[]>? bytes_enumerable)
		{
			UploadArgs? arg = null;
			if (bytes_arg != null)
			{
				arg = UploadArgs.Deserialize(bytes_arg);
			}
			var (result, res) = await _nninstance.UploadAsync(app, source, ctx, pr, arg!).ConfigureAwait(false);
			return (result, ResultInfo.SerializeToBytes(res));
		}

		/// <summary>
		/// Byte-level entry point for SyncAsync. The SyncResult is serialized only when one is
		/// returned; otherwise the byte result is null.
		/// </summary>
		public async Task<(RPC.Result result, byte[]? res)> Request4963731585534780829(AppCommon app, AppCommon source, Context ctx,
			IProgressReporter pr, byte[]? bytes_arg, IAsyncEnumerable<byte[]>? bytes_enumerable)
		{
			SyncArgs? arg = null;
			if (bytes_arg != null)
			{
				arg = SyncArgs.Deserialize(bytes_arg);
			}
			var (result, res) = await _nninstance.SyncAsync(app, source, ctx, pr, arg!).ConfigureAwait(false);
			byte[]? bytes = null;
			if (res != null)
			{
				bytes = SyncResult.SerializeToBytes(res);
			}
			return (result, bytes);
		}

		/// <summary>
		/// Byte-level entry point for ExportToExcelAsync. A null argument fails inside that
		/// method's try and comes back as an Exception result.
		/// </summary>
		public async Task<(RPC.Result result, byte[]? res)> Request13496985911625875919(AppCommon app, AppCommon source, Context ctx,
			IProgressReporter pr, byte[]? bytes_arg, IAsyncEnumerable<byte[]>? bytes_enumerable)
		{
			ExportToExcelArgs? arg = null;
			if (bytes_arg != null)
			{
				arg = ExportToExcelArgs.Deserialize(bytes_arg);
			}
			var (result, res) = await _nninstance.ExportToExcelAsync(app, source, ctx, pr, arg!).ConfigureAwait(false);
			return (result, ResultInfo.SerializeToBytes(res));
		}

		/// <summary>
		/// Each streamed chunk is deserialized into an ExportModelsDataPack through ralveto's
		/// Select. A missing stream leaves enumerable null, which the export method dereferences
		/// inside its try.
		/// </summary>
		public async Task<(RPC.Result result, byte[]? res)> Request15295421106869577883(AppCommon app, AppCommon source, Context ctx,
			IProgressReporter pr, byte[]? bytes_arg, IAsyncEnumerable<byte[]>? bytes_enumerable)
		{
			ExportModelsToExcelPayload? arg = null;
			if (bytes_arg != null)
			{
				arg = ExportModelsToExcelPayload.Deserialize(bytes_arg);
			}
			IAsyncEnumerable<ExportModelsDataPack>? enumerable = null;
			if (bytes_enumerable != null)
			{
				enumerable = ralveto.CollectionsExtensions.Select(bytes_enumerable, bytes => ExportModelsDataPack.Deserialize(bytes));
			}
			var (result, res) = await _nninstance.RequestExportModelsToExcelAsync(app, source, ctx, pr, arg, enumerable).ConfigureAwait(false);
			return (result, ResultInfo.SerializeToBytes(res));
		}

		/// <summary>
		/// Works the same way as the models wrapper, but with ExportSheetsDataPack chunks and the
		/// sheets export.
		/// </summary>
		public async Task<(RPC.Result result, byte[]? res)> Request3993290575837089975(AppCommon app, AppCommon source, Context ctx,
			IProgressReporter pr, byte[]? bytes_arg, IAsyncEnumerable<byte[]>? bytes_enumerable)
		{
			ExportSheetsToExcelPayload? arg = null;
			if (bytes_arg != null)
			{
				arg = ExportSheetsToExcelPayload.Deserialize(bytes_arg);
			}
			IAsyncEnumerable<ExportSheetsDataPack>? enumerable = null;
			if (bytes_enumerable != null)
			{
				enumerable = ralveto.CollectionsExtensions.Select(bytes_enumerable, bytes => ExportSheetsDataPack.Deserialize(bytes));
			}
			var (result, res) = await _nninstance.RequestExportSheetsToExcelAsync(app, source, ctx, pr, arg, enumerable).ConfigureAwait(false);
			return (result, ResultInfo.SerializeToBytes(res));
		}

		/// <summary>
		/// The constructor is private, so Register is the only place that creates an instance.
		/// </summary>
		private UploaderService()
		{
		}

		private static UploaderService _instance;
		/// <summary>
		/// Throws NullReferenceException when Register has not run, and every byte-level wrapper
		/// goes through this property.
		/// </summary>
		private static UploaderService _nninstance => _instance ?? throw new NullReferenceException();

		/// <summary>
		/// Creates the instance and registers each numeric request id with its wrapper; the inline
		/// comments name the typed method each id reaches. Returns at once if an instance already
		/// exists.
		/// </summary>
		public static void Register()
		{
			if (_instance != null)
				return;
			
			lock (Mutex)
			{
				// The instance is assigned before the registrations, so it is already set when the
				// wrappers are bound.
				_instance = new UploaderService();

				// UploadAsync
				RPC.RegisterRequestService(16181557651412937169ul, _instance.Request16181557651412937169);
				// SyncAsync
				RPC.RegisterRequestService(4963731585534780829ul, _instance.Request4963731585534780829);
				// ExportToExcelAsync
				RPC.RegisterRequestService(13496985911625875919ul, _instance.Request13496985911625875919);
				// RequestExportModelsToExcelAsync
				RPC.RegisterRequestService(15295421106869577883ul, _instance.Request15295421106869577883);
				// RequestExportSheetsToExcelAsync
				RPC.RegisterRequestService(3993290575837089975ul, _instance.Request3993290575837089975);
			}
		}
	}
}
