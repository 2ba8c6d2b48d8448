/*
 * Runs a headless WPF importer that first connects to the service, then handles requests for one
 * file named on the command line. On startup it fixes the culture, sets up logging, initializes
 * and begins the service client with an AppMaster, and on the dispatcher waits for the connection.
 * On success it creates an Importer; otherwise it exits with -1. The Importer broadcasts a ready
 * marker for the file, answers scene-info requests with a serialized scene center, and runs one
 * export that loads the file and reports errors through a progress bar. Exit requests are
 * marshalled to the dispatcher and end in Shutdown.
 */
using amazon.lib;
using Evvirel;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DorviLin;
using ralveto;
using vim;

namespace MellaLor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
		public Importer importer = null;

		/// <summary>
		/// Logs and flushes first, marks the exception handled so the process keeps running, then
		/// queues an error report.
		/// </summary>
		void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			string error = e.Exception.ToString();
			Log.Write("Dispatcher_UnhandledException: {0}", error);
			Log.Flush();

			// Marked e as Handled to Prevent Crash
			e.Handled = true;

			MainThreadActions.Add(() =>
				{
					// Appended inside the queued action, so the full log is read when the action
					// runs, not when the exception occurred.
					error += Log.FullLog(0);
					string device_id = Utils.GlobalConfig.DeviceId;
					ExceptionSubmit.Send(
						"ImportOBJ UnhandledException"
						, error
						, "editor"
						, "1.0"
						, device_id
						, false);
				});
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			// The app ends only through an explicit Shutdown, as in DoExit, not when windows
			// close.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			// en_US
			Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

			HostApp.set(HostApp.Runtime.Native, HostApp.Id.IFCLoader);
			Utils.LogHelper.InitializeLog("obj", null, null, System.Windows.Forms.Application.ExecutablePath, null, "{0}_{1}.log");
			SLog.Write("OBJ plugin revizion: {0}", typeof(Utils).Assembly.GetName().Version);

			// Init must come before Begin; passing NewAppMirror gives the same factory as the
			// default.
			ServiceClient.Singleton.Init(new AppMaster(), ServiceClient.NewAppMirror);
			ServiceClient.Singleton.Begin();
			// Deferred through the dispatcher so OnStartup returns first; WaitConnect then blocks
			// the UI thread while it polls, up to the configured timeout.
			Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			   {
				   if (ServiceClient.Singleton.WaitConnect())
				   {
					   importer = new Importer(e.Args);
				   }
				   else
				   {
					   DoExit(-1);
				   }
			   }));
		}

		protected override void OnExit(ExitEventArgs e)
		{
			ServiceClient.Singleton.End();
		}

		public void DoExit(int exitCode)
		{
			Shutdown(exitCode);
		}
	}

	public class Importer : IProgressBarHolder 
	{
		string imported_file_path;

		/// <summary>
		/// With isInfo true the subject comes from MakeSubjectString; otherwise a null subject is
		/// passed.
		/// </summary>
		void doSendReport(System.Text.StringBuilder error_sb, bool isInfo)
		{
			string type = "OBJ import";

			ExceptionSubmit.Send(isInfo ? ExceptionSubmit.MakeSubjectString(type, true) : null,
						error_sb.ToString(), type, null, null, true);
		}

		void DoExport(string ifc_file_path, ExportArgs exportArgs, ProgressBar pb)
		{
			SLog.Flush();

			// Starts as Canceled, so an unrecognised extension ends with that result and the info
			// message set below.
			ResultInfo res = new ResultInfo(Result.Canceled);

			string extension = Path.GetExtension(ifc_file_path);

			if (string.Equals(extension, ".obj", StringComparison.OrdinalIgnoreCase) ||
			    Utils.PointCloud.IsPointCloudExt(ifc_file_path))
			{
				res = ImportOBJ.LoadOBJ(exportArgs, ifc_file_path, pb);
			}
			else
			{
				Log.Write("Unknown file extension : '{0}'", extension);
				res.info = $"Unknown file extension : '{extension}'";
			}

			System.Text.StringBuilder errors = new System.Text.StringBuilder();
			// Collects logged errors and then clears them, so a later report does not send the
			// same errors again.
			Log.GetErrorsString(errors);
			if (res.IsSucceeded == false)
			{
				errors.AppendLine(res.ToString());
				if (res.ex != null)
				{
					errors.AppendLine(res.ex.Message);
				}
			}
			Log.ClearErrors();

			if (errors.Length != 0)
			{
				// For example, a load that succeeds while errors were logged sends an
				// informational report, because res.ex is null.
				doSendReport(errors, res.ex == null);
			}
			// Always called, so the progress bar receives the final result whatever path was
			// taken.
			pb.End(res);
		}

		internal void GetSceneInfo(Action<byte[]> answer)
		{
			using var _ = Utils.LogStopwatch.New("GetSceneInfo");
			Log.Write("file: '" + imported_file_path + "'");
			ObjectDescripData objectDescripData = null;
			// Chooses by extension: type 0 reads center and size on disk, type 2 reads center
			// only, and type 1 or any other value yields no data.
			int point_cloud_type = Utils.PointCloud.GetType(Path.GetExtension(imported_file_path));

			switch (point_cloud_type)
			{
				case 0:
				{
					bool res = ImportRCP.GetSceneInfo(imported_file_path, out var vCenter, out ulong sizeOnDisk);

					if (res)
					{
						objectDescripData = new ObjectDescripData
						{
							sceneInfo = new SceneInfo { centerCadCS = new Vector3 { x = (float)vCenter.x, y = (float)vCenter.y, z = (float)vCenter.z },
								sizeOnDiskInBytes = (long)sizeOnDisk}
						};
						Log.Write($"scene center (cad CS): {vCenter}, sizeOnDisk: {sizeOnDisk.ToSizeString()}");
					}
					else
					{
						Log.Write($"error getting GetSceneCenter");
					}
					break;
				}
				case 1: break;
				case 2:
				{
					bool res = ImportLAS.GetSceneCenter(imported_file_path, out var vCenter);

					if (res)
					{
						objectDescripData = new ObjectDescripData
						{
							sceneInfo = new SceneInfo { centerCadCS = new Vector3 { x = (float)vCenter.x, y = (float)vCenter.y, z = (float)vCenter.z } }
						};
						Log.Write($"scene center (cad CS): {vCenter}");
					}
					else
					{
						Log.Write($"error getting GetSceneCenter");
					}
					break;
				}
			}

			if (objectDescripData == null)
			{
				Log.Write($"no data available");
			}

			// The answer is always sent once, with null when no scene info was obtained.
			answer(objectDescripData != null ? ObjectDescripData.SerializeToBytes(objectDescripData) : null);
		}

		public ProgressBar exportProgress { get; set; }

		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
		{
			// Runs on the dispatcher; once exportProgress is set, any later request is answered
			// with res -3 "Protocol conflict" and the app exits.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				if (exportProgress != null)
				{
					answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = "Protocol conflict" }));
					(Application.Current as App).DoExit(-1);
					return;
				}

				ExportArgs exportArgs = null;
				try
				{
					// Malformed data is answered with res -3 and the exception text, and then the
					// app exits.
					exportArgs = ExportArgs.Deserialize(data);
				}
				catch (Exception ex)
				{
					string msg = ex.ToString();
					SLog.Write(msg);
					answer(ExportArgs.SerializeToBytes(new ExportArgs { res = -3, error_message = msg }));
					(Application.Current as App).DoExit(-1);
					return;
				}
				exportProgress = new ProgressBar(this, answer, progress);
				DoExport(imported_file_path, exportArgs, exportProgress);
			}));
		}

		public void OnActionExit(AppCommon from, byte[] data)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{ (Application.Current as App).DoExit(-1); }));
		}

		/// <summary>
		/// Exit code 0 when isOk is true, otherwise -1.
		/// </summary>
		public void ExitApp(bool isOk)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{ (Application.Current as App).DoExit(isOk ? 0 : -1); }));
		}

		public Importer(string[] args)
		{
			// With no arguments it logs the supported point cloud types and shuts down without a
			// file path.
			if (args.Length == 0)
			{
				string pointCloudTypes = Utils.PointCloud.GetTypes();
				SLog.Write("Supported point clouds : "+pointCloudTypes);
				Application.Current.Shutdown();
			}
			else
			{
				imported_file_path = args[0];

				// The cast relies on Init having received an AppMaster, as OnStartup passes.
				AppMaster appMaster = (AppMaster)ServiceClient.Singleton.appMaster;
				SMarkerApi c_info = new SMarkerApi();
				c_info.code = SMarkerApi.Code.c_Isready;
				c_info.file_name = imported_file_path;
				c_info.result = 0;
				// Broadcasts a ready marker carrying the file name and result 0 to the connected
				// peers.
				appMaster.PostAsBroadcast(c_info);
			}
		}
    }
}
