/*
 * Keeps one process's connection to a service through a router, and a registry of the peer
 * applications that the service announces. Init stores the master, subscribes to the router's
 * message and disconnect events and puts the master into the app list. Begin then asks the router
 * to connect, or to start the service, and sends a CONNECT_APP request for the master. The reply,
 * handled in router_OnInputMsg, sets the connected flag. Later CONNECT_APP messages add or remove
 * mirror clients, and every other message is routed from one known peer to another. The list, the
 * map and the flags are shared under _locker, and WaitConnect and WaitConnectAsync poll them.
 */
using amazon.lib;
using Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using vim;
using ralveto;
using ralveto.DataModels;

// ReSharper disable IdentifierTypo

namespace DorviLin
{
    public class ServiceClient
	{
		/// <summary>
		/// The router carries every message; Init subscribes this client to its input and
		/// disconnect events.
		/// </summary>
		public readonly RouterClient router = new RouterClient();
		/// <summary>
		/// Holds the master and all mirrors in insertion order, so the lookup methods return the
		/// earliest match.
		/// </summary>
		readonly List<AppClient> apps = new List<AppClient>();
		/// <summary>
		/// Keyed by router peer id and filled only with mirrors, so the master is never found here.
		/// </summary>
		readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

		public static ServiceClient Singleton { get; } = new ServiceClient();

		public event Func<Task> DorviLinDisconnected;

		public AppMasterClient appMaster { get; private set; }


		readonly object _locker = new object();
		bool connected;
		bool wait_connect;
		bool error_connect;
		string error_message;
		/// <summary>
		/// Builds a mirror for each announced peer; Init sets it, falling back to NewAppMirror.
		/// </summary>
		Func<MsgConnect, AppMirrorClient> _newAppMirror;

		/// <summary>
		/// Returns true only when a matching CAD mirror exists and is connected, so appCad can be
		/// non-null while the result is false; file path, model name and custom id are all compared
		/// case-insensitively.
		/// </summary>
		public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
		{
			appCad = FindApp<AppCadMirrorClient>(
				cadMirror => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase) &&
				             string.Equals(cadMirror.ModelName, model.ModelName, StringComparison.InvariantCultureIgnoreCase) &&
				             string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));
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
		/// Scans apps in order and returns the first element of type T that the predicate accepts;
		/// a null predicate accepts any T, and null is returned when nothing matches.
		/// </summary>
		public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
		{
			lock (_locker)
			{
				foreach (AppClient app in apps)
				{
					if (app is T app_t)
					{
						if (predicate?.Invoke(app_t) ?? true)
						{
							return app_t;
						}
					}
				}
				return null;
			}
		}

		public AppCommon FindApp(Func<AppClient, bool> predicate)
		{
			lock (_locker)
			{
				return apps.FirstOrDefault(predicate);
			}
		}

		/// <summary>
		/// True only once the master's connect reply has arrived and the master also has an
		/// appShare.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				lock (_locker)
				{
					return connected && appMaster?.appShare != null;
				}
			}
		}

		/// <summary>
		/// Both values are read without the lock; Begin's router callback sets them.
		/// </summary>
		public bool IsErrorConnect => error_connect;
		public string ErrorMessage => error_message;

		/// <summary>
		/// Polls every TimeDelta ms; for example, a timeout of 30 s gives 30*1000/10 = 3000 checks,
		/// and a timeout of zero or less gives a single check and one sleep.
		/// </summary>
		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			int timeout = Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int steps = timeout > 0 ? timeout * 1000 / TimeDelta : 1;
			for (int i = 0; i < steps; ++i)
			{
				lock (_locker)
				{
					if (!wait_connect)
					{
						// No attempt is pending and nothing is connected, so waiting longer cannot
						// change the result.
						if (!connected)
							break;
						if (appMaster?.appShare != null)
							break;
					}
				}
				Thread.Sleep(TimeDelta);
			}

			return IsConnected;
		}

		/// <summary>
		/// Same polling as WaitConnect but non-blocking; cancellation makes Task.Delay throw, and
		/// the catch turns that into an early exit.
		/// </summary>
		public async ValueTask<bool> WaitConnectAsync(AppOp.Context ctx, int defaultTimeoutSec = 30)
		{
			int timeout = Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int steps = 1;
			if (timeout > 0)
			{
				steps = timeout * 1000 / TimeDelta;
			}

			for (int i = 0; i < steps; ++i)
			{
				lock (_locker)
				{
					if (!wait_connect)
					{
						if (!connected)
							break;
						if (appMaster?.appShare != null)
							break;
					}
				}
				if (ctx.CancellationToken.IsCancellationRequested)
					break;
				try
				{
					await Task.Delay(TimeDelta, ctx.CancellationToken);
				}
				catch
				{
					break;
				}
			}

			return IsConnected;
		}

		const int TimeDelta = 10; // ms

		/// <summary>
		/// Returns null for an unknown id, including the master's, which is not kept in appMap.
		/// </summary>
		public AppMirrorClient GetApp(int peer_id)
		{
			lock (_locker)
			{
				appMap.TryGetValue(peer_id, out AppMirrorClient app);
				return app;
			}
		}

		/// <summary>
		/// GetCallingAssembly below must see the assembly that calls Init; if Init were inlined, it
		/// would report the caller's caller instead.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)] // important!
		public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
		{
			appMaster = _appMaster;
			_newAppMirror = newAppMirror ?? NewAppMirror;
			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;
			apps.Add(_appMaster);
			RPC.RegisterServices(Assembly.GetCallingAssembly());
		}

		/// <summary>
		/// On a fresh client no attempt is pending and connected is false, so the first WaitConnect
		/// returns at once and a connection attempt starts.
		/// </summary>
		public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
		{
			int timeout = Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			if (WaitConnect(timeout))
			{
				onConnectedCallback?.Invoke(true);
				return;
			}

			Log.Write($"{nameof(ServiceClient)}: Start Connecting..., tryStartService = {tryStartService}");
			lock (_locker)
			{
				// Keeps concurrent WaitConnect callers polling until the router result or the
				// master's reply clears this flag.
				wait_connect = true;
				error_connect = false;
			}

			router.StartConnectToDorviLinOrStartNew(timeout, tryStartService, result =>
			{
				bool success = result.Connected;
				// Success is reported only when the master itself connects. The handler is
				// subscribed before the request is sent and unsubscribes, so it fires once.
				if (success && onConnectedCallback != null)
					appMaster.ActionOnConnected += cb;
				// The local handler is defined here but subscribed above, only after a successful
				// router result when a callback was given.
				void cb(AppClient app)
				{
					if (app.config.type == AppType.APP_MASTER)
					{
						appMaster.ActionOnConnected -= cb;
						onConnectedCallback?.Invoke(true);
					}
				}
				lock (this)
				{
					if (success)
					{
						Log.Write($"{nameof(ServiceClient)}: Connecting...");
						// Announces the master's config with both master and connect set;
						// router_OnInputMsg recognises the matching reply by those flags.
						MsgConnect msgConnect = new MsgConnect();
						msgConnect.config = appMaster.config;
						msgConnect.connect = true;
						msgConnect.master = true;
						msgConnect.environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT");
						Router.Msg msg = new Router.Msg();
						msg.buf = MsgConnect.SerializeToBytes(msgConnect);
						msg.type = Router.Msg.MsgType.CONNECT_APP;
						router.write(msg); // Отсылает запрос на подключение к сервису
					}
					else
					{
						wait_connect = false;
						Log.Write($"{nameof(ServiceClient)}: Not Connected");
					}

					// When the attempt failed and tryStartService is false, the error fields keep
					// the values reset at the start, so error_connect stays false.
					if (success | tryStartService)
					{
						error_connect = success == false;
						error_message = result.Error;
					}
				}
				// Failure is reported here straight away; success reaches the callback only later
				// through cb.
				if (onConnectedCallback != null)
				{
					if (!success)
					{
						onConnectedCallback(false);
					}
				}
			});
		}

		/// <summary>
		/// Flags are cleared first, so waiters stop as soon as the router is stopped.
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

		void router_OnDisconnect()
		{
			// Apps are copied and the registry reset under the lock, while notifications run
			// outside it, so handlers can call back into this client.
			List<AppClient> list;
			lock (_locker)
			{
				connected = false;
				wait_connect = false;
				list = new List<AppClient>(apps);
				apps.Clear();
				appMap.Clear();
				// The master stays in apps, so searches by type still find it after a reconnect.
				apps.Add(appMaster);
			}
			try
			{
				// Every app in the snapshot is told about every app in it, including itself and
				// the master.
				foreach (AppClient tmp in list)
				{
					foreach (AppClient app in list)
					{
						tmp.OnDisconnected(app);
					}
				}
			}
			finally
			{
				// Raised even when a notification throws.
				DorviLinDisconnected?.Invoke();
			}
		}

		/// <summary>
		/// The whole handler runs under _locker, so the app callbacks it makes execute while the
		/// lock is held.
		/// </summary>
		void router_OnInputMsg(Router.Msg msg)
		{
			lock (_locker)
			{
				if (msg.type == Router.Msg.MsgType.CONNECT_APP)
				{
					MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);
					if (msgConnect.master)
					{
						// A second connect for the master, or a disconnect for it, is ignored
						// here.
						if (connected == true || !msgConnect.connect)
							return;
						Log.Write("ServiceClient: Connected");
						connected = true;
						wait_connect = false;
						// The router id becomes the master's peer id, which the routing branch
						// below compares against.
						appMaster.peer_id = msgConnect.router_id;
						appMaster.OnConnected(appMaster);
					}
					else
					{
						// Peer announcements are dropped until the master itself is connected.
						if (!connected)
							return;
						if (msgConnect.connect)
						{
							// A duplicate id or a null factory result (for example, a peer with no
							// config) is ignored.
							if (appMap.ContainsKey(msgConnect.router_id))
								return;
							AppMirrorClient app = _newAppMirror(msgConnect);
							if (app == null)
								return;
							apps.Add(app);
							// Keyed by app.peer_id; NewAppMirror builds each mirror from
							// msgConnect.router_id, so that id is the key.
							appMap.Add(app.peer_id, app);
							appMaster.OnConnected(app);
							try
							{
								// OnStart failures are logged, so one faulty mirror leaves the
								// registration in place.
								app.OnStart();
							}
							catch (Exception ex)
							{
								Log.Write(ex.ToString());
							}
						}
						else
						{
							if (!appMap.TryGetValue(msgConnect.router_id, out AppMirrorClient app))
								return;
							// Marked, removed from both collections, then announced to itself and
							// every remaining app before OnEnd runs.
							app.isConnected = false;
							apps.Remove(app);
							appMap.Remove(app.peer_id);
							app.OnDisconnected(app);
							foreach (AppClient tmp in apps)
								tmp.OnDisconnected(app);
							try
							{
								app.OnEnd();
							}
							catch (Exception ex)
							{
								Log.Write(ex.ToString());
							}
						}
					}
				}
				else
				{
					// The destination is the master or a mirror chosen by peer_id; the source must
					// be a mirror in appMap, so a message whose source id is missing there is
					// dropped.
					if (!connected)
						return;
					AppCommon dst;
					if (msg.peer_id == appMaster.peer_id)
					{
						dst = appMaster;
					}
					else
					{
						if (!appMap.TryGetValue((int)msg.peer_id, out AppMirrorClient app))
							return;
						dst = app;
					}
					if (!appMap.TryGetValue((int)msg.src_peer_id, out AppMirrorClient src))
						return;
					dst.OnInputMsg(src, msg);
				}
			}
		}

		/// <summary>
		/// Maps the announced app type to a mirror class: a null config or type gives null, every
		/// Revit, CAD and Variz variant shares AppCadMirrorClient, and any other type gets the
		/// plain mirror.
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			return msgConnect.config?.type switch
			{
				null => null,
				AppType.APP_SHARE => new AppShareMirrorClient(msgConnect.router_id, msgConnect.config),
				AppType.APP_CONSOLE => new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config),
				AppType.APP_VIEWER => new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config),
				AppType.APP_EDITOR => new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config),
				AppType.APP_REVIT
					or AppType.APP_REVIT_2010
					or AppType.APP_REVIT_2011
					or AppType.APP_REVIT_2012
					or AppType.APP_REVIT_2013
					or AppType.APP_REVIT_2014
					or AppType.APP_REVIT_2015
					or AppType.APP_REVIT_2016
					or AppType.APP_REVIT_2017
					or AppType.APP_REVIT_2018
					or AppType.APP_REVIT_2019
					or AppType.APP_REVIT_2020
					or AppType.APP_REVIT_2021
					or AppType.APP_REVIT_2022
					or AppType.APP_REVIT_2023
					or AppType.APP_REVIT_2024
					or AppType.APP_CADS
					or AppType.APP_CAD
					or AppType.APP_CAD_2018
					or AppType.APP_CAD_2019
					or AppType.APP_CAD_2020
					or AppType.APP_CAD_2021
					or AppType.APP_CAD_2022
					or AppType.APP_CAD_2023
					or AppType.APP_CAD_2024
					or AppType.APP_VARIZ => new AppCadMirrorClient(msgConnect.router_id, msgConnect.config),
				_ => new AppMirrorClient(msgConnect.router_id, msgConnect.config),
			};
		}
	}
}
