/*
 * Links the Inventor add-in to the DorviLin service. The constructor registers the singleton,
 * starts logging and the service client, and announces the document that is already active. Server
 * requests arrive through OnExport, OnGetViews and OnSheets, and each answers with serialized
 * bytes. Exports run on the dispatcher captured at construction and report through a shared
 * ProgressBar. Document activate and close events toggle the registered buttons and broadcast
 * DOC_OPEN or DOC_CLOSE, while the switchback calls hand markers, clashes and 2D requests to
 * IssueTracker.
 */
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.ViewModels;
using SharedGui.Cads.Sheets.Views.Windows;
using System.Windows;
using DorviLin;
using System;
using ralveto;
using static ralveto.Utils;
using System.Collections.Generic;
using vim;
using System.Text;
using amazon.lib;
using Inventor;
using vimexp;
using System.Threading;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;
using System.Diagnostics;
using vim.Switchback;
using static Inventor.UnitsTypeEnum;
namespace Evvirel
{
	public class InventorPlugin : IProgressBarHolder, DorviLin.ICadExporter, ISwitchbackSupporter
	{
		/// <summary>
		/// Set by the constructor; Export and MarkersApp reach the add-in site through it.
		/// </summary>
		public static InventorPlugin Instance;

		public ApplicationAddInSite m_appSite = null;

		/// <summary>
		/// While true, activation neither records previous_document_path nor enables buttons or
		/// broadcasts DOC_OPEN.
		/// </summary>
		public static bool is2DIssueActive = false;
		public static string previous_document_path;

		/// <summary>
		/// Dispatcher of the thread that created the plugin; OnExport queues exports onto it.
		/// </summary>
		public Dispatcher dispatcher { get; private set; }

		DorviLin.AppInventorMaster appMaster;
		/// <summary>
		/// Full file names of activated documents; each is added once and removed on close.
		/// </summary>
		List<string> m_opened_documents = new List<string>();
		private List<ButtonDefinition> m_buttonsDefinitions;

		public InventorPlugin(ApplicationAddInSite addInSiteObject)
		{
			Instance = this;
			m_appSite = addInSiteObject;
			dispatcher = Dispatcher.CurrentDispatcher;

			LogHelper.InitializeLog("Inventor", null, null, null, null, "{0}_{1}.log");

			string host_app_name = string.Format("Autodesk Inventor {0}", addInSiteObject.Application.SoftwareVersion.DisplayName);
			Log.Write(host_app_name);

			is2DIssueActive = false;

			HostApp.set(HostApp.Runtime.Native, HostApp.Id.Inventor);

			AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("EvvirelAddInInventor_2020v5");

			appMaster = new AppInventorMaster(AppType.Inventor, host_app_name);
			ServiceClient.Singleton.Init(appMaster, cl => ServiceClient.NewAppMirror(cl));
			ServiceClient.Singleton.Begin(30, false);

			// The null-conditional chain lets construction proceed with no active document, in
			// which case no DOC_OPEN is posted.
			var currentDocName = addInSiteObject?.Application?.ActiveDocument?.DisplayName;
			if (!is2DIssueActive && !String.IsNullOrEmpty(currentDocName))
			{
				appMaster.PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.DOC_OPEN, file_name = currentDocName, result = 0 });
			}
		}

		public ProgressBar exportProgress
		{ get; set; }

		//Server to 3D function, export 3D
		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			Log.Write("OnExport");
			// MarkersApp.Instance is this singleton, so an existing export progress is answered
			// with res -3 instead of starting a second export.
			if (MarkersApp.Instance.exportProgress != null) {
				answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
				return;
			}

			ExportArgs args = null;
			try
			{
				args = ExportArgs.Deserialize(data);
			}
			catch (Exception loadExc)
			{
				string exceptionStr = loadExc.ToString();
				DorviLin.SLog.Write(exceptionStr);
				// A payload that fails to deserialize is answered at once with res -3 and the
				// exception text.
				answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = exceptionStr }));
				return;
			}

			this.exportProgress = new ProgressBar(this, answer, progress);

			// The export is queued rather than run inline, so OnExport returns before it starts;
			// the ProgressBar created above carries the answer callback.
			MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				StringBuilder error_sb = new StringBuilder();
				Exception exception = null;
				var result = ResultInfo.Ok;
				try
				{
					Evvirel.Export.DoExport(args, this.exportProgress, this.m_appSite);
				}
				catch (Exception e)
				{
					exception = e;
					error_sb.AppendLine("ERROR while exporting : " + e.ToString());

					result = new ResultInfo(amazon.lib.Result.InternalError, $"Export 3D: exception: {e.Message}");
				}
				finally
				{
					// End runs in both outcomes, with Ok or with the InternalError built in the
					// catch.
					this.exportProgress.End(result);

					// error_sb is filled only in the catch, so a report is logged and sent only
					// after an exception.
					if (error_sb.Length > 0) {
						amazon.lib.Log.Write(error_sb.ToString());
						doSendReport(error_sb, exception == null);
					}
				}
			}));
		}

		//Server to 3D function, get Night Views and Worksets for panel
		public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Log.Write("OnGetViews");
			ExportNightViewsAndWorksets res = new ExportNightViewsAndWorksets();

			try
			{
				if (m_appSite.Application.ActiveDocument == null)
				{
					answer(ExportNightViewsAndWorksets.SerializeToBytes(res));
					return;
				}

				res.views = new List<ExportWorkset>();
				// With fewer than two views, a single "Current View" entry is returned. With no
				// active document, an answer with no views is sent.
				if (m_appSite.Application.ActiveDocument.Views.Count < 2)
				{
					res.views.Add(new ExportWorkset() { name = "Current View" });
				}
				else
				{
					foreach (View view in m_appSite.Application.ActiveDocument.Views)
					{
						res.views.Add(new ExportWorkset() {name = view.Type.ToString()});
					}
				}
			}

			catch (System.Exception ex)
			{
				Log.Write("OnGetViews exception occurred: ", ex.ToString());
			}
			answer(ExportNightViewsAndWorksets.SerializeToBytes(res));
		}

		public void OnDocumentClose(Document doc, string fullDocName, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum hendlingCode)
		{
			// Acts only at the after timing and never marks the event handled.
			hendlingCode = HandlingCodeEnum.kEventNotHandled;

			if (beforeOrAfter == EventTimingEnum.kAfter)
			{
				DorviLin.SLog.Write("OnDocumentClosed: {0}", fullDocName);
				// All buttons are disabled, whatever other documents remain in m_opened_documents.
				DeactivateUIButtons(fullDocName);
				appMaster.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.DOC_CLOSE, file_name = fullDocName, model_name = fullDocName, result = 0 });
			}
		}

		public void OnDocumentActivate(Document doc, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum hendlingCode)
		{
			hendlingCode = HandlingCodeEnum.kEventNotHandled;
			if (!is2DIssueActive)
			{
				// Recorded before the timing check, so it holds the document that was active when
				// the last event arrived.
				previous_document_path = Instance.m_appSite.Application.ActiveDocument?.FullFileName;
			}
			// At the after timing, this enables buttons and broadcasts DOC_OPEN with the display
			// name rather than the full path.
			if (beforeOrAfter == EventTimingEnum.kAfter && doc.DisplayName != null)
			{
				DorviLin.SLog.Write("OnDocumentActivated: {0}", doc.FullFileName);
				if (!is2DIssueActive)
				{
					ActivateUIPuttons(doc.FullFileName);
					appMaster.PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.DOC_OPEN, file_name = doc.DisplayName, result = 0 });
				}
			}
        }

		public void SetUIButtons(List<ButtonDefinition> bdeffinitions)
		{
			m_buttonsDefinitions = bdeffinitions;
        }

		private void ActivateUIPuttons(string fileName)
		{
			if (!m_opened_documents.Contains(fileName))
				m_opened_documents.Add(fileName);

			if (m_buttonsDefinitions != null)
				foreach (ButtonDefinition btn in m_buttonsDefinitions)
					btn.Enabled = true;
		}

		private void DeactivateUIButtons(string fileName)
		{
			if (m_opened_documents.Contains(fileName))
				m_opened_documents.Remove(fileName);

			if (m_buttonsDefinitions != null)
				foreach (ButtonDefinition btn in m_buttonsDefinitions)
					btn.Enabled = false;
		}

		public void ExitApp(bool isOk)
		{
		}

		/// <summary>
		/// Sends on a thread-pool thread; a subject is built only for info reports, and otherwise
		/// null is passed.
		/// </summary>
		private void doSendReport(StringBuilder error_sb, bool isInfo)
		{
			const string product = "Invertor ";
			string report_subject = isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(product,true) : null;
			System.Threading.ThreadPool.QueueUserWorkItem(
				_state => ralveto.ExceptionSubmit.Send( report_subject, error_sb.ToString(), product)
				);
		}

		/// <summary>
		/// The try covers only deserialization and queuing. The dialog work runs later on the
		/// calling thread's dispatcher, and its exceptions are not caught here. No answer is sent
		/// if deserialization fails.
		/// </summary>
		public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			try
			{
				var args = ExportSheetsDialog.Deserialize(data);
				var exportParams = args.export_params;

				Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					SheetsInv sheetsInv = new SheetsInv(this.m_appSite, null);
					SheetsProvider sheetsProvider = new SheetsProvider(sheetsInv.GetListOfSheets(), exportParams, HostApp.id);
                
					var sheetWindow = new SheetsWindow(sheetsProvider);
					sheetWindow.UpdateAvatar(args.avatarUrl);
					sheetWindow.UpdateOnlineStatus(args.is_online);

					sheetWindow.ShowDialog();

					bool isAllSheets = true;
					var selectedSheets = sheetsProvider.GetSelectedSheets(ref isAllSheets);
					// An empty selection clears the list and all_sheets; otherwise the selected
					// guids are stored and all_sheets comes from the provider.
					if (selectedSheets.Count == 0)
					{
						exportParams.string_sheets = null;
						exportParams.all_sheets = false;
					}
					else
					{
						exportParams.string_sheets = new List<string>(selectedSheets.Count);

						foreach (var sheet in selectedSheets)
							exportParams.string_sheets.Add(sheet.guid);
						exportParams.all_sheets = isAllSheets;
					}

					var dc = sheetWindow.DataContext as SheetsWindowViewModel;
					// Without the expected view model the dialog result is dropped and no answer
					// is sent; when an answer is sent, is_cancel is always false.
					if (dc == null)
						return;

					var args_out1 = new ExportSheetsDialog {
						export_params = exportParams,
						is_cancel = false,
						is_prev = dc.Prev
					};

					answer(ExportSheetsDialog.SerializeToBytes(args_out1));
				}));
			}
			catch (Exception ex)
			{
				Trace.TraceError($"OnSheets: {ex.Message}, stack: {ex.StackTrace}");
			}
		}

		/// <summary>
		/// Each switchback handler logs any IssueTracker exception and reports Succeeded whatever
		/// the outcome.
		/// </summary>
		public PlainResponse From3d(From3d_Request request)
		{
			using (new LogStopwatch("Processing From3d switchback:"))
			{
				try
				{
					IssueTracker.OnShowMarker(request);
				}
				catch(Exception ex)
                {
					SLog.Write("On SwitchbackSupporter, From3d exception: {0}", ex.ToString());
                }
			}

			return new PlainResponse() { Result = vim.Switchback.Result.Succeeded };
		}

		/// <summary>
		/// Handled like From3d, through OnShowMarker.
		/// </summary>
		public PlainResponse FromIssue(From3d_Request request)
		{
			using (new LogStopwatch("Processing FromIssue switchback:"))
			{
				try
				{
					IssueTracker.OnShowMarker(request);
				}
				catch (Exception ex)
				{
					SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", ex.ToString());
				}
			}

			return new PlainResponse() { Result = vim.Switchback.Result.Succeeded };
		}

		/// <summary>
		/// Clash requests go to OnShowClashes and get the same Succeeded reply.
		/// </summary>
		public PlainResponse FromClash(FromClash_Request request)
		{
			using (new LogStopwatch("Processing FromClash switchback:"))
			{
				try
				{
					IssueTracker.OnShowClashes(request);
				}
				catch (Exception ex)
				{
					SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", ex.ToString());
				}
			}

			return new PlainResponse() { Result = vim.Switchback.Result.Succeeded };
		}

		/// <summary>
		/// 2D requests go through On2DRequest and get the same Succeeded reply.
		/// </summary>
		public PlainResponse From2d(From2d_Request request)
		{
			using (new LogStopwatch("Processing From2d switchback:"))
			{
				try
				{
					IssueTracker.On2DRequest(request);
				}
				catch (Exception ex)
				{
					SLog.Write("On SwitchbackSupporter, From2d exception: {0}", ex.ToString());
				}
			}

			return new PlainResponse() { Result = vim.Switchback.Result.Succeeded };
		}
	}
}
