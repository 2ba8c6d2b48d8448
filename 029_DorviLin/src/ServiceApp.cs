/*
 * Hosts the service process. AppServer is the router-side base for remote apps, and App is the WPF
 * application that starts and stops the service. OnStartup locks a file in the working folder,
 * starts ServiceServer, and sets culture and exception handlers. It points the cache and download
 * folders at the working folder, then starts a 0.1 second tick that runs WorkersQueue.update under
 * a lock on ServiceServer.Singleton. It also queues the import scheduler and a self-repeating
 * printInfo, and OnExit stops the service and closes the log.
 */
using amazon.lib;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ralveto;
using vim;
using vim.AppOp;
using Web = amazon.lib.Web;
using static vim.MarkerAPI.Cache;

namespace DorviLin;

public class AppServer : AppCommon //representation of remote App
{
	public readonly RouterServer.Peer peer;
	/// <summary>
	/// PeerID falls back to -1 and IsConnected to false when there is no peer.
	/// </summary>
	public override int PeerID => peer?.ID ?? -1;
	public override bool IsConnected => peer?.connected ?? false;
	public override AppCommon AppMaster => ServiceServer.Singleton.appShare;

	public override void Post(Router.Msg msg)
	{
		// PeerID is cast to byte. Under C#'s default unchecked conversion, a missing peer's -1
		// becomes 255.
		msg.peer_id = (byte)PeerID;
		// With type bit 64 set, the message is written to every router peer slot from index 1 on,
		// skipping slot 0 and empty slots. Otherwise only the slot at dest_peer_id gets it.
		if ((msg.type & 64) != 0)
		{
			var peers = ServiceServer.Singleton.router.peers;
			for (int i = 1; i < peers.Length; i++)
			{
				peers[i]?.write(msg);
			}
		}
		else
			ServiceServer.Singleton.router.peers[msg.dest_peer_id]?.write(msg);
	}

	public virtual void OnDisconnected(AppServer app)
	{
		rpc.OnDisconnected(app);
	}

	public AppServer(RouterServer.Peer peer, AppConfig config) : base(config)
	{
		this.peer = peer;
	}
}

// ----------------

public partial class App : Application
{

	private DispatcherTimer timerTick;
	/// <summary>
	/// A period of 0.1 seconds gives ten ticks per second.
	/// </summary>
	const float TickPeriodSeconds = 0.1f;
	internal static string errorMessage;

	public void Timer_Tick(object sender, EventArgs e)
	{

		// The lock keeps WorkersQueue.update from running at the same time as other code that
		// locks the singleton. Exceptions are logged, so the timer keeps ticking.
		lock (ServiceServer.Singleton)
		{
			try
			{
				WorkersQueue.update();
			}
			catch (Exception e1)
			{
				Log.WriteError("Timer_Tick", e1);
			}
		}
	}

	void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		var msg = e.Exception.ToString();
		Log.Write("Dispatcher_UnhandledException: " + msg);
		Log.Flush();
		// Marking the exception handled keeps the app running. The log is flushed first, and the
		// report with the full log appended is sent later from the main thread queue.
		e.Handled = true;

		MainThreadActions.Add(() =>
		{
			msg = msg + Log.FullLog(0);
			var deviceId = Utils.GlobalConfig.DeviceId;
			ralveto.ExceptionSubmit.Send("DorviLin UnhandledException", msg, product: "editor", RevisionControl.BuildNumber, deviceId, attachLogs: false);
		});
	}

	void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
	{
		var msg = e.Exception.ToString();
		Log.Write("TaskScheduler_UnobservedTaskException: {0}", msg);
		Log.Flush();

		// This exception is reported the same way as a dispatcher exception.
		MainThreadActions.Add(() =>
		{
			msg = msg + Log.FullLog(0);
			var deviceId = Utils.GlobalConfig.DeviceId;
			ralveto.ExceptionSubmit.Send("DorviLin UnobservedTaskException", msg, product: "editor", RevisionControl.BuildNumber, deviceId, attachLogs: false);
		});
	}

	System.IO.FileStream lockStream;

	bool lockWorkingFolder()
	{
		// Makes three attempts, 10 ms apart. errorMessage keeps the last failure text for the
		// startup dialogs and is cleared on success.
		for (int i = 3; i > 0; i--)
		{
			try
			{
				var fn = System.IO.Path.Combine(Utils.GlobalConfig.WindowsWorkingFolder(), ".lock");
				// Opening with ReadWrite access and FileShare.Read fails while another process
				// holds the file open for writing, so a second instance cannot lock the same
				// folder. The lock lasts as long as lockStream stays open.
				lockStream = new System.IO.FileStream(fn, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
				errorMessage = null;
				return true;
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
				Thread.Sleep(10);
			}
		}
		return false;
	}

	/// <summary>
	/// Returns true only when the user clicks Yes. If reading the working folder throws, that
	/// exception's message is appended in place of the rest of the text.
	/// </summary>
	private static bool showErrorMessageYesNo(string msg)
	{
		try
		{
			msg = msg + "\n";
			msg = msg + errorMessage;
			msg = msg + "\n\nCurrent working folder: '";
			msg = msg + Utils.GlobalConfig.WindowsWorkingFolder() + "'";
			msg = msg + "\n\nWorking folder is used to store the local cache of the models. You can define the new location for the working folder to resolve the problem. All local projects and unsynced changes will not be available in Evvirel after that, but you can copy the contents from the old working folder manually.\n\nDo you wish to change the working folder location now?";
		}
		catch (Exception e)
		{
			msg = msg + " : " + e.Message;
		}
		return MessageBox.Show("Startup error : " + msg, "DorviLin", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
	}
	static void showErrorMessage(string msg)
	{
		try
		{
			msg = msg + "\n";
			msg = msg + errorMessage;
			msg = msg + "\n\nCurrent working folder: '";
			msg = msg + Utils.GlobalConfig.WindowsWorkingFolder() + "'";
		}
		catch (Exception e)
		{
			msg = msg + " : " + e.Message;
		}
		MessageBox.Show("Startup error : " + msg, "DorviLin");
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		string[] cmdLine = e?.Args is { Length: > 0 } ? e.Args : Array.Empty<string>();
		// An "info" argument marks an installer run, and only then is the user offered a new
		// working folder.
		var isRunFromInstaller = cmdLine.Contains("info");

		// Retries until the lock succeeds. A refusal or a cancelled dialog shuts down with -1, and
		// an accepted folder is saved before the next try.
		while (true)
		{
			if (lockWorkingFolder())
				break;
			if (!isRunFromInstaller || !showErrorMessageYesNo("Working folder is locked."))
			{
				OnServerExit(-1);
				return;
			}
			var f = new System.Windows.Forms.FolderBrowserDialog();
			f.Description = "Specify the new working folder location. This must not be a network location.";
			if (f.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			{
				OnServerExit(-1);
				return;
			}
			Utils.GlobalConfig.SetWindowsWorkingFolder(f.SelectedPath);
		}

		if (!ServiceServer.Singleton.Begin())
		{
			showErrorMessage("Unexpected error.");
			OnServerExit(-1);
			return;
		}

		// Stores the UI synchronization context so AsyncUtil can post work back to this thread.
		AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current;

		// With explicit shutdown, closing windows does not end the process; Shutdown has to be
		// called, as OnServerExit does.
		ShutdownMode = ShutdownMode.OnExplicitShutdown;
		Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
		Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");

		HostApp.set(HostApp.Runtime.PC, HostApp.Id.DorviLin);
		Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;

		TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
		// Revision control, the marker cache and web downloads all use the working folder settled
		// above.
		RevisionControl.cloudProjectsPath = Utils.GlobalConfig.GetWorkingFolder();
		vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
		Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);

		Utils.LogHelper.InitializeLog("service");
		timerTick = new DispatcherTimer(DispatcherPriority.Normal);
		timerTick.Tick += Timer_Tick;
		timerTick.Interval = TimeSpan.FromSeconds(TickPeriodSeconds);
		timerTick.Start();

		ServiceServer.Singleton.appShare.OnlineStart();

		MainThreadActions.Add(() =>
		{
			ServiceServer.Singleton.appShare.launchImportSheduler();
		});

		// These hold the last logged values. Starting at zero makes the first check log whenever
		// either value is above its threshold.
		long prevFreeSpace = 0, prevMem = 0;
		void printInfo()
		{
			string diskInfo;
			long freeSpace = 0;
			try
			{
				var diskInfoGlobalConfig = new DriveInfo(Utils.GlobalConfig.GetWorkingFolder());
				freeSpace = diskInfoGlobalConfig.AvailableFreeSpace;
				diskInfo = diskInfoGlobalConfig.AvailableFreeSpace.ToMBString() + " on " + diskInfoGlobalConfig.Name;
			}
			catch (Exception e)
			{
				diskInfo = "disk space n/a (" + e.Message + ")";
			}

			var mem = DeviceInfo.GetAvailMem();

			// Memory is compared with the constant 100 MB (104,857,600 bytes), and disk with
			// DiskThreshold. For example, free RAM moving from 2,000 MB to 1,950 MB stays under
			// the threshold and logs nothing. If DriveInfo throws, freeSpace is compared as 0.
			if (Math.Abs(mem - prevMem) > DefaultDiskThresholdInBytes || Math.Abs(prevFreeSpace - freeSpace) > DiskThreshold)
			{
				prevMem = mem;
				prevFreeSpace = freeSpace;
				Log.Write("available: " + mem.ToMBString() + " RAM, " + diskInfo);
			}

			// printInfo queues itself again with PrintInfoTimeout, 15 by default, so the check
			// keeps repeating.
			MainThreadActions.Add(PrintInfoTimeout, printInfo);
		}

		MainThreadActions.Add(printInfo);
	}

	static int PrintInfoTimeout { get; set; } = DefaultPrintInfoTimeoutInSeconds;

	/// <summary>
	/// Conditional("DEBUG") removes calls to this method from non-DEBUG builds, so those builds
	/// keep the defaults.
	/// </summary>
	[Conditional("DEBUG")]
	internal static void SetPrintInfoParams(int timeoutSec, long diskThresholdBytes)
	{
		PrintInfoTimeout = timeoutSec;
		DiskThreshold = diskThresholdBytes;
	}

	const int DefaultPrintInfoTimeoutInSeconds = 15;
	const long DefaultDiskThresholdInBytes = 1024 * 1024 * 100;
	static long DiskThreshold { get; set; } = DefaultDiskThresholdInBytes;

	[Conditional("DEBUG")]
	internal static void ResetPrintInfoParams()
	{
		PrintInfoTimeout = DefaultPrintInfoTimeoutInSeconds;
		DiskThreshold = DefaultDiskThresholdInBytes;
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// The service and revision control end first, then the log is closed, and the exception
		// handlers are removed last.
		ServiceServer.Singleton.End();
		RevisionControl.Terminate();

		Utils.LogHelper.CloseLog();
		Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
		TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
	}

	public void OnServerExit(int exitCode)
	{
		Shutdown(exitCode);
	}
}
