/*
 * Serves the share-level RPCs of the hub: named lock hosts for projects and databases, the online
 * account state (proxy, login with two-factor, SSO, logout), and launching child applications that
 * connect back. The proxy, login, two-factor, SSO and logout handlers run one at a time: each sets
 * online_requesting, works on Task.Run, then clears the flag under a lock on
 * ServiceServer.Singleton and answers with a fresh Web.ShareOnlineGetMsg. OnlineStart wires the
 * event broadcasts; until it finishes, state requests are deferred and replication skips the
 * online messages. launch tags every child with a counter in an environment variable, then waits
 * until OnConnected reports a client carrying the same value, polling for exit and timeout on the
 * main thread. Processes launched with keepProcessPointer are remembered per AppServer so
 * CloseAppProcess can end them later.
 */
using amazon.lib;
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using vim;
using Utils = ralveto.Utils;

namespace DorviLin
{
	public class AppShareMasterServer : AppServer
    {
		/// <summary>
		/// Lock hosts keyed by lower-cased folder path, created on first request and not removed in
		/// this class, so each key keeps one LockHostServer whose queue decides who holds the lock.
		/// </summary>
		private readonly Dictionary<string, LockHostServer> mapLockHostProject = new Dictionary<string, LockHostServer>();
		/// <summary>
		/// Hands answer to requestLock as its callback; that callback replies with null and carries
		/// no payload.
		/// </summary>
		public void rpcLockHostProject(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
			LockHostServer.Lock(mapLockHostProject, "LockHostProject", from, data, answer, progress);
		}

		/// <summary>
		/// Separate from mapLockHostProject, so a project lock and a DB lock on the same path are
		/// distinct objects whose ids start with LockHostProject and LockHostDB.
		/// </summary>
		private readonly Dictionary<string, LockHostServer> mapLockHostDB = new Dictionary<string, LockHostServer>();
		public void rpcLockHostDB(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			LockHostServer.Lock(mapLockHostDB, "LockHostDB", from, data, answer, progress);
		}
		/// <summary>
		/// Called for a newly replicated app; onlyActive true means only hosts with a current
		/// holder are announced, and idle ones are skipped.
		/// </summary>
		void onReplicatedLockHost(AppCommon app)
		{
			foreach (var item in mapLockHostProject)
				item.Value.replicate(app, true);
			foreach (var item in mapLockHostDB)
				item.Value.replicate(app, true);
		}


		/// <summary>
		/// Builds the current online state message used by state replies and broadcasts.
		/// </summary>
		byte[] onlineGetMsg(bool doesErrorHappen = false) { return MsgOnline.SerializeToBytes(Web.ShareOnlineGetMsg(false)); }
		/// <summary>
		/// Set at the end of OnlineStart; before that, state requests are deferred and OnReplicated
		/// sends no online state.
		/// </summary>
		bool online_started = false;
		public void rpcRequestOnlineState(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			//для автоматического входа нужно дождаться когда проверится тикет
			if (!online_started || (UserInfo.CurrentUser != null && !RevisionControl.TicketCheckedAfterStartup))
			{
				// The deferred answer does not test the condition again; it sends whatever state
				// exists when the action runs.
				vim.MainThreadActions.Add(3, () => { answer(onlineGetMsg()); });
				return;
			}
			answer(onlineGetMsg());
		}
		/// <summary>
		/// Busy flag shared by the proxy, login, two-factor, SSO and logout handlers; set on the
		/// calling thread and cleared under lock(ServiceServer.Singleton) from the worker task.
		/// </summary>
		bool online_requesting = false;
		public void rpcActionOnlineForceUpdate(AppCommon from, byte[] data)
		{
			Web.CheckConnectForceUpdate();
		}

		public void rpcActionOnlineForceCheckTicket(AppCommon from, byte[] data)
		{
			RevisionControl.RequestCheckTicket();
		}

		public void rpcRequestOnlineProxy(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// A second request while one is in flight gets res = 3 at once and leaves the flag
			// alone.
			if (online_requesting) { var e = Web.ShareOnlineGetMsg(); e.res = 3; answer(MsgOnline.SerializeToBytes(e)); return; }
			online_requesting = true;
			// Stops Web's connection updates before the proxy settings are replaced.
			Web.CheckConnectUpdateStop();
			Task.Run(() =>
			{
				try
				{
					MsgProxySetting req = MsgOnline.Deserialize(data).proxy_setting;
					ralveto.Utils.ProxySetting Proxy = new ralveto.Utils.ProxySetting {
						IsOn = req.IsOn,
						host = req.host,
						port = req.port,
						BypassOnLocal = req.BypassOnLocal,
						Password = req.Password,
						UserName = req.UserName,
					};
					Web.ProxySettings = Proxy;
					// IsOn picks the path: ApplyChangesAndCheck when the proxy is on, TurnProxyOff
					// otherwise; either callback answers with its Result cast to int in res.
					if (Proxy.IsOn)
						Web.ApplyChangesAndCheck((Result result) => {
							var msg = Web.ShareOnlineGetMsg();
							msg.res = (int)result;
							answer(MsgOnline.SerializeToBytes(msg));
						});
					else
						Web.TurnProxyOff((Result result) => {
							var msg = Web.ShareOnlineGetMsg();
							msg.res = (int)result;
							answer(MsgOnline.SerializeToBytes(msg));
						});
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
					var msg = Web.ShareOnlineGetMsg();
					// res = -3 with the exception text in res_info is the reply each online
					// handler here sends for an unexpected exception.
					msg.res = -3;
					msg.res_info = e.ToString();
					answer(MsgOnline.SerializeToBytes(msg));
				}
				finally
				{
					// Cleared in finally, so the flag is released on success and on failure alike.
					lock (ServiceServer.Singleton)
						online_requesting = false;
				}
			});
		}

		/// <summary>
		/// One Usr instance holds the online session across login, two-factor, SSO, logout and the
		/// ticket Restore in OnlineStart.
		/// </summary>
		Usr online_usr = new Usr();
		public void rpcRequestOnlineLogin2fa(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			if (online_requesting) { var e = Web.ShareOnlineGetMsg(); e.res = 3; answer(MsgOnline.SerializeToBytes(e)); return; }
			// Login needs Web.IsConnected to be exactly true; false or null gets res = -21 without
			// setting the busy flag.
			if (Web.IsConnected != true) { var e = Web.ShareOnlineGetMsg(); e.res = -21; answer(MsgOnline.SerializeToBytes(e)); return; }
			online_requesting = true;
			Task.Run(async () => {
				try
				{
					MsgOnline req = MsgOnline.Deserialize(data);
					// The region travels as JSON text; when it is absent, region stays null for
					// the Usr call.
					vim.ServerNode region = null; if (req.region != null) region = JsonMapper.ToObject<vim.ServerNode>(req.region);
					// Besides the result, returns a possibly changed region plus a key and a
					// method, which rpcRequestOnline2fa later reads back from the request.
					var (res, region_updated, key, method) = await online_usr.RequestLogin2faAsync(req.email, req.pwd, region).ConfigureAwait(false);
					// The flag is cleared before the reply is sent, so the client can start the
					// next step as soon as it receives it.
					var msg = Web.ShareOnlineGetMsg(); lock (ServiceServer.Singleton) online_requesting = false;
					// region is only overwritten when the server returned a new one.
					if (region_updated != null) msg.region = JsonMapper.ToJson(region_updated);
					msg.res = (int)res.res;
					msg.res_info = res.info;
					msg.key = key;
					msg.method = method;
					answer(MsgOnline.SerializeToBytes(msg));
				}
				catch (Exception e)
				{
					lock (ServiceServer.Singleton)
						online_requesting = false;
					SLog.Write(e.ToString());
					var msg = Web.ShareOnlineGetMsg();
					msg.res = -3;
					msg.res_info = e.ToString();
					answer(MsgOnline.SerializeToBytes(msg));
				}
			});
		}

		public void rpcRequestOnline2fa(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			if (online_requesting) { var e = Web.ShareOnlineGetMsg(); e.res = 3; answer(MsgOnline.SerializeToBytes(e)); return; }
			if (Web.IsConnected != true) { var e = Web.ShareOnlineGetMsg(); e.res = -21; answer(MsgOnline.SerializeToBytes(e)); return; }
			online_requesting = true;
			Task.Run(async () => {
				try
				{
					MsgOnline req = MsgOnline.Deserialize(data);
					vim.ServerNode region = null; if (req.region != null) region = JsonMapper.ToObject<vim.ServerNode>(req.region);
					// Completes the two-factor step with the key and method from the login step
					// plus req.code.
					var res = await online_usr.Request2faAsync(req.email, region, req.key, req.code, req.method).ConfigureAwait(false);
					var msg = Web.ShareOnlineGetMsg(); lock (ServiceServer.Singleton) online_requesting = false;
					msg.res = (int)res.res;
					msg.res_info = res.info;
					answer(MsgOnline.SerializeToBytes(msg));
				}
				catch (Exception e)
				{
					lock (ServiceServer.Singleton)
						online_requesting = false;
					SLog.Write(e.ToString());
					var msg = Web.ShareOnlineGetMsg();
					msg.res = -3;
					msg.res_info = e.ToString();
					answer(MsgOnline.SerializeToBytes(msg));
				}
			});
		}

		public void rpcRequestOnlineLogout(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// Unlike login, logout does not require Web.IsConnected.
			if (online_requesting) { var e = Web.ShareOnlineGetMsg(); e.res = 3; answer(MsgOnline.SerializeToBytes(e)); return; }
			online_requesting = true;
			Task.Run(async () => {
				// If RequestLogoutAsync throws, online_requesting is cleared and res = -3 is sent.
				try
				{
					var res = await online_usr.RequestLogoutAsync().ConfigureAwait(false);
					var msg = Web.ShareOnlineGetMsg(); lock (ServiceServer.Singleton) online_requesting = false;
					msg.res = (int)res.res;
					msg.res_info = res.info;
					answer(MsgOnline.SerializeToBytes(msg));
				}
				catch (Exception e)
				{
					lock (ServiceServer.Singleton)
						online_requesting = false;
					SLog.Write(e.ToString());
					var msg = Web.ShareOnlineGetMsg();
					msg.res = -3;
					msg.res_info = e.ToString();
					answer(MsgOnline.SerializeToBytes(msg));
				}
			});
		}
		public void rpcRequestOnlineSSO(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// SSO has no connection check either.
			if (online_requesting) { var e = Web.ShareOnlineGetMsg(); e.res = 3; answer(MsgOnline.SerializeToBytes(e)); return; }
			online_requesting = true;
			Task.Run(async () => {
				try
				{
					MsgOnline req = MsgOnline.Deserialize(data);
					vim.ServerNode region = null; if (req.region != null) region = JsonMapper.ToObject<vim.ServerNode>(req.region);
					// The ticket passed on is built from req.ticket and req.ticket_temporary by
					// Utils.CreateTicket.
					var res = await online_usr.SsoLogedinAsync(region, req.email, Utils.CreateTicket(req.ticket, req.ticket_temporary)).ConfigureAwait(false);
					var msg = Web.ShareOnlineGetMsg(); lock (ServiceServer.Singleton) online_requesting = false;
					// The answer echoes the request's region text and sets no res_info.
					msg.region = req.region;
					msg.res = (int)res.res;
					answer(MsgOnline.SerializeToBytes(msg));
				}
				catch (Exception e)
				{
					lock (ServiceServer.Singleton)
						online_requesting = false;
					SLog.Write(e.ToString());
					var msg = Web.ShareOnlineGetMsg();
					msg.res = -3;
					msg.res_info = e.ToString();
					answer(MsgOnline.SerializeToBytes(msg));
				}
			});
		}
		public void rpcRequestOnlineLoginFinish(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			if (online_requesting) { var e = Web.ShareOnlineGetMsg(); e.res = 3; answer(MsgOnline.SerializeToBytes(e)); return; }
			// Finishing login requires Web.IsConnected to be true, like the other login steps.
			if (Web.IsConnected != true) { var e = Web.ShareOnlineGetMsg(); e.res = -21; answer(MsgOnline.SerializeToBytes(e)); return; }
			online_requesting = true;
			Task.Run(async () => {
				// Like logout, an exception here clears the busy flag and answers res = -3.
				try
				{
					var res = await online_usr.RequestLoginFinishAsync().ConfigureAwait(false);
					var msg = Web.ShareOnlineGetMsg(); lock (ServiceServer.Singleton) online_requesting = false;
					msg.res = (int)res.res;
					msg.res_info = res.info;
					answer(MsgOnline.SerializeToBytes(msg));
				}
				catch (Exception e)
				{
					lock (ServiceServer.Singleton)
						online_requesting = false;
					SLog.Write(e.ToString());
					var msg = Web.ShareOnlineGetMsg();
					msg.res = -3;
					msg.res_info = e.ToString();
					answer(MsgOnline.SerializeToBytes(msg));
				}
			});
		}

		/// <summary>
		/// Pushes the state to every connected app; hooked to the login, avatar and ready events in
		/// OnlineStart.
		/// </summary>
		void onlineBroadcast()
		{
			rpc.actionBroadcast("rpcActionOnline", onlineGetMsg());
		}
		/// <summary>
		/// Exists so the bool-taking OnCurrentUserLogout event can be subscribed.
		/// </summary>
		void onlineLogoutBroadcast(bool doesErrorHappen)
		{
			rpc.actionBroadcast("rpcActionOnline", onlineGetMsg(doesErrorHappen));
		}
		/// <summary>
		/// Both arguments are ignored: any change of IsConnected, including to or from null,
		/// triggers a broadcast.
		/// </summary>
		void onlineOnIsConnectedChanged(bool? prev, bool? cur)
		{
			onlineBroadcast();
		}
		/// <summary>
		/// A newly replicated app gets online state and clock offset only once OnlineStart has
		/// finished.
		/// </summary>
		void onlineOnReplicated(AppServer to)
		{
			if (online_started)
			{
				rpc.action("rpcActionOnline", onlineGetMsg(), to);
				rpc.action("rpcActionClockOffset", clockOffsetMsg(), to);
			}
		}

		/// <summary>
		/// While this lock is held, Web.checkConnectUpdateDelegate (set in OnlineStart) returns
		/// false.
		/// </summary>
		RPC.LockHost lockHostConnection = new RPC.LockHost();
		public void rpcLockHostConnection(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			lockHostConnection.requestLock(from, () => { answer(null); }, progress);
		}

		/// <summary>
		/// updated stamps when the message was built, alongside ralveto.Utils.LocalClockOffset.
		/// </summary>
		byte[] clockOffsetMsg() { return MsgClockOffset.SerializeToBytes(new MsgClockOffset() { offset = ralveto.Utils.LocalClockOffset, updated = DateTime.Now }); }
		void clockOffsetBroadcast()
		{
			rpc.actionBroadcast("rpcActionClockOffset", clockOffsetMsg());
		}

		/// <summary>
		/// Subscribes every broadcast handler before starting the connection check and restoring
		/// the ticket, so events raised by those steps already reach clients.
		/// </summary>
		public void OnlineStart()
		{
			Web.OnIsConnectedChanged += onlineOnIsConnectedChanged;
			Web.OnClockOffsetChanged += clockOffsetBroadcast;
			RevisionControl.OnCurrentUserLogin += onlineBroadcast;
			RevisionControl.OnCurrentUserLoginTemporary += onlineBroadcast;
			RevisionControl.OnCurrentUserLogout += onlineLogoutBroadcast;
			RevisionControl.OnCurrentUserAvatar += onlineBroadcast;
			RevisionControl.OnCurrentUserReady += onlineBroadcast;

			// Connection updates are allowed only while nobody holds lockHostConnection.
			Web.checkConnectUpdateDelegate = () => {
				return !lockHostConnection.IsLocked;
			};
			Web.CheckConnectStart(false);

			var restored = online_usr.Restore();
			SLog.Write($"Restore ticket: {restored}");

			if (!UserInfo.IsLogin)
				onlineBroadcast();
			// Set last, so rpcRequestOnlineState keeps deferring and OnReplicated keeps quiet
			// until the subscriptions and the restore are done.
			online_started = true;
		}

		/// <summary>
		/// Each location lookup tries the per-user registry key first and falls back to the
		/// machine-wide key when the user value is null or empty.
		/// </summary>
		string getViewerLocation()
		{
			var location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, @"Software\Evvirel SA\Beldelin\Viewer", "Location");
			if (string.IsNullOrEmpty(location))
				return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Evvirel SA\Beldelin\Viewer", "Location");
			return location;
		}

		string getEditorLocation()
		{
			var location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, @"Software\Evvirel SA\Beldelin\Editor", "Location");
			if (string.IsNullOrEmpty(location))
				return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Evvirel SA\Beldelin\Editor", "Location");
			return location;
		}

		string getServiceGUILocation()
		{
			var location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, @"Software\Evvirel SA\Beldelin\Service", "LocationGUI");
			if (string.IsNullOrEmpty(location))
				return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Evvirel SA\Beldelin\Service", "LocationGUI");
			return location;
		}

		/// <summary>
		/// A non-empty envVariable carries args through that environment variable instead of the
		/// command line; null or empty sends args as Arguments.
		/// </summary>
		void launch(string location, string args, string envVariable, bool keepProcessPointer, Action<AppServer> onLaunchEnd)
		{
			var todo = new ProcessStartInfo(location);
			if (string.IsNullOrEmpty(envVariable))
				todo.Arguments = args;
			else
				todo.EnvironmentVariables[envVariable] = args;
			launch(todo, keepProcessPointer, onLaunchEnd);
		}

		/// <summary>
		/// Starts a process and reports the AppServer that connects back from it, or null on start
		/// failure, exit or timeout. Each launch gets a unique counter in BELDELIN_CLIENT, and
		/// new_app matches the connecting client by that value. The callback is taken and nulled
		/// before it is invoked, so it fires exactly once whichever path finishes first.
		/// </summary>
		void launch(ProcessStartInfo processStartInfo, bool keepProcessPointer, Action<AppServer> onLaunchEnd, TimeSpan timeout = default, CancellationToken? cancellationToken = null)
		{
			// Local copy captured by the nested functions; setting it to null is how they mark the
			// launch as finished.
			var callback = onLaunchEnd;
			var startTime = DateTime.Now;
			// default means five minutes, so a caller cannot ask for a zero timeout.
			if (timeout == default)
				timeout = TimeSpan.FromMinutes(5);
			// Counter shared by all instances; the third launch, for example, gets "3" as its
			// environment value.
			var environment = (++environment_counter).ToString();
			Process processPtr = null;
			// Static local so the same delegate can be removed inside the handler; it only logs
			// the exit code.
			static void Process_OnExited(object sender, EventArgs e)
			{
				if (sender is not Process p)
					return;

				p.Exited -= Process_OnExited;
				Log.Write($"Process '{p.ProcessName}' #{p.Id} exited with code {p.ExitCode}");
			}
			// Subscribed before Start, so a client that connects very quickly is not missed.
			eventOnConnected += new_app;
			try
			{
				// Environment variables need a direct start (the default of the hub's original runtime; net48's is the shell).
				processStartInfo.UseShellExecute = false;
				processStartInfo.Environment["BELDELIN_CLIENT"] = environment;
				Log.Write("Launch " + processStartInfo.FileName + ", counter: " + environment);
				if (!string.IsNullOrEmpty(processStartInfo.Arguments))
					Log.Write("arg: " + processStartInfo.Arguments);
				// net48 has no ArgumentList: every argument is in Arguments, logged above.
				processPtr = new Process
				{
					StartInfo = processStartInfo,
					EnableRaisingEvents = true
				};

				processPtr.Exited += Process_OnExited;
				processPtr.Start();
				Log.Write($"process '{processPtr?.ProcessName}' #{processPtr?.Id} started");
				// Polling runs on the main thread; check_app re-queues itself until one path
				// finishes the launch.
				vim.MainThreadActions.Add(check_app);
			}
			catch (Exception e)
			{
				// On a start failure the subscription is dropped and the caller gets null straight
				// away.
				eventOnConnected -= new_app;
				Log.Write($"Error: location = {processStartInfo.FileName}: {e}");
				var save_f = callback; callback = null;
				save_f.Invoke(null);
				return;
			}
			void check_app()
			{
				if (callback == null) return;
				// Kills when cancellation is requested, or when the timeout has passed and the
				// process is still running; with the five-minute default, a child not connected
				// after five minutes is killed, and kill errors are only logged.
				if ((cancellationToken is { IsCancellationRequested: true }) || (DateTime.Now > startTime + timeout) && !processPtr.HasExited)
				{
					try
					{
						processPtr.Kill();
						Log.Write($"Failed to wait for connection to {processStartInfo.FileName} after {timeout}, kill process");
					}
					catch (Exception e)
					{
						Log.Write($"Exception while trying to kill task: {e}");
					}
				}
				// An exited process, whether killed or ended on its own, finishes the wait with
				// null.
				if (processPtr.HasExited)
				{
					var save_f = callback; callback = null;
					eventOnConnected -= new_app;
					save_f.Invoke(null);
					Log.Write("NOT Launched " + processStartInfo.FileName + ", counter: " + environment);
					return;
				}
				vim.MainThreadActions.Add(check_app);
			}
			// Runs for every connecting app; only the one whose env equals this launch's counter
			// completes it, others are ignored.
			void new_app(AppServer app, string env)
			{
				if (callback == null) return;
				if (string.Equals(env, environment))
				{
					var save_f = callback; callback = null;
					eventOnConnected -= new_app;
					// Kept only on request, so CloseAppProcess can later find the Process for this
					// app.
					if ((app != null) && keepProcessPointer)
					{
						lock (_appProcessesLocker)
						{
							_appProcesses.Add(app, processPtr);
						}
					}
					save_f.Invoke(app);
					Log.Write("Launched " + processStartInfo.FileName + ", counter: " + environment);
				}
			}
		}

		/// <summary>
		/// Guards _appProcesses for adds in new_app and removal in CloseAppProcess.
		/// </summary>
		private readonly object _appProcessesLocker = new object();
		private readonly Dictionary<AppServer, Process> _appProcesses = new Dictionary<AppServer, Process>();

		public void LaunchServiceGUI(Action<AppServer> result)
		{
			// The service GUI is not kept in _appProcesses.
			launch(getServiceGUILocation(), null, null, false, result);
		}
		public void LaunchEditor(string arg, Action<AppServer> result)
		{
			if (!string.IsNullOrEmpty(arg)) arg = ProcessArguments.Quote(arg);
			// Kept, so that its requester's close request (the scheduler's, once the import is done) ends it.
			launch(getEditorLocation(), arg, null, true, result);
		}
		public void LaunchViewer(string arguments, Action<AppServer> finalizer)
		{
			launch(getViewerLocation(), arguments, null, false, finalizer);
		}
		public void LaunchCad(string location, string arg, string envVariable, bool keepProcessPointer, Action<AppServer> result)
		{
			launch(location, arg, envVariable, keepProcessPointer, result);
		}
		public void LaunchCad(ProcessStartInfo processStartInfo, bool keepProcessPointer, Action<AppServer> result, TimeSpan timeout = default, CancellationToken? cancellationToken = null)
		{
			launch(processStartInfo, keepProcessPointer, result, timeout, cancellationToken);
		}

		/// <summary>
		/// Answers false at once when the app has no kept process or was already closed; the entry
		/// is removed before any close attempt, so a second call for the same app reports false.
		/// </summary>
		public void CloseAppProcess(AppServer app, int softTimeoutInSeconds, Action<bool> answer = null)
		{
			Process process;
			bool closed;
			lock (_appProcessesLocker)
			{
				closed = _appProcesses.TryGetValue(app, out process) && _appProcesses.Remove(app);
			}
			if (!closed)
			{
				answer?.Invoke(false);
				return;
			}
			try
			{
				// Tries a soft close with CloseMainWindow first and kills only when that returns
				// false.
				if (!process.HasExited)
				{
					Log.Write($"try to close process window '{process.ProcessName}' #{process.Id}...");
					if (!process.CloseMainWindow())
					{
						Log.Write("  main window unavailable, killing the process...");
						process.Kill();
					}
				}
			}
			catch (Exception e)
			{
				Log.Write("CloseAppProcess exception: {0}", e.ToString());
			}
			// The wait runs on a worker task; answer gets whether the process ended.
			Task.Run(() =>
			{
				bool exited = WaitForExitOrKill(process, softTimeoutInSeconds);
				answer?.Invoke(exited);
			});
		}

		/// <summary>
		/// Example: softTimeoutInSeconds 3 gives up to three 1-second waits; a process still alive
		/// then is killed and given up to 5 more seconds. Zero or negative skips straight to the
		/// kill check.
		/// </summary>
		private static bool WaitForExitOrKill(Process process, int softTimeoutInSeconds)
		{
			bool exited = process.HasExited;
			try
			{
				for (int counter = softTimeoutInSeconds; counter > 0 && !exited; counter--)
				{
					exited |= process.WaitForExit(1000);
				}
			}
			catch (Exception e)
			{
				Log.Write($"CloseAppProcess exception: {e}");
				// After an exception, HasExited decides instead.
				exited |= process.HasExited;
			}

			if (!exited)
			{
				Log.Write($"Process '{process.ProcessName}' #{process.Id} still alive, killing the process...");
				try
				{
					process.Kill();
					exited |= process.WaitForExit(5000);
				}
				catch (Exception e)
				{
					Log.Write($"process.Kill : {e}");
					exited |= process.HasExited;
				}
			}
			return exited;
		}

		public void rpcRequestValidateUNC(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// Resolves the path asynchronously and answers with the resulting string.
			ralveto.Utils.RequestGetUNCPath(MsgArg.Deserialize(data).asString, (res) => { answer(MsgArg.SerializeToBytes(new MsgArg() { asString = res })); });
		}

		public void rpcOnEnableConnect(AppCommon from, byte[] data)
		{
			var enable = MsgArg.Deserialize(data).asBool.val;
			ServiceServer.Singleton.router.enable_connect = enable;
		}

		public void rpcOnExitServiceAndStartViewer(AppCommon from, byte[] data)
		{
			// After 0.2 on the main thread, starts the viewer without waiting for it to connect,
			// then asks the App to exit with -1.
			vim.MainThreadActions.Add(0.2, () => {
				LaunchViewer(null, _ => {});
				(Application.Current as App)?.OnServerExit(-1);
			});
		}

		/// <summary>
		/// At most one scheduler runs: an existing one returns, and a launch in progress only ORs
		/// in activateGUI so a GUI request is not lost.
		/// </summary>
		public void launchImportSheduler(bool activateGUI = false)
		{
			if (importSheduler != null)
				return;
			if (importShedulerLaunching)
			{
				importShedulerActivateGUI |= activateGUI;
				return;
			}
			importShedulerActivateGUI = activateGUI;

			importShedulerLaunching = true;
			LaunchServiceGUI((AppServer app) => {
				importShedulerLaunching = false;
				// Anything that is not an AppShareGUIMirrorServer, including null from a failed
				// launch, leaves importSheduler null so the next activation launches again.
				importSheduler = app as AppShareGUIMirrorServer;
				if (importSheduler == null)
				{
					Log.Write("Error launching ImportSheduler");
					return;
				}
				// The reply ends that scheduler run: importSheduler is reset whatever the result.
				importSheduler.rpc.request("rpcRequestImportShedule", MsgArg.FromBool(importShedulerActivateGUI).ToBytes(), (RPC.Result res, byte[] data) => {
					if (res != RPC.Result.Ok)
						Log.Write($"ImportSheduler rpc.error: {res}");
					importSheduler = null;
					if (data == null) return;
					try
					{
						var dt = MsgArg.Deserialize(data);
						if (dt.asUInt64 is not null)
						{
							// The reply carries ticks of the next run time and one second is
							// added; ticks 30.4 s ahead give 31.4 s, after which the scheduler is
							// launched again, while a time more than 1 s in the past schedules
							// nothing.
							TimeSpan sleepTime = new DateTime((long)dt.asUInt64.val) - DateTime.Now;
							var sleepSeconds = sleepTime.TotalSeconds + 1;
							if (sleepSeconds > 0)
							{
								Log.Write($"ImportSheduler.doSleep {sleepSeconds}sec");
								vim.MainThreadActions.Add(sleepSeconds, () => { rpcActionActivateImportSheduler(null, null); });
							}
						}
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				});
			});
		}
		private AppShareGUIMirrorServer importSheduler = null;
		bool importShedulerLaunching = false;
		bool importShedulerActivateGUI = false;
		/// <summary>
		/// With no running scheduler this launches one without the GUI flag; otherwise the action
		/// is forwarded to it.
		/// </summary>
		public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
		{
			if (importSheduler == null)
			{
				launchImportSheduler(false);
				return;
			}
			importSheduler.rpc.action("rpcActionActivateImportSheduler", null, importSheduler);
		}
		public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
		{
			if (importSheduler == null)
			{
				launchImportSheduler(true);
				return;
			}
			importSheduler.rpc.action("rpcActionActivateImportShedulerGUI", null, importSheduler);
		}

		/// <summary>
		/// Static, so OnConnected of any instance reaches the pending launches of all instances;
		/// each launch adds and removes its own new_app.
		/// </summary>
		static Action<AppServer, string> eventOnConnected;
		public void OnConnected(AppServer app, string environment)
        {
			eventOnConnected?.Invoke(app, environment);
		}
		/// <summary>
		/// Replication sends the online state first, then the active lock hosts.
		/// </summary>
		public void OnReplicated(AppServer to)
        {
			onlineOnReplicated(to);
			onReplicatedLockHost(to);
		}

		/// <summary>
		/// Incremented per launch; its text is the environment value matched in OnConnected.
		/// </summary>
		static int environment_counter = 0;
		public AppShareMasterServer(RouterServer.Peer peer)
			: base(peer, new AppConfig("Share") { type = AppType.Share, major_version = 0, minor_version = 1 })
		{
		}

		public override void RequestLogFiles(Action<List<string>> answer)
		{
			ralveto.Utils.LogHelper.RequestLogFiles(answer);
		}

		/// <summary>
		/// Lock host whose id joins the lock kind and folder with '+', such as LockHostDB+c:\data;
		/// each change is sent as rpcActionLockHost.
		/// </summary>
		class LockHostServer : RPC.LockHost
		{
			public string ID { get; private set; }
			public string ProjectFolder { get; private set; }
			public void replicate(AppCommon to, bool onlyActive = false)
			{
				// The head of the queue is the current holder; it is read under lock(this) and the
				// message is built outside it.
				var active_app = default(Item);
				lock (this)
				{
					if (queue.Count > 0)
						active_app = queue.First.Value;
				}
				// -1 tells receivers that nobody holds the lock; with onlyActive such a host sends
				// nothing.
				int active_peerId = -1;
				if (active_app != null)
					active_peerId = active_app.app.PeerID;
				else if (onlyActive)
					return;
				var msg = MsgArg.SerializeToBytes(new MsgArg() {
					asInt = new MsgArgInt() { val = active_peerId },
					asStrings = new MsgStrings() { list = new List<string>() { ID, ProjectFolder } },
				});
				if (to != null)
					ServiceServer.Singleton.appShare.rpc.action("rpcActionLockHost", msg, to);
				else
					ServiceServer.Singleton.appShare.rpc.actionBroadcast("rpcActionLockHost", msg);
			}
			public override string id
			{
				get
				{
					return ID + "+" + ProjectFolder;
				}
			}
			protected override void locked(AppCommon app)
			{
				// Lock and unlock both broadcast to every app (to is null), so the idle state
				// after an unlock is announced too.
				replicate(null, false);
				Log.Write($"{id} locked by {app.PeerID}:{app.config.type}");
			}
			protected override void unlocked(AppCommon app)
			{
				replicate(null, false);
				Log.Write($"{id} unlocked by {app.PeerID}:{app.config.type}");
			}
			static public void Lock(Dictionary<string, LockHostServer> mapLockHost, string id, AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
			{
				// Lower-cased so paths differing only in case share one lock.
				var filename = MsgArg.Deserialize(data).asString.ToLowerInvariant();
				// The map lock makes lookup-or-create and requestLock one step for concurrent
				// requests.
				lock (mapLockHost)
				{
					mapLockHost.TryGetValue(filename, out var item);
					if (item == null)
					{
						item = new LockHostServer(id, filename);
						mapLockHost.Add(filename, item);
					}
					item.requestLock(from, () => { answer(null); }, progress);
				}
			}
			public LockHostServer(string id, string projectFolder)
			{
				ID = id;
				ProjectFolder = projectFolder;
			}
		}
	}
}
