/*
 * Connects the Rhino plug-in to an external service: startup registers the host, logging and a
 * service client, and the handler methods answer requests for view lists, selection state, exports
 * and switchback navigation. Handlers reply through an answer callback with serialized messages.
 * Exports run on the MarkersApp dispatcher, and the progress bar in MarkersApp.exportProgress
 * doubles as the flag that an export is already running. The static Instance, set on first
 * startup, makes startup run once and gates shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Rhino;
using vim;
using DorviLin;
using vimexp = vim.Vimexp2;
using ralveto;
using PellaTia;
using amazon.lib;
using vim.Switchback;

namespace Evvirel
{
	/// <summary>
	/// class of Rhino plugin in Evvirel' style
	/// </summary>
	public class RhinoToBeldelin : IProgressBarHolder, ICadExporter, ISwitchbackSupporter
	{
		public System.Windows.Threading.Dispatcher dispatcher { get; private set; }
		public static RhinoToBeldelin Instance = null;
		public AppRhinoMaster appMaster;

		public ProgressBar exportProgress
		{
			// Reads and writes MarkersApp.exportProgress, so the busy state is shared outside this
			// class.
			get => MarkersApp.exportProgress;
			set => MarkersApp.exportProgress = value;
		}

		public static VSHEETS vsheets;
		public static bool bDarkMode = false;
		public void DoEvvirelPluginStartup()
		{
			// Only the first call does the setup; later calls, even from another instance, return
			// at once because Instance is static.
			if (Instance == null)
			{
				Instance = this;

				this.dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

				HostApp.set(HostApp.Runtime.DLL, HostApp.Id.Rhino);
				Logging.InitializeTraceListener();
				string strCaption = string.Format(@"Rhino v.{0}, SDK v.{1}, EXE v.{2}", Rhino.RhinoApp.Version, Rhino.RhinoApp.SdkVersion, Rhino.RhinoApp.ExeVersion);
				SLog.Write(strCaption);
				appMaster = new AppRhinoMaster(AppType.Rhino, strCaption);
				ServiceClient.Singleton.Init(appMaster, amc => ServiceClient.NewAppMirror(amc));
				ServiceClient.Singleton.Begin(30, false, null);
				AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("Rhino");
			}
		}

		public void Unloading()
		{
			// Ends the service client only if startup ran, since Instance is set only there.
			if (Instance != null)
			{
				doShutdown();
			}


		}
		public void doShutdown()
		{
			ServiceClient.Singleton.End();
		}

		public void DocumentOpened(string fileName)
		{
			// Blank or null names are ignored; otherwise an OpenedProject message with result 0 is
			// broadcast through appMaster.
			if (!string.IsNullOrWhiteSpace(fileName))
			{
				appMaster.PostAsBroadcast(new vim.SMarkerApi
				{
					code = SMarkerApi.Code.OpenedProject,
					file_name = fileName,
					result = 0
				}) ;
			}
		}

		public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			SLog.Write("OnGetViews");


			// Each view point name becomes one ExportWorkset in the reply; an empty list gives an
			// empty views list.
			List<string> viewpoints = ViewPoints.GetViewListOfPoints();
			var resultViews = new ExportNightViewsAndWorksets();
			resultViews.views = new List<ExportWorkset>();

			foreach (string viewpoint in viewpoints)
			{
				resultViews.views.Add(new ExportWorkset()
				{
					name = viewpoint
				});
			}
			answer(vim.ExportNightViewsAndWorksets.SerializeToBytes(resultViews));
		}

		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			// get registry key for evvirel
			AppCadMasterClient.GetCheckClientRegistryName(null);
		
			// A non-null progress bar means an export is in progress, so the request is refused
			// with res -3.
			if (exportProgress != null)
			{
				answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
				return;
			}

			ExportArgs export_args = null;

			try
			{
				export_args = vim.ExportArgs.Deserialize(data);
			}
			catch (Exception e)
			{
				string strMsg = e.ToString();
				DorviLin.SLog.Write(strMsg);
				answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = strMsg }));
				return;
			}

			// The bar is set before the dispatcher work is queued, so a second request arriving
			// meanwhile is already refused.
			exportProgress = new ProgressBar(this, answer, progress);

			MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				StringBuilder error_sb = new StringBuilder();
				Exception export_exception = null;
				ResultInfo export_result = ResultInfo.Ok;

				try
				{
					try
					{
						Export.DoExport(export_args, exportProgress);
					}
					finally
					{
						// Close runs whether DoExport finishes or throws, and receives the bar's
						// cancel flag.
						Export.Close(exportProgress.isCanceled);
					}
				}
				catch (Exception e)
				{
					export_exception = e;
					error_sb.AppendLine($"ERROR while exporting : {e.ToString()}");
					export_result = new ResultInfo(amazon.lib.Result.Failed, $"Export 3D: exception: {e.Message}");
				}
				finally
				{
					// End always reports a result: Ok, or Failed with the exception message.
					exportProgress.End(export_result);
					if (error_sb.Length > 0)
					{
						Log.Write(error_sb.ToString());
						// Error text is only added when an exception was caught, so here the
						// report is sent as a non-info report.
						doSendReport(error_sb, export_exception == null);
					}
				}
			}
			));
		}

		public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			SLog.Write("OnIsSelected");
			bool bret = false;
			try
			{
				// Any selected object counts, lights and grips excluded; an exception leaves the
				// answer false.
				bret = Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Any();
			}
			catch (Exception)
			{

			}
			answer(MsgArg.SerializeToBytes(new MsgArg() { asBool = new MsgArgBool() { val = bret } }));
		}

		public PlainResponse From3d(From3d_Request request)
		{
			using (var sw = new ralveto.Utils.LogStopwatch("Processing From3d switchback:", null))
			{
				try
				{
					// From3d and FromIssue both show a marker through IssueTracker; exceptions are
					// logged and the reply is still Ok.
					IssueTracker.OnShowMarker(request);
				}
				catch (Exception e)
				{
					SLog.Write("On SwitchbackSupporter, From3d exception: {0}", e.ToString());
				}

			}
			return new PlainResponse() { Result = vim.Switchback.Result.Ok };
		}


		public PlainResponse FromIssue(From3d_Request request)
		{
			using (var sw = new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:", null))
			{
				try
				{
					IssueTracker.OnShowMarker(request);
				}
				catch (Exception e)
				{
					SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", e.ToString());
				}
			}
			return new PlainResponse() { Result = vim.Switchback.Result.Ok };
		}
		public PlainResponse FromClash(FromClash_Request request)
		{
			using (var sw = new ralveto.Utils.LogStopwatch("Processing FromClash switchback:", null))
			{
				try
				{
					IssueTracker.OnShowClashes(request);
				}
				catch (Exception e)
				{
					SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", e.ToString());
				}

			}
			return new PlainResponse() { Result = vim.Switchback.Result.Ok };
		}
		public PlainResponse From2d(From2d_Request request)
		{
			using (var sw = new ralveto.Utils.LogStopwatch("Processing From2d switchback:", null))
			{
			}
			return new PlainResponse() { Result = vim.Switchback.Result.Ok };
		}
		void doSendReport(StringBuilder error_sb, bool isInfo)
		{
			string product_name = "Rhino ";
			// A subject is made only for info reports, otherwise null is passed; sending runs on a
			// thread-pool thread so the caller does not wait for it.
			string report_subject = isInfo ? ExceptionSubmit.MakeSubjectString(product_name, true) : null;
			System.Threading.ThreadPool.QueueUserWorkItem((_state) =>
			{
				ExceptionSubmit.Send(report_subject, error_sb.ToString(), product_name, null, null);
			});
		}
		public void ExitApp(bool isOk)
		{

		}
	}
}
