/*
 * Starts and stops the scheduler service host. StartAsync opens the log and waits for the DorviLin
 * connection, throwing if it fails. It then launches the worker process and points the
 * revision-control, cache and download folders at the working folder before starting web checks.
 * Dispose ends the service client and closes the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using Scheduler.Library.Wrappers;
using ralveto.AppState;
using static ralveto.Utils;
using vim.AppOp;
using HostApp = vim.HostApp;
using Marker = vim.Marker;
using MarkerAPI = vim.MarkerAPI;

namespace Scheduler.Library;

public class ServiceWrapper : IDisposable
{
	readonly AppMasterClient master;
	readonly HostApp.Id _id = default!;
	readonly string _logName = default!;
	readonly ServiceWrapperConfig _config;

	public ServiceWrapper(AppMasterClient master, ServiceWrapperConfig config)
	{
		_config = config;
		this.master = master;
		_id = _config.HostId;
		_logName = _config.LogName;
	}

	public async Task StartAsync()
	{
		LogHelper.InitializeLog(_logName);
		var isConnected = await ConnectToService();

		if (isConnected == false)
			throw new Exception("could not connect to DorviLin");

		await StartWindowsWorker(_config);
		HostApp.set(HostApp.Runtime.CollabSchedulerService, _id);
		RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();
		MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
		Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);
		Win.Configure();
		Marker.api.SetWebAPI(new MarkerWebAPI());
		Web.CheckConnectStart(true);
		
		if (await ServiceClient.Singleton.appMaster.webShareOnlineRequestStateAsync() &&
		    vim.UserInfo.IsLogin)
			Log.Write("Connected to web");
	}

	public static async Task StartWindowsWorker(ServiceWrapperConfig? config = null)
	{
		// A default config is used when none is passed.
		config ??= new ServiceWrapperConfig();

		if (config.DoNotRunSchedulerWorker)
			return;

		var appState = new SchedulerServiceAppStateProvider();
		// Nothing is launched while the service app state reports started; a worker that is
		// already running is stopped before the new one is launched.
		if (appState.IsStarted)
			return;

		var workerAppState = new SchedulerWorkerAppStateProvider();
		if (workerAppState.IsStarted)
			await workerAppState.Stop();


		var workerLocation = config.SchedulerWorkerLocation;

		if (string.IsNullOrEmpty(workerLocation))
		{
			Log.Write("Scheduler worker path is empty");
			return;
		}

		if (File.Exists(workerLocation) == false)
		{
			Log.Write("Scheduler worker path does not exist");
			return;
		}
			
		// The worker runs as a separate process with no console window, and the process handle is
		// not kept.
		Process.Start(new ProcessStartInfo
				{ FileName = workerLocation, CreateNoWindow = true });
		//NOTE: Waiting a bit in case when many services might trying to process same scheduler title 
		//and jobId will change in next second 
		await Task.Delay(TimeSpan.FromSeconds(2));
	}

	Task<bool> ConnectToService()
	{
		// Turns the Begin connection callback into an awaitable bool. TrySetResult ignores any
		// later callback, and the task stays pending if no callback arrives.
		var tcs = new TaskCompletionSource<bool>();

		ServiceClient.Singleton.Init(master, ServiceClient.NewAppMirror);
		ServiceClient.Singleton.Begin(30, true, isConnected => { tcs.TrySetResult(isConnected); });

		return tcs.Task;
	}

	public void Dispose()
	{
		ServiceClient.Singleton.End();
		LogHelper.CloseLog();
	}
}
