/*
 * Keeps the local process's view of the apps that are connected through a router. Init registers
 * the master app and hooks the router events. Begin asks the router to connect, or to start the
 * service, and then sends a master connect message. router_OnInputMsg turns remote connect
 * messages into mirror clients, kept both in a list and in a map by peer id, and sends other
 * messages to the master or to a mirror by target peer id. The list, the map and the connect flags
 * are read and changed under _locker, and a router disconnect resets everything back to the master
 * alone.
 */
using amazon.lib;
using Evvirel;
using Evvirel.AutoCad;
using Service.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using vim;
using vim.AppOp;
using vim.RPCHelpers;

namespace DorviLin
{
	public class ServiceClient
	{
		public readonly RouterClient router = new RouterClient();
		/// <summary>
		/// apps holds the master plus every mirror; appMap holds only the mirrors, keyed by their
		/// router peer id.
		/// </summary>
		private readonly List<AppClient> apps = new List<AppClient>();
		private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
		private readonly object _locker = new object();
		/// <summary>
		/// Set only when the router answers a master connect message; End and a router disconnect
		/// clear it.
		/// </summary>
		private bool connected;
		/// <summary>
		/// True from Begin until the connect attempt is answered or the connection drops; the wait
		/// loops keep polling while it is set.
		/// </summary>
		private bool wait_connect;
		/// <summary>
		/// Updated only when the attempt succeeds or tryStartService was requested, so a plain
		/// failed probe leaves the previous error state and message.
		/// </summary>
		private bool error_connect;
		private string error_message;
		/// <summary>
		/// Factory for the mirrors of newly announced apps; it defaults to NewAppMirror, and a null
		/// result means the announcement is ignored.
		/// </summary>
		private Func<MsgConnect, AppMirrorClient> _newAppMirror;

		public static ServiceClient Singleton { get; } = new ServiceClient();

		public AppMasterClient appMaster { get; private set; }

		/// <summary>
		/// Matches the active document, the model name and the custom id, all ignoring case; appCad
		/// can come back set even when the result is false, because the matched app is not
		/// connected.
		/// </summary>
		public bool TryFindLoadedAppCad(ralveto.DataModels.Model model, out AppCadMirrorClient appCad)
		{
			appCad = FindApp<AppCadMirrorClient>(cadMirror => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.OrdinalIgnoreCase) && string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.OrdinalIgnoreCase) && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.OrdinalIgnoreCase));
			return appCad?.IsConnected ?? false;
		}

		public int Count(Func<AppCommon, bool> predicate)
		{
			lock (_locker)
			{
				return apps.Count(predicate);
			}
		}

		public AppCommon FindRunningApp(AppType type)
		{
			lock (_locker)
			{
				return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
			}
		}

		public delegate bool AppPredicate<in T>(T app) where T : AppCommon;

		/// <summary>
		/// Returns the first app in insertion order, so the master comes first, that is a T and
		/// passes the predicate; a null predicate accepts any T, and the predicate runs while
		/// _locker is held.
		/// </summary>
		public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
		{
			lock (_locker)
			{
				foreach (AppClient item in apps)
				{
					if (item is T t && (predicate?.Invoke(t) ?? true))
					{
						return t;
					}
				}
			}
			return default(T);
		}

		public AppCommon FindApp(Func<AppClient, bool> predicate)
		{
			lock (_locker)
			{
				return apps.FirstOrDefault(predicate);
			}
		}

		public bool IsConnected
		{
			get
			{
				lock (_locker)
				{
					// Needs both the master connect answer and a non-null appMaster.appShare, so
					// the client is not yet counted as connected right after the router answers.
					return connected && appMaster?.appShare != null;
				}
			}
		}

		public bool IsErrorConnect => error_connect;

		public string ErrorMessage => error_message;

		public event Func<Task> DorviLinDisconnected;

		/// <summary>
		/// Polls every 10 ms: a 30 second timeout gives 30 * 1000 / 10 = 3000 passes, about 30 s,
		/// and a zero or negative timeout gives one check. It stops early once no attempt is
		/// pending and the attempt either failed or appShare is set.
		/// </summary>
		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			int timeoutLoadingService = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int num = ((timeoutLoadingService > 0) ? (timeoutLoadingService * 1000 / 10) : 1);
			for (int i = 0; i < num; i++)
			{
				lock (_locker)
				{
					if (!wait_connect)
					{
						if (!connected)
						{
							break;
						}
						if (appMaster?.appShare != null)
						{
							break;
						}
					}
				}
				Thread.Sleep(10);
			}
			return IsConnected;
		}

		/// <summary>
		/// Same stop rules as WaitConnect, with 30 * 100 = 3000 steps for 30 seconds, but it awaits
		/// Task.Delay and also ends when the context is cancelled; a cancelled delay throws and so
		/// also ends the loop.
		/// </summary>
		public async ValueTask<bool> WaitConnectAsync(Context ctx, int defaultTimeoutSec = 30)
		{
			int timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int steps = 1;
			if (timeout > 0)
			{
				steps = timeout * 100;
			}
			for (int i = 0; i < steps; i++)
			{
				lock (_locker)
				{
					if (!wait_connect)
					{
						if (!connected)
						{
							break;
						}
						if (appMaster?.appShare != null)
						{
							break;
						}
					}
				}
				if (ctx.CancellationToken.IsCancellationRequested)
				{
					break;
				}
				try
				{
					await Task.Delay(10, ctx.CancellationToken);
				}
				catch
				{
					break;
				}
			}
			return IsConnected;
		}

		public AppMirrorClient GetApp(int peer_id)
		{
			lock (_locker)
			{
				appMap.TryGetValue(peer_id, out var value);
				return value;
			}
		}

		/// <summary>
		/// NoInlining keeps Assembly.GetCallingAssembly pointing at the caller of Init, whose RPC
		/// services get registered. Init must run before Begin, since Begin and the router handlers
		/// use appMaster and _newAppMirror.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
		{
			appMaster = _appMaster;
			_newAppMirror = newAppMirror ?? new Func<MsgConnect, AppMirrorClient>(NewAppMirror);
			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;
			apps.Add(_appMaster);
			RPC.RegisterServices(Assembly.GetCallingAssembly());
		}

		/// <summary>
		/// An existing connection reports true at once. Otherwise the router result is handled in
		/// the callback, where success only sends the master connect message, and the true report
		/// waits until a Share app connects.
		/// </summary>
		public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
		{
			int timeoutLoadingService = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			if (WaitConnect(timeoutLoadingService))
			{
				onConnectedCallback?.Invoke(obj: true);
				return;
			}
			Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");
			lock (_locker)
			{
				wait_connect = true;
				error_connect = false;
			}
			router.StartConnectToDorviLinOrStartNew(timeoutLoadingService, tryStartService, delegate(RouterClient.ConnectionResult result)
			{
				bool connected = result.Connected;
				lock (this)
				{
					if (connected)
					{
						Log.Write("ServiceClient: Connecting...");
						MsgConnect obj = new MsgConnect
						{
							config = appMaster.config,
							connect = true,
							master = true,
							environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT")
						};
						// Type 63 is the connect message kind that router_OnInputMsg decodes with
						// MsgConnect.
						Router.Msg msg = new Router.Msg
						{
							buf = MsgConnect.SerializeToBytes(obj),
							type = 63
						};
						// The handler removes itself after the first Share connection, so the
						// callback runs only once. It is subscribed before the request is written.
						if (onConnectedCallback != null)
						{
							appMaster.ActionOnConnected += handler;
						}
						router.write(msg);
					}
					else
					{
						wait_connect = false;
						Log.Write("ServiceClient: Not Connected");
					}
					if (connected || tryStartService)
					{
						error_connect = !connected;
						error_message = result.Error;
					}
				}
				// A failed attempt reports false here, after the lock is left; success reports
				// through handler instead.
				if (onConnectedCallback != null)
				{
					if (!connected)
					{
						onConnectedCallback?.Invoke(obj: false);
					}
				}
				void handler(AppClient app)
				{
					if (app.config.type == AppType.Share)
					{
						appMaster.ActionOnConnected -= handler;
						onConnectedCallback?.Invoke(obj: true);
					}
				}
			});
		}

		/// <summary>
		/// Clears the flags before the router is stopped; End itself leaves apps and appMap as they
		/// are.
		/// </summary>
		public void End()
		{
			lock (_locker)
			{
				connected = false;
				wait_connect = false;
			}
			router.Stop();
		}

		/// <summary>
		/// The app list is copied and reset to the master alone under the lock, and the
		/// notifications run outside it. Each app in the copy is told about each app, itself
		/// included, so n apps give n * n OnDisconnected calls. DorviLinDisconnected is raised in
		/// finally, even if a notification throws.
		/// </summary>
		private void router_OnDisconnect()
		{
			List<AppClient> list;
			lock (_locker)
			{
				connected = false;
				wait_connect = false;
				list = new List<AppClient>(apps);
				apps.Clear();
				apps.Add(appMaster);
				appMap.Clear();
			}
			try
			{
				foreach (AppClient item in list)
				{
					foreach (AppClient item2 in list)
					{
						item.OnDisconnected(item2);
					}
				}
			}
			finally
			{
				this.DorviLinDisconnected?.Invoke();
			}
		}

		private void router_OnInputMsg(Router.Msg msg)
		{
			lock (_locker)
			{
				// Type 63 carries connect and disconnect announcements: a master announcement
				// answers this client's own Begin, and the others describe remote apps.
				if (msg.type == 63)
				{
					MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);
					if (msgConnect.master)
					{
						// A repeated master connect while already connected is ignored.
						if (!connected && msgConnect.connect)
						{
							Log.Write("ServiceClient: Connected");
							connected = true;
							wait_connect = false;
							appMaster.peer_id = msgConnect.router_id;
							appMaster.OnConnected(appMaster);
						}
					}
					else if (connected)
					{
						if (msgConnect.connect)
						{
							// A router id that is already known is ignored, so a duplicate
							// announcement creates no second mirror.
							if (!appMap.ContainsKey(msgConnect.router_id))
							{
								AppMirrorClient appMirrorClient = _newAppMirror(msgConnect);
								if (appMirrorClient != null)
								{
									apps.Add(appMirrorClient);
									appMap.Add(appMirrorClient.peer_id, appMirrorClient);
									appMaster.OnConnected(appMirrorClient);
									// OnStart failures are only logged, and the mirror stays
									// registered.
									try
									{
										appMirrorClient.OnStart();
									}
									catch (Exception value)
									{
										Log.Write($"{value}");
									}
								}
							}
						}
						else if (appMap.TryGetValue(msgConnect.router_id, out var value2))
						{
							// The leaving mirror is removed first, then told of its own
							// disconnect, then every remaining app, the master included, is told;
							// OnEnd errors are only logged.
							value2.isConnected = false;
							apps.Remove(value2);
							appMap.Remove(value2.peer_id);
							value2.OnDisconnected(value2);
							foreach (AppClient app in apps)
							{
								app.OnDisconnected(value2);
							}
							try
							{
								value2.OnEnd();
							}
							catch (Exception value3)
							{
								Log.Write($"{value3}");
							}
						}
					}
				}
				else
				{
					// Data messages that arrive before the master connect are dropped.
					if (!connected)
					{
						return;
					}
					AppCommon value5;
					// The target is the master when peer_id equals its peer id, otherwise a known
					// mirror; unknown targets are dropped.
					if (msg.peer_id == appMaster.peer_id)
					{
						value5 = appMaster;
					}
					else
					{
						if (!appMap.TryGetValue((int)msg.peer_id, out var value4))
						{
							return;
						}
						value5 = value4;
					}
					// The sender must be a mirror in appMap. Senders not found there are dropped,
					// the master's own id included, since the master is never put in appMap.
					if (appMap.TryGetValue((int)msg.src_peer_id, out var value6))
					{
						value5.OnInputMsg(value6, msg);
					}
				}
			}
		}

		/// <summary>
		/// Picks the mirror type for an announced app: the listed AutoCad, Revit and NavisWorks
		/// types get AppCadMirrorClient, any other type gets a plain AppMirrorClient, and a missing
		/// config gives null, so the announcement is skipped.
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			return msgConnect.config?.type switch
			{
				null => null, 
				AppType.Share => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Console => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Viewer => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Editor => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2014 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2014x64 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2015 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2015x64 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2016 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2016x64 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2017 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2017x64 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2018 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.AutoCad_2018x64 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2019 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2020 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2021 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2022 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2023 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2024 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Revit_2025 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.NavisWorks => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				AppType.Autocad_2026 => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config), 
				_ => new AppMirrorClient(msgConnect.router_id, msgConnect.config), 
			};
		}
	}
}
