/*
 * Connects the local master application to a router service, tracks the peer applications it
 * announces and routes incoming messages to them, as one process-wide Singleton. Init must run
 * first: it sets appMaster, picks the mirror factory, subscribes to the router events and puts the
 * master into apps. Begin then opens the router link and sends the master's connect request. The
 * connection counts as established only when router_OnInputMsg receives the master reply; later
 * non-master connect messages add or remove mirror clients in apps and appMap. All of this state
 * is guarded by _locker, and WaitConnect polls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto.DataModels;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using vim.CommandLine;
using vim.Items;

namespace DorviLin
{
	public class ServiceClient
	{
		/// <summary>
		/// Public so callers can use the link directly; Init attaches this class's handlers to its
		/// OnInputMsg and OnDisconnect events.
		/// </summary>
		public readonly RouterClient router = new RouterClient();

		private readonly List<AppClient>                         apps  = new List<AppClient>();    // collect only successfully connected apps
		/// <summary>
		/// Keyed by peer id and holds mirrors only, never appMaster, so router_OnInputMsg
		/// recognises the master by comparing against appMaster.peer_id instead of looking it up
		/// here.
		/// </summary>
		private readonly Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
		/// <summary>
		/// Guards apps, appMap and the connection flags, and every lookup below takes it.
		/// </summary>
		private readonly object _locker = new object();
		/// <summary>
		/// Set only when the master connect reply arrives; cleared by End and by
		/// router_OnDisconnect.
		/// </summary>
		private          bool   connected;       // server "direct" connection established

		public AppMasterClient appMaster { get; private set; }

		public static ServiceClient Singleton { get; } = new ServiceClient();

		/// <summary>
		/// All three comparisons ignore case, and the result is true only when a match exists and
		/// is connected, so appCad can be non-null while false is returned.
		/// </summary>
		public bool TryFindLoadedAppCad(Model model, out AppCadMirrorClient appCad)
		{
			appCad = FindApp<AppCadMirrorClient>(cadMirror => string.Equals(cadMirror.documentActive, model.FilePath, StringComparison.InvariantCultureIgnoreCase)
			                                                                  && string.Equals(cadMirror.ModelName,  model.ModelName,  StringComparison.InvariantCultureIgnoreCase)
			                                                                  && string.Equals(cadMirror.config.custom_id, model.CadFullId, StringComparison.InvariantCultureIgnoreCase));

			return appCad?.IsConnected == true;
		}

		/// <summary>
		/// The predicate runs while the lock is held, so a slow predicate blocks every other thread
		/// using this client.
		/// </summary>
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
				// appMaster sits in apps as well, so it can be the result when its own type
				// matches.
				return apps.FirstOrDefault(app => app.config.type == type && app.IsConnected);
			}
		}

		public delegate bool AppPredicate<in T>(T app) where T : AppCommon;
		
		/// <summary>
		/// A null predicate makes predicate?.Invoke(t) null, which is not false, so the first app
		/// of type T is returned; connection state is not checked here.
		/// </summary>
		public T FindApp<T>(AppPredicate<T> predicate = null) where T : AppCommon
		{
			lock (_locker)
			{
				foreach (var app in apps)
				{
					if (app is T t)
					{
						if (predicate?.Invoke(t) != false)
						{
							return t;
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

		public bool IsConnected
		{
			get
			{
				lock (_locker)
				{
					// Both conditions are needed: the router handshake alone is not enough until
					// the master's appShare is set.
					return connected && appMaster?.appShare != null;
				}
			}
		}

		private bool wait_connect;						// Control blocking until the connection is established and the ShareApp (main application) is launched
		/// <summary>
		/// Written by the Begin callback only when the link succeeded or tryStartService was true.
		/// </summary>
		private bool error_connect;
		private string error_message;

		public bool IsErrorConnect => error_connect;
		public string ErrorMessage => error_message;

		/// <summary>
		/// Polls every 10 ms for timeout seconds, e.g. 30 gives 30*1000/10 = 3000 checks. A timeout
		/// of 0 or less gives a single check. The loop exits early once no connect is pending and
		/// either there is no connection or the share app is present, and the result is always
		/// re-read through IsConnected.
		/// </summary>
		public bool WaitConnect(int defaultTimeoutSec = 30)
		{
			int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int steps = 1; if (timeout > 0) steps = timeout * 1000 / 10;
			for (int i = 0; i < steps; i++)
			{
				lock (_locker)
				{
					if (!wait_connect && (!connected || appMaster?.appShare != null))
					{
						break;
					}
				}

				Thread.Sleep(10);
			}

			return IsConnected;
		}

		/// <summary>
		/// Same polling as WaitConnect, but cancellation ends the loop early: either by the flag
		/// check or by Task.Delay throwing, which is caught. The current IsConnected value is
		/// returned instead of an exception.
		/// </summary>
		public async ValueTask<bool> WaitConnectAsync(Context ctx, int defaultTimeoutSec = 30)
		{
			int timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			int steps = 1; if (timeout > 0) steps = timeout * 1000 / 10;
			for (int i = 0; i < steps; i++)
			{
				lock (_locker)
				{
					if (!wait_connect && (!connected || appMaster?.appShare != null))
					{
						break;
					}
				}

				if( ctx.CancellationToken.IsCancellationRequested )
					break;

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

		/// <summary>
		/// Reads appMap under _locker, like the other lookups.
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
		/// Inlining Init into its caller would change what Assembly.GetCallingAssembly returns, so
		/// the RPC services would be looked up in the wrong assembly.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Init(AppMasterClient _appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
		{
			appMaster = _appMaster;
			// Calling Init again subscribes the router handlers a second time and adds the master
			// to apps again.
			_newAppMirror = newAppMirror ?? NewAppMirror;
			router.OnInputMsg += router_OnInputMsg;
			router.OnDisconnect += router_OnDisconnect;
			apps.Add(_appMaster);
			RPC.RegisterServices(Assembly.GetCallingAssembly());
		}

		private Func<MsgConnect, AppMirrorClient> _newAppMirror;
		
		/// <summary>
		/// Raised after the disconnect notifications; the returned Task is not awaited.
		/// </summary>
		public event Func<Task> DorviLinDisconnected;

		public void Begin(int defaultTimeoutSec = 30, bool tryStartService = true, Action<bool> onConnectedCallback = null)
		{
			var timeout = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
			// If a connection already exists, the callback gets true at once and no new connect is
			// started.
			if (WaitConnect(timeout))
			{
				onConnectedCallback?.Invoke(true);
				return;
			}

			Log.Write($"ServiceClient: Start Connecting..., tryStartService = {tryStartService}");

			lock (_locker)
			{
				// Keeps WaitConnect callers polling until the master reply or a failed link clears
				// it.
				wait_connect = true;
				error_connect = false;
			}

			router.StartConnectToDorviLinOrStartNew(timeout, tryStartService, result =>
			{
				// This local holds the router link result and shadows the connected field, which
				// is only set later in router_OnInputMsg.
				bool connected = result.Connected;
				lock (this)
				{
					if (connected)
					{
						Log.Write($"ServiceClient: Connecting...");
						var msg = new MsgConnect
						          {
							          config = appMaster.config,
							          connect = true, 
							          master = true,
							          environment = Environment.GetEnvironmentVariable("BELDELIN_CLIENT"),
						          };
						// Type 63 is the same value router_OnInputMsg tests for when it
						// deserializes a MsgConnect.
						var rmsg = new Router.Msg{buf = MsgConnect.SerializeToBytes(msg), type = 63};
						if (onConnectedCallback != null)
						{
							// Runs for every app that connects but reacts only to the first SHARE
							// app, unsubscribing itself so the true callback fires once.
							void OnConnected(AppClient app)
							{
								if (app.config.type == AppType.SHARE)
								{
									appMaster.ActionOnConnected -= OnConnected;
									onConnectedCallback?.Invoke(true);
								}
							}

							// Waiting for the main application (ShareApp) to connect; subscribed
							// before the request is written, so an early connect is not missed
							appMaster.ActionOnConnected += OnConnected;
						}
						router.write(rmsg);
					}
					else
					{
						// On success wait_connect stays set, so waiters keep polling until the
						// master reply arrives.
						wait_connect = false;
						Log.Write($"ServiceClient: Not Connected");
					}

					// A failed link with tryStartService false leaves error_connect false, as
					// reset above, so it is not reported as an error.
					if (connected || tryStartService)
					{
						error_connect = !connected;
						error_message = result.Error;
					}
				}

				// The false callback is invoked outside the lock.
				if (onConnectedCallback != null)
				{
					if (!connected)
					{
						onConnectedCallback(false);
					}
				}
			});
		}

		/// <summary>
		/// A missing config yields null, which router_OnInputMsg skips; types without a dedicated
		/// mirror get a plain AppMirrorClient.
		/// </summary>
		public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
		{
			switch (msgConnect.config?.type)
			{
			case null:
				return null;
			case AppType.SHARE:
				return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
			case AppType.CONSOLE:
				return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
			case AppType.CAD:
				return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
			case AppType.VIEWER:
				return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
			case AppType.EDITOR:
				return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
			default:
				return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
			}
		}

		public void End()
		{
			// apps and appMap are not cleared here, only the flags, and the router is stopped
			// outside the lock.
			lock (_locker)
			{
				connected      = false;
				wait_connect   = false;
			}
			router.Stop();
		}

		private void router_OnDisconnect()
		{
			List<AppClient> appLIst;
			
			// Snapshots and resets under the lock, leaving only appMaster, then notifies outside
			// it.
			lock (_locker)
			{
				connected = false;
				wait_connect = false;
				appLIst = new List<AppClient>(apps);
				apps.Clear();
				apps.Add(appMaster);
				appMap.Clear();
			}

			try
			{
				// Every app is told about every app, itself included: the master plus two mirrors
				// gives 3*3 = 9 OnDisconnected calls.
				foreach (var appA in appLIst)
				{
					foreach (var appB in appLIst)
					{
						appA.OnDisconnected(appB);
					}
				}
			}
			finally
			{
				// In finally so the event is raised even if one of the OnDisconnected calls
				// throws.
				DorviLinDisconnected?.Invoke();
			}
		}

		private void router_OnInputMsg(Router.Msg msg)
		{
			// The whole dispatch runs under the lock, so OnConnected, OnStart and OnInputMsg
			// handlers execute while it is held.
			lock (_locker)
			{
				if (msg.type == 63)
				{
					var m = MsgConnect.Deserialize(msg.buf);
					if (m.master)
					{
						// The master reply is accepted once; it supplies the master's peer id and
						// reports the master to itself.
						if (!connected)
						{
							if (m.connect)
							{
								Log.Write("ServiceClient: Connected");
								connected = true;
								wait_connect = false;
								appMaster.peer_id = m.router_id;
								appMaster.OnConnected(appMaster);
							}
						}
					}
					else
					{
						// Peer announcements are ignored until the master reply has arrived.
						if (connected)
						{
							if (m.connect)
							{
								// A repeated connect for a known router_id is ignored.
								if (!appMap.ContainsKey(m.router_id))
								{
									var app = _newAppMirror(m);
									if (app != null)
									{
										apps.Add(app);
										appMap.Add(app.peer_id, app);
										appMaster.OnConnected(app);

										// Exceptions from OnStart are logged so that one mirror
										// cannot abort message dispatch.
										try
										{
											app.OnStart();
										}
										catch (Exception ex)
										{
											Log.Write($"{ex}");
										}
									}
								}
							}
							else
							{
								if (appMap.TryGetValue(m.router_id, out AppMirrorClient app))
								{
									// The mirror is removed before notifications, so the loop
									// below reaches only the remaining apps and the mirror hears
									// of its own removal once.
									app.isConnected = false;
									apps.Remove(app);
									appMap.Remove(app.peer_id);
									app.OnDisconnected(app);

									foreach (var a in apps)
										a.OnDisconnected(app);

									try
									{
										app.OnEnd();
									}
									catch (Exception ex)
									{
										Log.Write($"{ex}");
									}
								}
							}
						}
					}
				}
				else
				{
					// Data messages are dropped until connected, when the destination is unknown,
					// or when the source is not a mirror in appMap, which includes messages from
					// the master.
					if (connected)
					{
						AppCommon dst;
						if (msg.peer_id != appMaster.peer_id)
						{
							if (!appMap.TryGetValue((int)msg.peer_id, out AppMirrorClient _dst))
								return;
							dst = _dst;
						}
						else
						{
							dst = appMaster;
						}

						if (appMap.TryGetValue((int)msg.src_peer_id, out AppMirrorClient src))
						{
							dst.OnInputMsg(src, msg);
						}
					}
				}
			}
		}
	}
}
