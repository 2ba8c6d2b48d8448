/*
 * Keeps one WebSocket connection to a notification server and moves it through connect,
 * authenticate, lobby, join and leave steps. It also routes the server's events to the viewer's
 * marker, preset, project, account and camera-share code. The host calls Update each frame:
 * updateState picks the next operation from State and the requested room, socket_Update handles
 * the messages the socket thread queued in socket_input, and checkTimeoutWake drops a connection
 * whose background wake guard got no reply. Socket open and close callbacks are posted to
 * vim.MainThreadActions, so State is not changed from the socket's own callbacks, while sends from
 * the frame loop and the wake guard share socket_send_lock. Every State change goes through
 * OnStateChanged, which raises the connect and room-ready events and clears room state when Joined
 * is left.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Notifier.protocol;

using WebSocket = amazon.lib.WebSocketWrap.IWebSocketWrap;
using WebSocketFactory = amazon.lib.WebSocketWrap.WebSocketWrapFactory;
using WebSocketState = amazon.lib.WebSocketWrap.WebSocketWrapState;
using WebSocketLogLevel = amazon.lib.WebSocketWrap.WebSocketWrapLogLevel;

namespace amazon.lib.Notifier
{
	/// <summary>
	/// The first instance constructed becomes Instance, and every later one counts as a bot (BOT is
	/// true). A bot tags its log lines and user id with indxBOT, skips the event wiring in init,
	/// and ignores marker and viewpoint events.
	/// </summary>
	public class NetworkBaseClient
	{
		/// <summary>
		/// A new value is made for each instance in the constructor, and it is sent in a UniqueUser
		/// operation right after each successful authentication.
		/// </summary>
		private String uniqueGuid;
		/// <summary>
		/// Set only by the long constructor, which runs after init has already finished.
		/// </summary>
		private long indxBOT;

        /// <summary>
        /// login rebuilds this as host:port, or replaces it with CustomServerAddress, before every
        /// connection attempt that updateState makes.
        /// </summary>
        public string ServerAddress = "ws://localhost:8888";
		private string prevServerAdderss = "";

		public const WebSocketLogLevel logLevel = WebSocketLogLevel.Warn;

		/// <summary>
		/// Minimum gap in milliseconds between two connection attempts, checked with DeltaTicks in
		/// updateState.
		/// </summary>
		public const int intervalConnect = 2000; //ms

        public static NetworkBaseClient Instance { get; private set; }
		public ProductEnum Product { get; }
		/// <summary>
		/// True for every instance except the first one constructed, because only that one is
		/// stored in Instance.
		/// </summary>
		private bool BOT { get { return this != Instance; } }

		private ClientState state;
		private ClientState prev_state;
		private string requestRoomName;
        private int requestLicenseId;
    	/// <summary>
    	/// Starting one interval in the past lets the first attempt go ahead almost at once. The
    	/// delta is elapsed time plus 2000, so it exceeds intervalConnect after one millisecond.
    	/// </summary>
    	private int lastConnect = Environment.TickCount - intervalConnect;
		private int lastMove = Environment.TickCount;
		public const int intervalWake = 15000; //ms
		/// <summary>
		/// Minimum gap in milliseconds between two checks that may post the camera position in
		/// Update.
		/// </summary>
		public const int intervalMove = 100; //ms
		/// <summary>
		/// Assigning the current value does nothing. A real change stores the old value in
		/// prev_state before calling OnStateChanged, so PrevState already equals the 'from'
		/// argument inside handlers.
		/// </summary>
		public ClientState State 
		{ 
			get { return state; }
			private set
			{
				if(state != value)
				{
					prev_state = state;
					state = value;
					OnStateChanged(prev_state, value);
				}
			}
		}
		public ClientState PrevState { get { return prev_state; } }

		/// <summary>
		/// CurrentEvvirelRoom is assigned just before State becomes Joined and is cleared in
		/// OnStateChanged when Joined is left. Handlers of the change into Joined therefore already
		/// see true.
		/// </summary>
		public bool IsReady { get { return State == ClientState.Joined && CurrentEvvirelRoom != null; } }

		public bool IsConnected { get { return isConnected(State); } }
		/// <summary>
		/// Everything except these three states counts as connected, Disconnecting included, so
		/// OnConnectLost fires only when Disconnected is reached, not when closing starts.
		/// </summary>
		private static bool isConnected(ClientState st)
		{
			return (st != ClientState.Uninitialized) && (st != ClientState.Connecting) && (st != ClientState.Disconnected);
		}
		
		

		public event Action OnRoomReadyEstablished;
		public event Action OnRoomReadyLost;
		public event Action OnConnectEstablished;
		public event Action OnConnectLost;

		public NetworkUser LocalUser { get; protected internal set; }
		public EvvirelPlayer LocalEvvirelPlayer { get; protected internal set; }
		public EvvirelRoom CurrentEvvirelRoom { get; protected internal set; }
		public virtual NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
		{
			return new NetworkUser(userId, firstName, lastName, avatarUrl, eMail);
		}

		public string RoomName { get { return CurrentEvvirelRoom?.Name; } }

		private WebSocket socket;
		private readonly object  socket_send_lock = new object();
		/// <summary>
		/// Filled on the socket's thread by socket_OnMessage and drained on the frame loop by
		/// socket_Update. Every access takes a lock on the list itself.
		/// </summary>
		private readonly LinkedList<Msg> socket_input = new LinkedList<Msg>();


		/// <summary>
		/// Written by the background wake guard task and read by checkTimeoutWake in Update, hence
		/// volatile.
		/// </summary>
		volatile private bool wakeGuard_is_timeout = false;
		/// <summary>
		/// Each wakeGuard_start creates a new source. The task started with it reads it once and
		/// disposes it when it ends.
		/// </summary>
		private CancellationTokenSource wakeGuard_cancellation;
		/// <summary>
		/// Starts at zero. Each wake reply releases one count, and the guard's next wait consumes
		/// it.
		/// </summary>
		private readonly SemaphoreSlim wakeGuard_semaphore = new SemaphoreSlim(0);

		/// <summary>
		/// When a derived class returns false, Update does nothing at all: no reconnect, no message
		/// handling and no timeout check.
		/// </summary>
		protected virtual bool IsConnectionEnable { get { return true; } }
		public virtual void DebugMsg(string msg)
		{
			if (BOT)
				Log.Write($"dbg: NetworkClient {indxBOT}: {msg}");
			else
				Log.Write("dbg: NetworkClient: " + msg);
		}

		/// <summary>
		/// Only levels at or above Warn reach the log. Lower levels are dropped, and the socket's
		/// own log output is filtered through the const logLevel.
		/// </summary>
		public void DebugMsg(WebSocketLogLevel _logLevel, string msg)
		{
			if (_logLevel >= WebSocketLogLevel.Warn)
				DebugMsg(msg);
		}

		private string secret;
        private bool isApplicationQuit;

        public void ForceCloseConnection()
        {
            opDisconnect();
        }

		/// <summary>
		/// Environment.TickCount turns negative after about 24.9 days and then wraps. Masking both
		/// values with int.MaxValue keeps them non-negative, and a current value below the previous
		/// one is read as a wrap. Example: prev masks to int.MaxValue - 3 and cur to 5, which gives
		/// 5 + 3 = 8.
		/// </summary>
		private static int DeltaTicks(int cur, int prev)
		{
			cur = cur & int.MaxValue;
			prev = prev & int.MaxValue;
			if (cur >= prev)
				return cur - prev;
			else return cur + (int.MaxValue - prev);
		}

		/// <summary>
		/// The socket raises this on its own thread. The work is posted to vim.MainThreadActions,
		/// so State changes happen there, in step with Update.
		/// </summary>
		protected virtual void socket_OnOpen()
		{
			vim.MainThreadActions.Add(() => { DebugMsg(WebSocketLogLevel.Info, "socket_OnOpen"); onSocketOpen(); });
		}
		protected virtual void socket_OnClose()
		{
			vim.MainThreadActions.Add(() => { DebugMsg(WebSocketLogLevel.Info, "socket_OnClose"); onSocketClose(); });
		}

		/// <summary>
		/// Runs on the socket's thread. A message with neither operation nor eventCode is a wake
		/// reply and goes straight to the wake guard's semaphore. Everything else waits in
		/// socket_input for socket_Update. A message that fails to deserialize is logged and
		/// dropped.
		/// </summary>
		private void socket_OnMessage(byte[] data)
		{
			try
			{
				Msg msg = Msg.Deserialize(data);
				if (msg.operation == null && msg.eventCode == null)
				{
					wakeGuard_on_wake_msg();
				}
				else lock (socket_input)
				{
					socket_input.AddLast(msg);
				}
			}
			catch(Exception e)
			{
				DebugMsg(WebSocketLogLevel.Warn, "socket_OnMessage Exception " + e);
			}
		}

		/// <summary>
		/// Serializes outside the lock, then sends under socket_send_lock, so a send cannot overlap
		/// the wake guard's ping or socket_delete. Failures are only logged: callers get no sign of
		/// a failed send, and a dead link shows up through the wake guard or a socket close.
		/// </summary>
		private void socket_send(Msg msg)
		{
			try
			{
				byte[] data = Msg.SerializeToBytes(msg); 
				lock(socket_send_lock)
				{
					socket.Send(data);
				}
			}
			catch (Exception e)
			{
				DebugMsg(WebSocketLogLevel.Error, "socket_send: " + e.Message);
			}	
		}

		/// <summary>
		/// Takes one message at a time under the lock and handles it outside the lock. The socket
		/// thread can keep queueing meanwhile, and handlers that send do not hold the queue lock.
		/// The loop ends when the queue is empty, so messages that arrive during the drain are
		/// handled in the same call, and one failing message does not stop the rest.
		/// </summary>
		private void socket_Update()
		{
			while(true)
			{
				Msg msg = null;
				lock (socket_input)
				{				
					if(socket_input.Count > 0)
					{
						msg = socket_input.First.Value;
					 socket_input.RemoveFirst();
					}
				}
				if(msg == null)
					break;
				try
				{
					onSocketMessage(msg);
				}
				catch(Exception e)
				{
					DebugMsg(WebSocketLogLevel.Warn, e.ToString());
				}
			}
		}

        private void socket_Log (string msg)
        {
			DebugMsg(msg);
        }

		/// <summary>
		/// Handlers are removed before Close, so closing an old socket here raises no
		/// socket_OnClose and leaves State unchanged. The work runs under socket_send_lock, which
		/// keeps the wake guard from sending on a socket being torn down; the guard is then
		/// cancelled.
		/// </summary>
		private void socket_delete()
		{
            if(socket != null)
            {
                lock (socket_send_lock)
				{
					socket.OnMessage -= socket_OnMessage;
					socket.OnOpen -= socket_OnOpen;
					socket.OnClose -= socket_OnClose;
					socket.LogOutput -= socket_Log;
					if(socket.ReadyState == WebSocketState.Connecting || socket.ReadyState == WebSocketState.Open)
					{
						try
						{
							socket.Close();
						}
						catch (Exception e)
						{
							DebugMsg(WebSocketLogLevel.Warn, e.ToString());
						}
					}
                    
                    var disposable = socket as IDisposable;
                    if(disposable != null)
                        disposable.Dispose();
                    
					socket = null;

					wakeGuard_stop();
				}
			}
		}
		/// <summary>
		/// Any previous socket is discarded first. Handlers, wait time and log level are set before
		/// opConnect calls ConnectAsync, so the open callback cannot be missed. The timeout flag is
		/// reset, so a timeout left over from the last connection cannot drop the new one.
		/// </summary>
		private void socket_init()
		{
			socket_delete();
            
            DebugMsg(WebSocketLogLevel.Info, $"WebSocket init");
            
            socket = WebSocketFactory.New(ServerAddress);
            prevServerAdderss = ServerAddress;
			socket.WaitTime = TimeSpan.FromSeconds(1);
			socket.OnMessage += socket_OnMessage;
			socket.OnOpen += socket_OnOpen;
			socket.OnClose += socket_OnClose;
			socket.LogOutput += socket_Log;
			socket.LogLevel = logLevel;
			wakeGuard_is_timeout = false;
		}

		/// <summary>
		/// Background ping loop started when the socket opens. Each round sends an empty Msg and
		/// waits up to intervalWake for the empty reply that socket_OnMessage turns into a
		/// semaphore release. The loop ends on cancellation, on a socket that is not Open, on a
		/// send error or on a timeout; only the timeout sets wakeGuard_is_timeout.
		/// </summary>
		private async Task wakeGuard_task()
		{  
			// The source is read once, so a later wakeGuard_start that replaces the field does not
			// affect this loop, and the finally block disposes only this loop's own source.
			var cancellation = wakeGuard_cancellation;
			try
			{
				DebugMsg(WebSocketLogLevel.Debug, "WakeGuard: Start");
				while (! cancellation.IsCancellationRequested)
				{
					byte[] bytes;
					try
					{
						bytes = Msg.SerializeToBytes(new Msg());
						// Cancellation and ReadyState are checked inside the same lock that
						// socket_delete holds while it cancels. A ping can therefore never go to a
						// socket that is being removed.
						lock (socket_send_lock)
						{
							if(cancellation.IsCancellationRequested)
								return;
							if (socket.ReadyState != WebSocketState.Open)
								return;
							socket.Send(bytes);
						}
						DebugMsg(WebSocketLogLevel.Debug, "WakeGuard: Post Wake Message");
					}
					catch (Exception e)
					{
						DebugMsg(WebSocketLogLevel.Debug, "WakeGuard: socket_send Exception: " + e.Message);
						DebugMsg(WebSocketLogLevel.Error, "WakeGuard socket_send Exception: " + e.Message);
						return;
					}

					int tick_post = Environment.TickCount;

					bool is_ok = false;
					try
					{
						// WaitAsync returns false on timeout and throws when the token is
						// cancelled. The catch turns that throw into a quiet end of the task.
						is_ok = await wakeGuard_semaphore.WaitAsync(intervalWake, cancellation.Token).ConfigureAwait(false);
					}
					catch (Exception)
					{
						return;
					}

					if (is_ok)
					{
						DebugMsg(WebSocketLogLevel.Debug, "WakeGuard: On Wake Message");
						int tick = Environment.TickCount;
						// Pads the round to a full intervalWake counted from the ping. Example: a
						// reply after 3000 ms gives a delta of 12000, so the next ping goes out
						// about 15 s after the previous one. A reply at or after intervalWake
						// gives no delay.
						int delta = intervalWake - DeltaTicks(tick, tick_post);
						if (delta > 0)
						{
							await Task.Delay(delta).ConfigureAwait(false);
							DebugMsg(WebSocketLogLevel.Debug, "WakeGuard: On delta: " + delta);
						}
					}
					else
					{
						DebugMsg(WebSocketLogLevel.Debug, "WakeGuard: On TIMEOUT");
						// Only raises the flag. checkTimeoutWake in Update then performs the
						// disconnect on the frame loop rather than on this pool thread.
						wakeGuard_is_timeout = true;
						return;
					}
				}
			}
			finally
			{
				cancellation?.Dispose();
			}
		}
		private void wakeGuard_start()
		{
			wakeGuard_is_timeout = false;
			wakeGuard_cancellation = new CancellationTokenSource();
			Task.Run(wakeGuard_task);
		}
		/// <summary>
		/// Cancel throws ObjectDisposedException once the task has disposed the source after ending
		/// on its own, and that exception is swallowed. A null source, where no guard was ever
		/// started, is skipped.
		/// </summary>
		private void wakeGuard_stop()
		{
			try	{ wakeGuard_cancellation?.Cancel(); } 
			catch{}
		}
		private void wakeGuard_on_wake_msg()
		{
			wakeGuard_semaphore.Release();
			DebugMsg(WebSocketLogLevel.Debug, "On Wake Message");
		}

		/// <summary>
		/// State becomes Connecting before ConnectAsync, so updateState stops starting new
		/// attempts. The next step comes from socket_OnOpen or socket_OnClose, both posted back to
		/// the frame loop.
		/// </summary>
		private void opConnect()
		{
			socket_init();
			State = ClientState.Connecting;
			socket.ConnectAsync();
		}

		/// <summary>
		/// This only asks the socket to close. The state reaches Disconnected through
		/// socket_OnClose, or directly when the close call fails, and that then lets updateState
		/// reconnect after intervalConnect.
		/// </summary>
		private void opDisconnect()
		{
			if(State != ClientState.Disconnecting && State != ClientState.Disconnected && State != ClientState.Uninitialized)
			{
				State = ClientState.Disconnecting;
				try
				{
					socket.Close();
				}
				catch(Exception e)
				{
					DebugMsg(WebSocketLogLevel.Warn, e.ToString());
                    prevServerAdderss = "";
					State = ClientState.Disconnected;
				}
			}
		}

		/// <summary>
		/// Sends the secret fetched by the most recent login. The response, handled in
		/// onOperationResponse, either assigns the local actor id or drops the connection.
		/// </summary>
		private void opAuthenticate()
		{
			State = ClientState.Authenticating;
			Msg msg = new Msg();
		msg.operation = new ObjInt((int)OperationEnum.Authenticate);
			ObjItemList argItemList = ObjItemList.New();
			argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.Message, new Obj(secret)));
			msg.args = ObjItemList.SerializeToBytes(argItemList);
			socket_send(msg);
		}

		/// <summary>
		/// Sends this instance's uniqueGuid, created once per instance, so it stays the same across
		/// reconnects.
		/// </summary>
		private void opUnique()
		{
			Msg msg = new Msg();
			msg.operation = new ObjInt((int)OperationEnum.UniqueUser);
			ObjItemList argItemList = ObjItemList.New();
			argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.UniqueActorGuid, new Obj(uniqueGuid)));
			msg.args = ObjItemList.SerializeToBytes(argItemList);
			socket_send(msg);
		}

		/// <summary>
		/// The timeout counts only while the socket is Open. The flag is cleared after
		/// opDisconnect, so one timeout causes one disconnect request.
		/// </summary>
		private void checkTimeoutWake()
		{
			if (socket != null)
			{
				if (socket.ReadyState == WebSocketState.Open)
				{
					if (wakeGuard_is_timeout)
					{
						DebugMsg(WebSocketLogLevel.Info, "Timeout " + intervalWake / 1000 + "sec -> diconnect");
						opDisconnect();
						wakeGuard_is_timeout = false;
					}
				}
			}
		}


		/// <summary>
		/// Each dictionary entry becomes one ObjItem keyed by its int. An empty dictionary still
		/// sends a Props event, with an empty list.
		/// </summary>
		private void opProps(Dictionary<int, Obj> props)
		{
			Msg msg = new Msg();
			msg.eventCode = new ObjInt((int)EventEnum.Props);
			ObjItemList argItemList = ObjItemList.New();
			foreach (int key in props.Keys)
			{
				ObjItem item = new ObjItem(key, props[key]);
				argItemList.items.Add(item);
			}
			msg.args = ObjItemList.SerializeToBytes(argItemList);
			socket_send(msg);
		}

		/// <summary>
		/// Drops the update unless a connection exists past Connecting; nothing is queued for
		/// later. After the next successful authentication, the full
		/// LocalEvvirelPlayer.CustomProperties are sent anyway. Unlike OpMasterProps, a joined room
		/// is not required.
		/// </summary>
		protected internal void OpProps(Dictionary<int, Obj> props)
		{
			if(State == ClientState.Uninitialized || State == ClientState.Connecting || State == ClientState.Disconnecting || State == ClientState.Disconnected || socket == null)
				return;
			opProps(props);
		}

		private void opMasterProps(Dictionary<int, Obj> props)
		{
			Msg msg = new Msg();
		msg.eventCode = new ObjInt((int)EventEnum.MasterProps);
			ObjItemList argItemList = ObjItemList.New();
			foreach (int key in props.Keys)
			{
				ObjItem item = new ObjItem(key, props[key]);
				argItemList.items.Add(item);
			}
			msg.args = ObjItemList.SerializeToBytes(argItemList);
			socket_send(msg);
		}

		protected internal void OpMasterProps(Dictionary<int, Obj> props)
		{
			if(State != ClientState.Joined)
				return;
			opMasterProps(props);
		}

		/// <summary>
		/// State becomes Joining at once. Coming from Joined, OnStateChanged has already torn down
		/// the current room before this request is sent.
		/// </summary>
		private void opJoinRoom(string roomName, int license_id)
		{
			DebugMsg(WebSocketLogLevel.Info, "opJoinRoom: " + roomName);
			State = ClientState.Joining;
			Msg msg = new Msg();
			msg.operation = new ObjInt((int)OperationEnum.Join);
			ObjItemList argItemList = ObjItemList.New();
			argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.RoomName, new Obj(roomName)));
		argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.LicenseId, new Obj(license_id) ));
			msg.args = ObjItemList.SerializeToBytes(argItemList);
			socket_send(msg);
		}

		/// <summary>
		/// Sends no args. A successful reply returns State to JoinedLobby, and an error reply
		/// disconnects.
		/// </summary>
		private void opLeaveRoom()
		{
			DebugMsg(WebSocketLogLevel.Info, "opLeaveRoom");
			State = ClientState.Leaving;
			Msg msg = new Msg();
			msg.operation = new ObjInt((int)OperationEnum.Leave);
			socket_send(msg);
		}
		private void opOperation(OperationEnum op, byte[] args)
		{
			Msg msg = new Msg()
			{
				operation = new ObjInt((int)op),
				args = args
			};
			socket_send(msg);
		}
		private void opEvent(EventEnum eventNum, byte[] args)
		{
			Msg msg = new Msg()
			{
				eventCode = new ObjInt((int)eventNum),
				args = args
			};
			socket_send(msg);
		}
		/// <summary>
		/// actorId64 addresses one actor. The overloads without it leave that field null, and
		/// PostCameraPosition uses such an overload to send to everyone.
		/// </summary>
		private void opEvent(EventEnum eventNum, byte[] args, long to)
		{
			Msg msg = new Msg()
			{
				eventCode = new ObjInt((int)eventNum),
				args = args,
				actorId64 = new ObjInt64(to)
			};
			socket_send(msg);
		}
		private void opEvent(EventEnum eventNum, long to)
		{
			Msg msg = new Msg()
			{
				eventCode = new ObjInt((int)eventNum),
				actorId64 = new ObjInt64(to)
			};
			socket_send(msg);
		}





		/// <summary>
		/// Authentication is sent first, and the wake guard then starts pinging on the now open
		/// socket.
		/// </summary>
		protected void onSocketOpen()
		{
			State = ClientState.Connected;
			opAuthenticate();
			wakeGuard_start();
		}

		protected void onSocketClose()
		{
			// What the closed connection sent and was not handled yet (a Leave's answer) is none of the
			// next connection's state.
			lock (socket_input)
			{
				socket_input.Clear();
			}
			State = ClientState.Disconnected;
		}
		/// <summary>
		/// Operation takes precedence: a message with both fields goes only to onOperationResponse.
		/// A message with neither never gets here, because socket_OnMessage diverts it to the wake
		/// guard.
		/// </summary>
		private void onSocketMessage(Msg msg)
		{
			if (msg.operation != null)
			{
				onOperationResponse(msg);
			}
			else if (msg.eventCode != null)
			{
				onEvent(msg);
			}
		}

		/// <summary>
		/// Room events are checked before connection events. A single change from Joined to
		/// Disconnected therefore raises OnRoomReadyLost before OnConnectLost. A handler's
		/// exception is logged and does not stop the rest.
		/// </summary>
		public virtual void OnStateChanged(ClientState from, ClientState to)
		{
			var savedRoomName = RoomName; // debug
			var savedRequestRoomName = requestRoomName; // debug
			DebugMsg(WebSocketLogLevel.Info, $"OnStateChanged: {from}->{to} room: {savedRoomName}/{savedRequestRoomName}");
			if (to == ClientState.Joined)
			{
				DebugMsg(WebSocketLogLevel.Warn, "OnReadyEstablished");
				using (new ralveto.Utils.LogStopwatch("OnReadyEstablished")) { 
				if (OnRoomReadyEstablished != null)
					try
					{
						OnRoomReadyEstablished();
					}
					catch (Exception e)
					{
						DebugMsg(WebSocketLogLevel.Error, e.ToString());
				}
			}
			}
			else if (from == ClientState.Joined)
			{
				DebugMsg(WebSocketLogLevel.Warn, "OnReadyLost");
				// Remote players are collected first and removed afterwards, because removing them
				// inside the foreach over Players would change the collection being enumerated.
				if (CurrentEvvirelRoom != null)
				{
					try
					{
						var removeNonLocalPlayers = new List<EvvirelPlayer>();
						foreach(var it in CurrentEvvirelRoom.Players)
						{
							if(!it.Value.IsLocal)
								removeNonLocalPlayers.Add(it.Value);
						}
						foreach(var p in removeNonLocalPlayers)
						{
							CurrentEvvirelRoom.RemovePlayer(p);
						}
						
					}
					catch (Exception e)
					{
						DebugMsg(WebSocketLogLevel.Error, e.ToString());
					}
					// The camera-share fields are reset only when a room existed.
					// OnCameraShareSyncStates must run before CurrentEvvirelRoom is cleared,
					// because it returns early when no room is set.
					LocalEvvirelPlayer.MasterCameraActorID = 0;
					LocalEvvirelPlayer.Flags &= ~ActorFlag.CameraShare_MasterBreak;
					LocalEvvirelPlayer.CameraShare_slaveJoinRequest = false;
					OnCameraShareSyncStates();
				}
				CurrentEvvirelRoom = null;
				if (OnRoomReadyLost != null)
				{
					try
					{
						OnRoomReadyLost();
					}
					catch (Exception e)
					{
						DebugMsg(WebSocketLogLevel.Error, e.ToString());
					}
				}
			}

			// Only a crossing between the connected and unconnected groups raises an event.
			// Example: Authenticating to JoinedLobby raises nothing, and Connecting to Connected
			// raises OnConnectEstablished.
			bool fromIsConnection = isConnected(from);
			bool toIsConnection = isConnected(to);
			if (toIsConnection != fromIsConnection)
			{
				if (toIsConnection)
				{
					DebugMsg(WebSocketLogLevel.Warn, "OnConnectEstablished");
					if (OnConnectEstablished != null)
					{
						try
						{
							OnConnectEstablished();
						}
						catch (Exception e)
						{
							DebugMsg(WebSocketLogLevel.Error, e.ToString());
						}
					}
				}
				else
				{
					DebugMsg(WebSocketLogLevel.Warn, "OnConnectLost");
					if (OnConnectLost != null)
					{
						try
						{
							OnConnectLost();
						}
						catch (Exception e)
						{
							DebugMsg(WebSocketLogLevel.Error, e.ToString());
						}
					}
				}
			}
		}
		/// <summary>
		/// A null returnCode means success. Any returnCode on Authenticate, Join or Leave drops the
		/// connection, and updateState reconnects later. CameraShare replies and unlisted
		/// operations are logged and otherwise ignored.
		/// </summary>
		private void onOperationResponse(Msg msg)
		{
			DebugMsg(WebSocketLogLevel.Info, "onOperationResponse: " +
				((OperationEnum)(msg.operation.val)).ToString() +
                " res:" + (msg.returnCode != null ? ((ReturnEnum)(msg.returnCode.val)).ToString() : "OK") +
				" state: " + State.ToString());
			switch ((OperationEnum)msg.operation.val)
			{
				case OperationEnum.Authenticate:
				if (msg.returnCode != null)
				{
					DebugMsg(WebSocketLogLevel.Error, "onOperationResponse: " +
						((OperationEnum)(msg.operation.val)).ToString() +
						" res:" + ((ReturnEnum)(msg.returnCode.val)).ToString() +
						" state: " + State.ToString());
					opDisconnect();
				}
				else
				{
					// The server assigns the local actor id in this reply. It is applied before
					// State changes and before UniqueUser and Props are sent.
					LocalEvvirelPlayer.changeLocalID(msg.actorId64.val);
					State = ClientState.JoinedLobby;
					opUnique();
					opProps(LocalEvvirelPlayer.CustomProperties);
				}
				break;
				case OperationEnum.Join:
				if (msg.returnCode != null)
				{
					DebugMsg(WebSocketLogLevel.Error, "onOperationResponse: " +
						((OperationEnum)(msg.operation.val)).ToString() +
						" res:" + ((ReturnEnum)(msg.returnCode.val)).ToString() +
						" state: " + State.ToString());
					opDisconnect();
				}
				else
					{
					// The room name comes from the reply, not from requestRoomName. If the two
					// differ, updateState sends Join again on a later frame.
					Dictionary<int, Obj> objProperties = ObjItemList.Deserialize(msg.args).toDictionary();
						// The room is created before State becomes Joined, because
						// OnStateChanged(Joined) handlers rely on CurrentEvvirelRoom and IsReady.
						CurrentEvvirelRoom = new EvvirelRoom(this, objProperties[(int)ArgItemCodeEnum.RoomName].asString);
						State = ClientState.Joined;
						// The local player is stored after State becomes Joined.
						// OnRoomReadyEstablished handlers run inside that assignment, before the
						// room holds the local player.
						CurrentEvvirelRoom.StorePlayer(LocalEvvirelPlayer);
					}
				break;
				case OperationEnum.Leave:
				if (msg.returnCode != null)
				{
					DebugMsg(WebSocketLogLevel.Error, "onOperationResponse: " +
						((OperationEnum)(msg.operation.val)).ToString() +
						" res:" + ((ReturnEnum)(msg.returnCode.val)).ToString() +
						" state: " + State.ToString());
					opDisconnect();
				}
				else
					State = ClientState.JoinedLobby;
				break;

				case OperationEnum.CameraShare:
				break;
			}
		}

		/// <summary>
		/// The sender is resolved from actorId64: the local player by ID, else the room's player,
		/// else null. Most cases ignore events from unknown senders. Unlisted event codes are
		/// ignored.
		/// </summary>
		protected virtual void onEvent(Msg msg)
		{
			EvvirelPlayer player = null;
			long actorID = 0;
			if (msg.actorId64 != null)
			{
				actorID = msg.actorId64.val;
				if (LocalEvvirelPlayer.ID == actorID)
					player = LocalEvvirelPlayer;
				else if (CurrentEvvirelRoom != null)
					player = CurrentEvvirelRoom.GetPlayer(actorID);
			}
			switch ((EventEnum)msg.eventCode.val)
			{
				case EventEnum.Props:
					if (player != null && msg.args != null)
						player.CacheProperties(ObjItemList.Deserialize(msg.args).toDictionary());
					break;
				// Acts only while in a room. A new remote player is built from actorId64, given
				// its initial properties and stored in the room.
				case EventEnum.Join:
					if (CurrentEvvirelRoom != null)
					{
						player = new EvvirelPlayer(this, msg.actorId64.val, false);
						if (msg.args != null)
							player.CacheProperties(ObjItemList.Deserialize(msg.args).toDictionary());
						CurrentEvvirelRoom.StorePlayer(player);
					}
					break;
				case EventEnum.Leave:
					if (CurrentEvvirelRoom != null && player != null)
					{
						CurrentEvvirelRoom.RemovePlayer(player);
					}
					break;
				case EventEnum.CameraPosition:
					// An actorID of 0, which is also the value when actorId64 is missing, triggers
					// a full camera-share recompute. Otherwise positions are applied only when
					// they come from the actor that the local player follows.
					if (actorID == 0)
					{
						OnCameraShareSyncStates();
					}
					else if (LocalEvvirelPlayer.MasterCameraActorID == actorID)
					{
						OnGetCameraPosition(ObjFloats.Deserialize(msg.args).val.ToArray());
					}
					break;
				case EventEnum.CameraRequest_Join:
					if (player != null)
						OnCameraShare_RequestJoin(player);
					break;
				case EventEnum.CameraAnswer_Join_Cancel:
					if (player != null)
						OnCameraShare_AnswerJoin_Cancel(player);
					break;
				case EventEnum.CameraRequest_Swap:
					if (player != null)
						OnCameraShare_RequestSwap(player);
					break;
				case EventEnum.CameraRequest_Swap_Cancel:
					if (player != null)
						OnCameraShare_RequestSwap_Cancel(player);
					break;
				case EventEnum.CameraAnswer_Swap_Cancel:
					if (player != null)
						OnCameraShare_AnswerSwap_Cancel(player);
					break;
				case EventEnum.Marker_Operation:
					OnMarker_Operation(msg.args);
					break;
				case EventEnum.FilterPresets_Operation:
					OnFilterPresets_Operation(msg.args);
					break;
				case EventEnum.IssuePresets_Operation:
					OnIssuePresets_Operation(msg.args);
					break;
				case EventEnum.Viewpoint_Operation:
					OnViewpoint_Operation(msg.args);
					break;
				case EventEnum.Project_Operation:
					OnProject_Operation(msg.args);
					break;
				case EventEnum.Mail_Operation:
					OnMail_Operation(msg.args);
					break;
				case EventEnum.License_Operation:
					OnLicense_Operation(msg.args);
					break;
				case EventEnum.ExternalService_Operation:
					OnExternalService_Operation(msg.args);
					break;
				case EventEnum.UserDataChange_Operation:
					OnUserDataChange_Operation(msg.args);
					break;
				case EventEnum.SearchSets_Operation:
					OnSearchSets_Operation(msg.args);
					break;
				case EventEnum.FavoriteAttribs_Operation:
					OnFavoriteAttribs_Operation(msg.args);
					break;
				case EventEnum.LinkPresets_Operation:
					OnLinkPresets_Operation(msg.args);
					break;
				case EventEnum.AppearSets_Operation:
					OnAppearSets_Operation(msg.args);
					break;
				case EventEnum.ClashTests_Operation:
					OnClashTests_Operation(msg.args);
					break;
				case EventEnum.Sheduler_Operation:
					OnScheduler_Operation(msg.args);
					break;
				case EventEnum.MasterProps:
					if (player != null && msg.args != null)
						player.CacheMasterProperties(ObjItemList.Deserialize(msg.args).toDictionary());
					break;
			}
		}



		/// <summary>
		/// A derived class returns a non-empty address here to override the host:port that login
		/// builds from the user's notification server.
		/// </summary>
		protected virtual string CustomServerAddress()
		{ 
			return null; 
		}

		/// <summary>
		/// Returns false without changing anything unless a user is logged in with a notification
		/// host. The identity is written both to player fields and to the CustomProperties that
		/// opProps sends after authentication. A bot appends its index: userId "u" with indxBOT 2
		/// becomes "u 2", and its first name gets the prefix "2: ".
		/// </summary>
		private bool login()
		{
			if (vim.UserInfo.IsLogin && vim.UserInfo.CurrentUser.ServerNotification != null && !String.IsNullOrEmpty(vim.UserInfo.CurrentUser.ServerNotification.host)){
				// The port is appended after a colon. A non-empty CustomServerAddress then
				// replaces the whole address.
				ServerAddress = vim.UserInfo.CurrentUser.ServerNotification.host + ":" + vim.UserInfo.CurrentUser.ServerNotification.port;
				string addressCustow = CustomServerAddress();
				if(!string.IsNullOrEmpty(addressCustow))
					ServerAddress = addressCustow;

				
				var userId = vim.UserInfo.CurrentUser.UserId;
				var firstName = vim.UserInfo.CurrentUser.FirstName;
				var lastName = vim.UserInfo.CurrentUser.LastName;
				var avatarUrl = vim.UserInfo.CurrentUser.AvatarUrl;
				var email = vim.UserInfo.CurrentUser.EMail;
				
				if (BOT)
				{
					userId += " " + indxBOT;
					firstName = indxBOT + ": " + firstName;
				}
				
				LocalEvvirelPlayer.NickName = userId;
				LocalEvvirelPlayer.CustomProperties[(int)PlayerProperty.Login].asString = userId;
				LocalEvvirelPlayer.CustomProperties[(int)PlayerProperty.ClientVersion].asString = ralveto.Utils.ProductVer;
				
				LocalEvvirelPlayer.FirstName = firstName;
				LocalEvvirelPlayer.CustomProperties[(int)PlayerProperty.FirstName].asString = firstName;
				LocalEvvirelPlayer.LastName = lastName;
				LocalEvvirelPlayer.CustomProperties[(int)PlayerProperty.LastName].asString = lastName;
				LocalEvvirelPlayer.AvatarUrl = avatarUrl;
				LocalEvvirelPlayer.CustomProperties[(int)PlayerProperty.AvatarUrl].asString = avatarUrl;
				LocalEvvirelPlayer.EMail = email;
				LocalEvvirelPlayer.CustomProperties[(int)PlayerProperty.EMail].asString = email;

				LocalUser.UserId = userId;
				LocalUser.FirstName = firstName;
				LocalUser.LastName = lastName;
				LocalUser.AvatarUrl = avatarUrl;
				LocalUser.EMail = email;
				
 // Logging is switched off while the request that yields the secret for opAuthenticate runs.
 using (Log.DisableInScope()) {
				secret = Web.MakeRequestString(Web.Methods.userAuthCheck, true);
				}
				return true;
			}
			return false;
		}


		/// <summary>
		/// Setting isApplicationQuit and clearing the requested room keep updateState from
		/// reconnecting and ChangeRoom from picking a new room after this disconnect.
		/// </summary>
		public virtual void OnApplicationQuit()
		{
			isApplicationQuit = true;
			requestRoomName = null;
			opDisconnect();
		}

		/// <summary>
		/// Only a different room name is taken, so asking for the same name again keeps the old
		/// license id. A null name means leave. The request is acted on by updateState, not here,
		/// and is ignored once quitting.
		/// </summary>
		private void ChangeRoom(string _requestRoomName, int _requestLisenceId)
		{
			if(!string.Equals(requestRoomName, _requestRoomName) && !isApplicationQuit)
			{
				requestRoomName = _requestRoomName;
				requestLicenseId = _requestLisenceId;
				DebugMsg(WebSocketLogLevel.Info, "ChangeRoom: " + requestRoomName);
			}
		}

		protected void OnConnectionLost()
		{
			ForceCloseConnection();
		}
		
		protected void OnProjectClose()
		{
			ChangeRoom(null, 0);
		}

		/// <summary>
		/// Non-cloud projects leave the request unchanged. Read-only cloud projects clear it. Other
		/// cloud projects ask for a room named after the bucket, with the project's license id.
		/// </summary>
		protected void OnProjectOpen()
		{
			if (vim.UserInfo.Project.GetProjectReference().IsCloudProject())
			{
				if (vim.UserInfo.Project.IsReadOnly)
				{
					ChangeRoom(null, 0);
				}
				else
				{
					ChangeRoom(vim.UserInfo.Project.GetProjectReference().BucketName, vim.UserInfo.Project.Params.license_id);
				}
			}
		}

		/// <summary>
		/// Order matters. updateState first may connect or send Join. socket_Update then handles
		/// replies queued since the last frame. The camera position is posted at most every
		/// intervalMove ms while this client is master in a ready room. The wake timeout is checked
		/// last.
		/// </summary>
		public virtual void Update()
		{
			if (IsConnectionEnable)
			{
				updateState();
				socket_Update();
				if (DeltaTicks(Environment.TickCount, lastMove) > intervalMove)
				{
					lastMove = Environment.TickCount;
					if (IsReady && LocalEvvirelPlayer.IsMaster)
						OnPostCameraPosition();
				}
				checkTimeoutWake();
			}
		}

		/// <summary>
		/// Takes at most one step per call; other states wait for a server reply. Disconnected and
		/// Uninitialized reconnect when Web reports connectivity, the app is not quitting and
		/// intervalConnect has passed. lastConnect is updated even when login fails, so the next
		/// try waits a full interval. Logging out requests a disconnect on every call, which does
		/// nothing once disconnected.
		/// </summary>
		private void updateState()
		{
			if (vim.UserInfo.IsLogin)
			{
				switch (State)
				{
					// A requested room is joined only after authentication reaches JoinedLobby,
					// never straight from here.
					case ClientState.Disconnected:
					case ClientState.Uninitialized:
						if (Web.LastConnected && ! isApplicationQuit && DeltaTicks(Environment.TickCount, lastConnect) > intervalConnect)
						{
							lastConnect = Environment.TickCount;
							if(login())
							{
								DebugMsg(WebSocketLogLevel.Info, "Connect to " + ServerAddress);
								opConnect();
							}
						}
						break;
					case ClientState.JoinedLobby:
						if (!string.IsNullOrEmpty(requestRoomName))
							opJoinRoom(requestRoomName, requestLicenseId);
						break;
					// An empty request leaves the room, and a different name rejoins directly
					// without leaving first.
					case ClientState.Joined:
						if (string.IsNullOrEmpty(requestRoomName))
							opLeaveRoom();
						else if (!string.Equals(requestRoomName, RoomName))
							opJoinRoom(requestRoomName, requestLicenseId);
						break;
				}
			}
			else
			{
				opDisconnect();
			}
		}

		public virtual void LateUpdate()
		{

		}

		/// <summary>
		/// The local player starts with ID 0 until authentication assigns one. Only the first
		/// instance subscribes to app events. The marker API, account, Web room hooks and project
		/// open/close are wired only for the two viewer products; Web.OnConnectionLost is wired for
		/// every non-bot product.
		/// </summary>
		private void init()
		{
			LocalEvvirelPlayer = new EvvirelPlayer(this, 0, true);
			LocalUser = CreateUser("", "", "", null, null);
			if(!BOT)
			{
				if (Product == ProductEnum.ViewerNative || Product == ProductEnum.ViewerMobile)
				{
					vim.Marker.api.SetWebAPI(new MarkerWebAPI());
					OnRoomReadyEstablished += vim.Marker.api.OnConnectionEstablished;
					OnConnectEstablished += AccountManager.OnConnectionEstablished;
					OnRoomReadyEstablished += Web.OpNotifierRoomEstablished;
					OnRoomReadyLost += Web.OpNotifierRoomLost;
					vim.UserInfo.OnProjectOpen += OnProjectOpen;
					vim.UserInfo.OnProjectClose += OnProjectClose;
				}
				Web.OnConnectionLost += OnConnectionLost;
			}
		}

		/// <summary>
		/// Copies proto3_flags and proto3_type over flags and type on the group and on all of its
		/// descendants. A null child list ends the recursion.
		/// </summary>
		void fix_proto3(vim.VisGroup group)
		{
			if (group == null)
				return;
			group.flags = group.proto3_flags;
			group.type = group.proto3_type;
			if (group.childs != null)
			{
				foreach (var ch in group.childs)
				{
					fix_proto3(ch);
				}
			}
		}
		/// <summary>
		/// Looks only at direct children and returns true when one of them has a nonzero
		/// proto3_type. The group's own value and deeper levels are not checked.
		/// </summary>
		bool fix_exist_proto3(vim.VisGroup group)
		{
			if (group.childs != null)
			{
				foreach (var ch in group.childs)
				{
					if (ch.proto3_type != 0)
						return true;
				}
			}
			return false;
		}
		void fix_proto3(vim.ColorGroup group)
		{
			if (group == null)
				return;
			group.type = group.proto3_type;
			if (group.childs != null)
			{
				foreach (var ch in group.childs)
				{
					fix_proto3(ch);
				}
			}
		}
		bool fix_exist_proto3(vim.ColorGroup group)
		{
			if (group.childs != null)
			{
				foreach (var ch in group.childs)
				{
					if (ch.proto3_type != 0)
						return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Rewrites each of the two selection groups only when fix_exist_proto3 finds proto3 values
		/// among its children. Missing selections are skipped.
		/// </summary>
		void fix_proto3(vim.SMarker sm)
		{
			if (sm == null)
				return;

			if (sm.vis_select != null)
			{
				if (fix_exist_proto3(sm.vis_select.group))
					fix_proto3(sm.vis_select.group);
			}

			if (sm.color_select != null)
			{
				if (fix_exist_proto3(sm.color_select.group))
					fix_proto3(sm.color_select.group);
			}
		}

		/// <summary>
		/// Replaces a null text with an empty string in every markup that has text data. Markups
		/// without text data are left as they are.
		/// </summary>
		void fix_markup_text(vim.SMarker sm)
		{
			if (sm?.markups is null)
				return;
			foreach (vim.SMarker.Markup mu in sm.markups)
			{
				vim.SMarker.MarkupText mt = mu.text_data;
				if (mt is null)
					continue;
				if (mt.text is null)
					mu.text_data.text = String.Empty;
			}
		}

		/// <summary>
		/// Normalizes both markers before logging and applying the operation, so
		/// RemoteMarkerOperation receives the rewritten fields and non-null markup text. Bots skip
		/// marker events. Any failure, including deserialization, is logged.
		/// </summary>
		protected virtual void OnMarker_Operation(byte[] buf)
		{
			if (BOT)
				return;
			try
			{
				vim.SMarkerOperation op = vim.SMarkerOperation.Deserialize(buf);

				fix_proto3(op.in_marker);
				fix_proto3(op.out_marker);

				fix_markup_text(op.in_marker);
				fix_markup_text(op.out_marker);

				DebugMsg(WebSocketLogLevel.Info, "Notifier.OnMarker_Operation: " + LitJson.JsonMapper.ToJson(op));
				vim.Marker.api.RemoteMarkerOperation(op);
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"OnMarker_Operation Exception: {ex}");
			}
		}

		/// <summary>
		/// Unlike marker events, this has no bot check, so every instance applies filter preset
		/// changes.
		/// </summary>
		protected virtual void OnFilterPresets_Operation(byte[] buf)
		{
			try
			{
				vim.MarkerFilterPresetOperation op = vim.MarkerFilterPresetOperation.Deserialize(buf);
				vim.Marker.api.FilterPresets.RemoteFilterPresetsOperation(op);
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"OnFilterPresets_Operation Exception: {ex}");
			}
		}
		/// <summary>
		/// Maps the wire code onto the marker preset code. An unknown code is logged and the
		/// operation dropped, so the initial add value is never applied for it.
		/// </summary>
		protected virtual void OnIssuePresets_Operation(byte[] buf)
		{
			try
			{
				var op = IssuePresetsOperation.Deserialize(buf);
				DebugMsg(WebSocketLogLevel.Info, "Notifier.OnIssuePresets_Operation: " + LitJson.JsonMapper.ToJson(op));
				vim.MarkerPresetOperation.Code op_code = vim.MarkerPresetOperation.Code.add;
				switch ((IssuePresetsOperation.Code)op.code)
				{
					case IssuePresetsOperation.Code.Add:
						op_code = vim.MarkerPresetOperation.Code.add;
						break;
					case IssuePresetsOperation.Code.Edit:
						op_code = vim.MarkerPresetOperation.Code.edit;
						break;
					case IssuePresetsOperation.Code.Remove:
						op_code = vim.MarkerPresetOperation.Code.remove;
						break;
					default:
						DebugMsg(WebSocketLogLevel.Error, "OnIssuePresets_Operation unknown code: {0}" + op.code );
						return;
				}
				vim.Marker.api.Presets.RemotePresetsOperation(op_code, op.presets);
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"OnIssuePresets_Operation Exception: {ex}");
			}
		}
		protected virtual void OnViewpoint_Operation(byte[] buf)
		{
			if (BOT)
				return;
		}
		/// <summary>
		/// Codes without a case, UpdateAccess among them, have no effect here. The method is
		/// virtual, so a derived class can act on them.
		/// </summary>
		protected virtual void OnProject_Operation(ProjectOperation op)
		{
			switch ((ProjectOperation.Code)(op.code))
			{
				case ProjectOperation.Code.UpdateExternalLinks:
				{
					var project = vim.UserInfo.Project; 
					if(project != null) { 
    					// Cached project info is cleared before the new links are applied. When
    					// the message carries no links JSON, null is passed on.
    					ClouderProject.ClearProjectInfoCache();
				    	vim.ProjectExternalLinks projectExternalLinks = null;
				    	if (!string.IsNullOrEmpty(op.externalLinks))
				    	{
				    		projectExternalLinks = AccountManager.ProjectExternalLinksFromJson(LitJson.JsonMapper.ToObject(op.externalLinks));
				    		if (projectExternalLinks !=null)
				    			projectExternalLinks.email = vim.UserInfo.CurrentUserEMail;
				    	}
				    	project.onExternalLinksChanged(projectExternalLinks);
					}
				}
				break;

				case ProjectOperation.Code.UpdateProps:
					onProjectUpdateProps();
					break;

				case ProjectOperation.Code.UpdateWorkflowRelatedProps:
					vim.Marker.api.RemoteUpdateWorkflowRelatedProps();
					break;
			}
		}

		/// <summary>
		/// This async void method runs up to its first await and then returns, so the frame loop is
		/// not blocked while project info is fetched. The error callback turns an exception into a
		/// result with null info. Props are updated only when that result IsOk.
		/// </summary>
		private async void onProjectUpdateProps()
		{
			var project = vim.UserInfo.Project; 
			if(project != null) { 
				var projectRef = project.GetProjectReference();
				(var infoResult, var projectInfo) = await vim.AppOp.Exec.Project<(ResultInfo, ClouderProjectInfo)>("Notifier.onProjectUpdateProps", ctx =>
					RevisionControl.CloudProjectClient.GetProjectInfoAsync(ctx, projectRef, true),
					ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), null));
				if (infoResult.IsOk)
				{
					RevisionControl.TryUpdateProjectProps(project, projectInfo);
				}
			}
		}

		private void OnProject_Operation(byte[] buf)
		{
            try
            {
				ProjectOperation op = ProjectOperation.Deserialize(buf);

				DebugMsg(WebSocketLogLevel.Info, "Notifier.OnProject_Operation: " + LitJson.JsonMapper.ToJson(op));
				OnProject_Operation(op);
			}
            catch (Exception ex)
            {
				DebugMsg(WebSocketLogLevel.Error, $"OnProject_Operation Exception: {ex}");
            }
		}

		/// <summary>
		/// Feeds a locally built UpdateAccess operation through the same virtual handler as server
		/// messages.
		/// </summary>
		public void PostOnProject_OperationUpdateAccess()
		{
			OnProject_Operation(new ProjectOperation()
			{
				code = (int)ProjectOperation.Code.UpdateAccess
			});
		}


		/// <summary>
		/// Empty hook for derived classes. The byte overload below deserializes and logs the
		/// operation before calling it.
		/// </summary>
		protected virtual void OnMail_Operation(MailOperation op)
		{}
		private void OnMail_Operation(byte[] buf)
		{
            try
            {
				MailOperation op = MailOperation.Deserialize(buf);

				DebugMsg(WebSocketLogLevel.Info, $"OnMail_Operation " + LitJson.JsonMapper.ToJson(op));
				OnMail_Operation(op);
			}
            catch (Exception e)
            {
				DebugMsg(WebSocketLogLevel.Error, $"OnMail_Operation Exception: {e}");
            }
		}

		protected virtual void OnLicense_Operation(LicenseOperation op)
		{}
		private void OnLicense_Operation(byte[] buf)
		{
			try
			{
				LicenseOperation op = LicenseOperation.Deserialize(buf);

				DebugMsg(WebSocketLogLevel.Info, "OnLicense_Operation " + LitJson.JsonMapper.ToJson(op));
				OnLicense_Operation(op);
			}
			catch (Exception e)
			{
				DebugMsg(WebSocketLogLevel.Error, "OnLicense_Operation Exception: " + e);
			}
		}

		/// <summary>
		/// Passes the deserialized operation to AccountManager, with no bot check.
		/// </summary>
		private void OnExternalService_Operation(byte[] buf)
		{
			try
			{
				ExternalServiceOperation op = ExternalServiceOperation.Deserialize(buf);
				DebugMsg(WebSocketLogLevel.Info, "OnExternalService_Operation " + LitJson.JsonMapper.ToJson(op));
				AccountManager.OnExternalService_Operation(op);
			}
			catch (Exception e)
			{
				DebugMsg(WebSocketLogLevel.Error, "OnExternalService_Operation Exception: " + e);
			}
		}

		/// <summary>
		/// Unlike the other handlers, this payload is parsed as UTF-8 JSON with System.Text.Json.
		/// The JsonDocument is disposed right after set, so UserDataInfo must copy the values out
		/// rather than keep the element. The current user is changed only if one exists, and
		/// RevisionControl is then notified.
		/// </summary>
		private void OnUserDataChange_Operation(byte[] buf)
		{
			try
			{
                string jsonStr = null;
                RevisionControl.UserDataInfo data = null;
                if (buf != null)
                {
                    jsonStr = Encoding.UTF8.GetString(buf);
                    data = new RevisionControl.UserDataInfo();
                    using(var docJson = System.Text.Json.JsonDocument.Parse(jsonStr))
                        data.set(docJson.RootElement);
                }
				DebugMsg(WebSocketLogLevel.Info, $"OnUserDataChange_Operation {jsonStr}");
                vim.UserInfo.CurrentUser?.Change(data.firstname, data.lastname, data.email, data.avatar);
				RevisionControl.InvokeOnCurrentUserDataCanged(data);
			}
			catch (Exception e)
			{
				DebugMsg(WebSocketLogLevel.Error, "OnUserDataChange_Operation Exception: " + e);
			}
		}

		/// <summary>
		/// Maps the wire code onto the marker search-set code. An unknown code is logged and
		/// dropped.
		/// </summary>
		protected virtual void OnSearchSets_Operation(byte[] buf)
		{
			try
			{
				var op = SearchSetsOperation.Deserialize(buf);
				DebugMsg(WebSocketLogLevel.Info, "Notifier.OnSearchSets_Operation: " + LitJson.JsonMapper.ToJson(op));
				vim.MarkerSearchSetOperation.Code op_code = vim.MarkerSearchSetOperation.Code.add;
				switch ((SearchSetsOperation.Code)op.code)
				{
					case SearchSetsOperation.Code.Add:
						op_code = vim.MarkerSearchSetOperation.Code.add;
						break;
					case SearchSetsOperation.Code.Edit:
						op_code = vim.MarkerSearchSetOperation.Code.edit;
						break;
					case SearchSetsOperation.Code.Remove:
						op_code = vim.MarkerSearchSetOperation.Code.remove;
						break;
					default:
						DebugMsg(WebSocketLogLevel.Error, $"OnSearchSets_Operation unknown code: {op.code}");
						return;
				}
				vim.Marker.api.SearchSets.RemoteSetsOperation(op_code, op.sets);
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"OnSearchSets_Operation Exception: " + ex);
			}
		}
		/// <summary>
		/// Reorder maps to the order code. The attribs and orders lists are both passed for every
		/// code.
		/// </summary>
		protected virtual void OnFavoriteAttribs_Operation(byte[] buf)
		{
			try
			{
				var op = FavoriteAttribOperation.Deserialize(buf);
				DebugMsg(WebSocketLogLevel.Info, "Notifier.FavoriteAttribs_Operation: " + LitJson.JsonMapper.ToJson(op));
				vim.FavoriteAttribOperation.Code op_code = vim.FavoriteAttribOperation.Code.add;
				switch ((FavoriteAttribOperation.Code)op.code)
				{
					case FavoriteAttribOperation.Code.Add:
						op_code = vim.FavoriteAttribOperation.Code.add;
						break;
					case FavoriteAttribOperation.Code.Visibility:
						op_code = vim.FavoriteAttribOperation.Code.visibility;
						break;
					case FavoriteAttribOperation.Code.Edit:
						op_code = vim.FavoriteAttribOperation.Code.edit;
						break;
					case FavoriteAttribOperation.Code.Delete:
						op_code = vim.FavoriteAttribOperation.Code.delete;
						break;
					case FavoriteAttribOperation.Code.Reorder:
						op_code = vim.FavoriteAttribOperation.Code.order;
						break;

					default:
						DebugMsg(WebSocketLogLevel.Error, $"FavoriteAttribs_Operation unknown code: {op.code}");
						return;
				}
				vim.Marker.api.FavoriteAttribs.RemoteFavoriteAttribOperation(op_code, op.attribs, op.orders);
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"FavoriteAttribs_Operation Exception: {ex}");
			}
		}

		protected virtual void OnLinkPresets_Operation(byte[] buf)
		{
			try
			{
				var op = LinkPresetOperation.Deserialize(buf);
				DebugMsg(WebSocketLogLevel.Info, "Notifier.LinkPresets_Operation: " + LitJson.JsonMapper.ToJson(op));
				vim.LinkPresetOperation.Code op_code = vim.LinkPresetOperation.Code.add;
				switch ((LinkPresetOperation.Code)op.code)
				{
					case LinkPresetOperation.Code.Add:
						op_code = vim.LinkPresetOperation.Code.add;
						break;
					case LinkPresetOperation.Code.Edit:
						op_code = vim.LinkPresetOperation.Code.edit;
						break;
					case LinkPresetOperation.Code.Delete:
						op_code = vim.LinkPresetOperation.Code.delete;
						break;
					case LinkPresetOperation.Code.Reorder:
						op_code = vim.LinkPresetOperation.Code.order;
						break;
					default:
						DebugMsg(WebSocketLogLevel.Error, $"LinkPresets_Operation unknown code: {op.code}");
						return;
				}
				vim.Marker.api.LinkPresets.RemoteLinkPresetOperation(op_code, op.presets, op.orders);
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"LinkPresets_Operation Exception: {ex}");
			}
		}

		/// <summary>
		/// The last argument is true only for the Home code, and op.home is passed alongside it.
		/// </summary>
		protected virtual void OnAppearSets_Operation(byte[] buf)
		{
			try
			{
				var op = AppearSetOperation.Deserialize(buf);
				DebugMsg(WebSocketLogLevel.Info, "Notifier.OnAppearSets_Operation: " + LitJson.JsonMapper.ToJson(op));
				vim.AppearSetOperation.Code op_code = vim.AppearSetOperation.Code.add;
				switch ((AppearSetOperation.Code)op.code)
				{
					case AppearSetOperation.Code.Add:
						op_code = vim.AppearSetOperation.Code.add;
						break;
					case AppearSetOperation.Code.Visibility:
						op_code = vim.AppearSetOperation.Code.visibility;
						break;
					case AppearSetOperation.Code.Edit:
						op_code = vim.AppearSetOperation.Code.edit;
						break;
					case AppearSetOperation.Code.Delete:
						op_code = vim.AppearSetOperation.Code.delete;
						break;
					case AppearSetOperation.Code.Reorder:
						op_code = vim.AppearSetOperation.Code.order;
						break;
					case AppearSetOperation.Code.Home:
						op_code = vim.AppearSetOperation.Code.home;
						break;
					default:
						DebugMsg(WebSocketLogLevel.Error, "OnAppearSets_Operation unknown code: {0}" + op.code);
						return;
				}
				vim.Marker.api.AppearSets.RemoteAppearSetOperation(op_code, op.sets, op.orders, op.home, op_code== vim.AppearSetOperation.Code.home );
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"FavoriteAttribs_Operation Exception: {ex}");
			}
		}

		/// <summary>
		/// Passes the raw bytes to OnClashTestsOperation without deserializing them. A subscriber's
		/// exception is caught by the inner try and written with Log.Write.
		/// </summary>
		protected virtual void OnClashTests_Operation(byte[] buf)
		{
 			try
			{
				if(OnClashTestsOperation != null){
				try { OnClashTestsOperation(buf); } catch(Exception e) { Log.Write(e); }
				}
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"OnClashTests_Operation Exception: {ex}");
			}
		}
		/// <summary>
		/// A plain delegate field rather than an event, so assigning it replaces any earlier
		/// handler.
		/// </summary>
		public Action<byte[]> OnClashTestsOperation;

		/// <summary>
		/// Deserializes before invoking, so a malformed payload is logged by the outer catch and
		/// the handler is not called.
		/// </summary>
		protected virtual void OnScheduler_Operation(byte[] buf)
		{
 			try
			{
				var op = SchedulerOperation.Deserialize(buf);
				if(OnSchedulerOperation != null){
					try { OnSchedulerOperation(op); } catch(Exception e) { Log.Write(e); }
				}
			}
			catch (Exception ex)
			{
				DebugMsg(WebSocketLogLevel.Error, $"OnSheduler_Operation Exception: {ex}");
			}
		}
		public Action<SchedulerOperation> OnSchedulerOperation;

		public event Action<NetworkUser> NetworkUser_Joined;
		public event Action<NetworkUser> NetworkUser_Leaved;
		public event Action NetworkUser_SyncStates;

		public event Action<NetworkUser.CameraShareState> CameraShare_LocalUser_State;
		public event Action<NetworkUser, NetworkUser> CameraShare_MasterChanged;
		public event Action<NetworkUser> CameraShare_RequestJoin;
		public event Action<NetworkUser> CameraShare_AnswerJoin_Ok;
		public event Action<NetworkUser> CameraShare_AnswerJoin_Cancel;
		public event Action<NetworkUser> CameraShare_RequestSwap;
		public event Action<NetworkUser> CameraShare_RequestSwap_Cancel;
		public event Action<NetworkUser> CameraShare_AnswerSwap_Ok;
		public event Action<NetworkUser> CameraShare_AnswerSwap_Cancel;

		/// <summary>
		/// Sends a join request to each of the target user's players that is free for sharing: not
		/// ignored, master, slave or disabled. Pending props go out before each request.
		/// CameraShare_JoinRequests records how many were sent, and answers count it down. If the
		/// local user is a slave, the target is not Free or no player qualifies, the cancel answer
		/// is raised locally at once.
		/// </summary>
		public void OpCameraShare_Request_Join(NetworkUser slave)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave && slave.CameraShare_State == NetworkUser.CameraShareState.Free)
			{
				int cnt = 0;
				foreach (var player in slave.evvirelPlayers.Values)
				{
					if (!player.IsIgnore && !player.IsMaster && !player.IsSlave && !player.IsDisableCameraShare)
					{
						LocalEvvirelPlayer.FlushDelayedProps();
						opEvent(EventEnum.CameraRequest_Join, player.ID);
						cnt++;
					}
				}
				if (cnt != 0)
				{
					slave.CameraShare_JoinRequests = cnt;
					return;
				}
			}

			OnCameraShare_AnswerJoin_Cancel(slave);
		}
		/// <summary>
		/// Refuses pending join requests from the master user's players. Each flagged player has
		/// its flag cleared and receives a cancel event. Nothing happens while that user is a
		/// slave.
		/// </summary>
		public void OpCameraShare_Answer_Join_Cancel(NetworkUser master)
		{
			if (!IsReady)
				return;
			if (master.CameraShare_State == NetworkUser.CameraShareState.Slave)
				return;
			foreach (var player in master.evvirelPlayers.Values)
			{
				if (!player.IsIgnore && !player.IsSlave && !player.IsDisableCameraShare && player.CameraShare_slaveJoinRequest)
				{
					player.CameraShare_slaveJoinRequest = false;
					opEvent(EventEnum.CameraAnswer_Join_Cancel, player.ID);
				}
			}
		}
		/// <summary>
		/// Only a slave can ask its own master to swap. The request goes to the first master player
		/// of that user, and SwapRequestLocal records it until a sync or a cancel settles it. In
		/// any other case the cancel answer is raised locally.
		/// </summary>
		public void OpCameraShare_Request_Swap(NetworkUser master)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave && LocalUser.CameraShare_Master == master)
			{
				bool isOk = false;
				foreach (var player in master.evvirelPlayers.Values)
				{
					if (player.IsMaster)
					{
						opEvent(EventEnum.CameraRequest_Swap, player.ID);
						isOk = true;
						break;
					}
				}
				if (isOk)
				{
					LocalUser.CameraShare_SwapRequestLocal = master;
					return;
				}
			}

			OnCameraShare_AnswerSwap_Cancel(master);
		}
		/// <summary>
		/// Cancels only a swap that this slave actually requested from its current master. The
		/// local record is cleared, and the cancel answer is raised locally without waiting for the
		/// master.
		/// </summary>
		public void OpCameraShare_Request_Swap_Cancel(NetworkUser master)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave && LocalUser.CameraShare_Master == master && LocalUser.CameraShare_SwapRequestLocal != null)
			{
				foreach (var player in master.evvirelPlayers.Values)
				{
					if (player.IsMaster)
					{
						opEvent(EventEnum.CameraRequest_Swap_Cancel, player.ID);
						break;
					}
				}
				LocalUser.CameraShare_SwapRequestLocal = null;
				OnCameraShare_AnswerSwap_Cancel(master);
			}		
		}
		/// <summary>
		/// As master, refuses a slave's swap. The cancel goes to the user's first slave player,
		/// that user's request is cleared and the pending count is recomputed.
		/// </summary>
		public void OpCameraShare_Answer_Swap_Cancel(NetworkUser slave)
		{
			if (!IsReady)
				return;
			if (slave.CameraShare_State != NetworkUser.CameraShareState.Slave)
				return;
			foreach (var player in slave.evvirelPlayers.Values)
			{
				if (player.IsSlave)
				{
					opEvent(EventEnum.CameraAnswer_Swap_Cancel, player.ID);
					break;
				}
			}
			slave.CameraShare_SwapRequest = false;
			computeCameraShare_SwapRequests();
		}


		/// <summary>
		/// Works only from the Free or Slave state. A player of the master user that asked us to
		/// join is preferred, and its request flag is cleared; failing that, any master player of
		/// the user is used. If neither exists, nothing is sent.
		/// </summary>
		public void OpCameraShare_JoinToMaster(NetworkUser masterUser)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Free && LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave)
				return;
			EvvirelPlayer m = null;

			foreach (var player in masterUser.evvirelPlayers.Values)
			{
				if (!player.IsIgnore && !player.IsSlave && !player.IsDisableCameraShare && player.CameraShare_slaveJoinRequest)
				{
						player.CameraShare_slaveJoinRequest = false;
						m = player;
						break;
				}
			}
			if (m == null)
			{
				foreach (var player in masterUser.evvirelPlayers.Values)
				{
					if (player.IsMaster)
					{
						m = player;
						break;
					}
				}
			}

			if (m == null)
				return;
			CameraShare_Request(CameraShareCommandEnum.Join, m, LocalEvvirelPlayer);
		}
		/// <summary>
		/// Sends SlaveBreak only when the local player follows that user's master player.
		/// MasterCameraActorID is then cleared locally and states are recomputed without waiting
		/// for the server.
		/// </summary>
		public void OpCameraShare_BreakFromMaster(NetworkUser masterUser)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave)
				return;
			if (LocalUser.CameraShare_Master != masterUser)
				return;
			EvvirelPlayer m = null;
			foreach (var player in masterUser.evvirelPlayers.Values)
			{
				if (player.IsMaster)
				{
					m = player;
					break;
				}
			}
			if (m == null)
				return;
			if (LocalEvvirelPlayer.MasterCameraActorID != m.ID)
				return;
			CameraShare_Request(CameraShareCommandEnum.SlaveBreak, m, LocalEvvirelPlayer);
			LocalEvvirelPlayer.MasterCameraActorID = 0;
			OnCameraShareSyncStates();
		}

		/// <summary>
		/// Only for a slave player that follows the local player. Any pending swap request from
		/// that user is cleared and recounted before the break is sent.
		/// </summary>
		public void OpCameraShare_BreakSlave(NetworkUser slaveUser)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
				return;
			EvvirelPlayer s = null;
			foreach (var player in slaveUser.evvirelPlayers.Values)
			{
				if (player.IsSlave)
				{
					s = player;
					break;
				}
			}
			if (s == null)
				return;
			if (s.MasterCameraActorID != LocalEvvirelPlayer.ID)
				return;
			slaveUser.CameraShare_SwapRequest = false;
			computeCameraShare_SwapRequests();
			CameraShare_Request(CameraShareCommandEnum.SlaveBreak, LocalEvvirelPlayer, s);
		}
		/// <summary>
		/// Both the master and slave arguments are the local player, so the command names only this
		/// client.
		/// </summary>
		public void OpCameraShare_BreakMaster()
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
				return;
			if (!LocalEvvirelPlayer.IsMaster)
				return;
			CameraShare_Request(CameraShareCommandEnum.MasterBreak, LocalEvvirelPlayer, LocalEvvirelPlayer);
		}


		/// <summary>
		/// Same checks as OpCameraShare_BreakSlave, but sends Swap: the target must be a slave of
		/// the local player, and its pending swap request is cleared first.
		/// </summary>
		public void OpCameraShare_SwapSlave(NetworkUser slaveUser)
		{
			if (!IsReady)
				return;
			if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
				return;
			EvvirelPlayer s = null;
			foreach (var player in slaveUser.evvirelPlayers.Values)
			{
				if (player.IsSlave)
				{
					s = player;
					break;
				}
			}
			if (s == null)
				return;
			if (s.MasterCameraActorID != LocalEvvirelPlayer.ID)
				return;
			slaveUser.CameraShare_SwapRequest = false;
			computeCameraShare_SwapRequests();
			CameraShare_Request(CameraShareCommandEnum.Swap, LocalEvvirelPlayer, s);
		}

		/// <summary>
		/// Unlike the other camera-share wrappers, this one catches and logs a subscriber's
		/// exception, so OnCameraShareSyncStates continues after it.
		/// </summary>
		protected virtual void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
		{
			try
			{
				CameraShare_LocalUser_State?.Invoke(state);
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
		}



		protected virtual void OnCameraShare_MasterChanged(NetworkUser prev, NetworkUser current)
		{
			CameraShare_MasterChanged?.Invoke(prev, current);
		}
		protected virtual void OnCameraShare_RequestJoin(NetworkUser master)
		{
			CameraShare_RequestJoin?.Invoke(master);
		}
		/// <summary>
		/// Maps the sending player to its user by NickName and ignores unknown users. The flag set
		/// here is what OpCameraShare_JoinToMaster and OpCameraShare_Answer_Join_Cancel look for.
		/// </summary>
		protected virtual void OnCameraShare_RequestJoin(EvvirelPlayer masterPlayer)
		{
			NetworkUser m = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
			if (m != null)
			{
				masterPlayer.CameraShare_slaveJoinRequest = true;
				OnCameraShare_RequestJoin(m);
			}
		}
		protected virtual void OnCameraShare_AnswerJoin_Ok(NetworkUser slave)
		{
			CameraShare_AnswerJoin_Ok?.Invoke(slave);
		}
		protected virtual void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave)
		{
			CameraShare_AnswerJoin_Cancel?.Invoke(slave);
		}
		
		/// <summary>
		/// Counts down the user's outstanding requests without going below zero, then raises the
		/// cancel for that user.
		/// </summary>
		protected virtual void OnCameraShare_AnswerJoin_Cancel(EvvirelPlayer slavePlayer)
		{
			NetworkUser u = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
			if (u != null)
			{
				if (u.CameraShare_JoinRequests > 0)
					u.CameraShare_JoinRequests--;
				OnCameraShare_AnswerJoin_Cancel(u);
			}
		}
		protected virtual void OnCameraShare_RequestSwap(NetworkUser slave)
		{
			CameraShare_RequestSwap?.Invoke(slave);
		}
		/// <summary>
		/// Marks the user as asking to swap, recounts the pending swaps for the local master and
		/// then raises the event.
		/// </summary>
		protected virtual void OnCameraShare_RequestSwap(EvvirelPlayer slavePlayer)
		{
			NetworkUser s = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
			if (s != null)
			{
				s.CameraShare_SwapRequest = true;
				computeCameraShare_SwapRequests();
				OnCameraShare_RequestSwap(s);
			}
		}
		protected virtual void OnCameraShare_RequestSwap_Cancel(NetworkUser slave)
		{
			CameraShare_RequestSwap_Cancel?.Invoke(slave);
		}
		/// <summary>
		/// Acts only when that user still has a swap request marked, so a duplicate cancel raises
		/// nothing.
		/// </summary>
		protected virtual void OnCameraShare_RequestSwap_Cancel(EvvirelPlayer slavePlayer)
		{
			NetworkUser s = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
			if (s != null && s.CameraShare_SwapRequest)
			{
				s.CameraShare_SwapRequest = false;
				computeCameraShare_SwapRequests();
				OnCameraShare_RequestSwap_Cancel(s);
			}
		}
		protected virtual void OnCameraShare_AnswerSwap_Ok(NetworkUser master)
		{
			CameraShare_AnswerSwap_Ok?.Invoke(master);
		}
		protected virtual void OnCameraShare_AnswerSwap_Cancel(NetworkUser master)
		{
			CameraShare_AnswerSwap_Cancel?.Invoke(master);
		}
		/// <summary>
		/// The cancel is raised for the user recorded in SwapRequestLocal, not for the sender's
		/// user m, and that record is cleared. m only has to be found in the room.
		/// </summary>
		protected virtual void OnCameraShare_AnswerSwap_Cancel(EvvirelPlayer masterPlayer)
		{
			NetworkUser m = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
			if (m != null)
			{
				NetworkUser u = LocalUser.CameraShare_SwapRequestLocal;
				LocalUser.CameraShare_SwapRequestLocal = null;
				OnCameraShare_AnswerSwap_Cancel(u);
			}
		}



		protected internal virtual void OnNetworkUser_Joined(NetworkUser user)
		{
			NetworkUser_Joined?.Invoke(user);
		}
		protected internal virtual void OnNetworkUser_Leaved(NetworkUser user)
		{
			NetworkUser_Leaved?.Invoke(user);
		}
		protected internal virtual void OnNetworkUser_SyncStates()
		{
			NetworkUser_SyncStates?.Invoke();
		}

		
		/// <summary>
		/// Broadcast without actorId64, and sent only by a master in a ready room. Receivers apply
		/// it only when they follow this actor.
		/// </summary>
		protected void PostCameraPosition(float[] pos)
		{
			if (!IsReady)
				return;
			if (!LocalEvvirelPlayer.IsMaster)
				return;
			ObjFloats objsFloat = new ObjFloats();
			objsFloat.val = new List<float>(pos);
			opEvent(EventEnum.CameraPosition, ObjFloats.SerializeToBytes(objsFloat));
		}

		protected virtual void OnPostCameraPosition()
		{
		}
		protected virtual void OnGetCameraPosition(float[] pos)
		{
		}

		protected virtual void OnSetCameraControl(bool bRemoteControl)
		{
		}

		public virtual void OnUpdateMasterProps(Dictionary<int, Obj> properties)
		{
		}

		/// <summary>
		/// Rebuilds every user's camera-share state from player flags, and slave counts are zeroed
		/// before being recounted. For each user the last non-ignored player decides the state.
		/// Master applies if that player is master, Slave if it follows a player whose user is in
		/// the room, and Free otherwise. A remote user with only ignored players becomes Ignore,
		/// and the local user becomes Ignore when its player is ignored.
		/// </summary>
		protected virtual void OnCameraShareSyncStates()
		{
			// Camera control follows the local player's slave flag even when no room exists.
			OnSetCameraControl(LocalEvvirelPlayer.IsSlave);
			if (CurrentEvvirelRoom == null)
				return;
			NetworkUser old_master = LocalUser.CameraShare_Master;
			LocalUser.CameraShare_StatePrev = LocalUser.CameraShare_State;
			foreach (var u in CurrentEvvirelRoom.Users.Values)
			{
				u.CameraShare_Slaves = 0;
			}

			foreach (var u in CurrentEvvirelRoom.Users.Values)
			{
				int numIgnore = 0;
				foreach (var p in u.evvirelPlayers.Values)
				{
					if (!p.IsIgnore && !p.IsDisableCameraShare)
					{
						u.CameraShare_State = p.IsMaster ? NetworkUser.CameraShareState.Master : NetworkUser.CameraShareState.Free;
						if (p.IsSlave)
						{
							EvvirelPlayer m = CurrentEvvirelRoom.GetPlayer(p.MasterCameraActorID);
							if (m != null)
							{
								NetworkUser mu = CurrentEvvirelRoom.GetUser(m.NickName);
								if (mu != null)
								{
									u.CameraShare_State = NetworkUser.CameraShareState.Slave;
									u.CameraShare_Master = mu;
									mu.CameraShare_Slaves++;
								}
							}
						}
						else
						{
							u.CameraShare_Master = null;
						}
					}
					else numIgnore++;
				}
				if (u.IsLocal)
				{
					if (LocalEvvirelPlayer.IsIgnore)
					{
						u.CameraShare_State = NetworkUser.CameraShareState.Ignore;
						u.CameraShare_Master = null;
					}
				}
				else
				{
					if (u.evvirelPlayers.Count == numIgnore)
						u.CameraShare_State = NetworkUser.CameraShareState.Ignore;
				}
			}

			// Entering Master or Slave from Free stamps the session start. A pending local swap
			// request is cleared, and reported as Ok only if the local user is now Master. Any
			// other new state clears every user's swap request, while becoming Master flushes
			// delayed props.
			if (LocalUser.CameraShare_StatePrev != LocalUser.CameraShare_State)
			{
				if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master || LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
				{
					if (LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free)
						LocalUser.CameraShare_SessionStartup = DateTime.UtcNow;
				}

				OnCameraShare_LocalUser_State(LocalUser.CameraShare_State);
				if (LocalUser.CameraShare_SwapRequestLocal != null)
				{
					NetworkUser u = LocalUser.CameraShare_SwapRequestLocal;
					LocalUser.CameraShare_SwapRequestLocal = null;
					if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
					{
						OnCameraShare_AnswerSwap_Ok(u);
					}
				}
				if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
				{ 
					foreach (var u2 in CurrentEvvirelRoom.Users.Values)
					{
						u2.CameraShare_SwapRequest = false;
					}
				}
				else
				{
					LocalEvvirelPlayer.FlushDelayedProps();
				}
			}
			// A swap request still pending for a user who is no longer the local master is
			// cancelled.
			if (LocalUser.CameraShare_SwapRequestLocal != null)
			{
				if (LocalUser.CameraShare_SwapRequestLocal != LocalUser.CameraShare_Master)
				{
					NetworkUser u = LocalUser.CameraShare_SwapRequestLocal;
					LocalUser.CameraShare_SwapRequestLocal = null;
					OnCameraShare_AnswerSwap_Cancel(u);
				}

			}

			// For remote users with outstanding join requests, a player that becomes a slave
			// settles the request: Ok if it follows the local player, Cancel otherwise. A player
			// that becomes a master cancels it, and so does the local user being a slave.
			foreach (var p in CurrentEvvirelRoom.Players.Values)
			{
				if (!p.IsLocal)
				{
					EvvirelPlayer evvirelPlayer = p;
					NetworkUser user = CurrentEvvirelRoom.GetUser(evvirelPlayer.NickName);
					if (user != null)
					{
						if (user.CameraShare_JoinRequests > 0)
						{
							if (evvirelPlayer.IsSlave)
							{
								user.CameraShare_JoinRequests = 0;
								if (evvirelPlayer.MasterCameraActorID == LocalEvvirelPlayer.ID)
								{
									OnCameraShare_AnswerJoin_Ok(user);
								}
								else
								{
									OnCameraShare_AnswerJoin_Cancel(user);
								}
							}
							else if (evvirelPlayer.IsMaster)
							{
								user.CameraShare_JoinRequests = 0;
								OnCameraShare_AnswerJoin_Cancel(user);
							}

							if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
							{
								user.CameraShare_JoinRequests = 0;
								OnCameraShare_AnswerJoin_Cancel(user);
							}
						}
						// A player that is already a slave no longer has a pending join request
						// toward the local user.
						if (evvirelPlayer.CameraShare_slaveJoinRequest && evvirelPlayer.IsSlave)
						{
							evvirelPlayer.CameraShare_slaveJoinRequest = false;
						}
					}
				}
			}

			computeCameraShare_SwapRequests();
			// The master captured at the start of the method is compared with the new one, so
			// MasterChanged fires once per sync at most.
			if (old_master != LocalUser.CameraShare_Master)
			{
				OnCameraShare_MasterChanged(old_master, LocalUser.CameraShare_Master);
			}

			OnNetworkUser_SyncStates();
		}
		/// <summary>
		/// Only a master keeps the count. In other states the stored number is left as it was.
		/// </summary>
		private void computeCameraShare_SwapRequests()
		{
			if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
			{
				int num = 0;
				foreach (var u in CurrentEvvirelRoom.Users.Values)
				{
					if (u != LocalUser && u.CameraShare_SwapRequest)
					{
						num++;
					}
				}
				LocalUser.CameraShare_SwapRequests = num;
			}
		}
		/// <summary>
		/// Command, master ID and slave ID go out as separate args, and a null player is omitted.
		/// onOperationResponse ignores the CameraShare reply.
		/// </summary>
		private void CameraShare_Request(CameraShareCommandEnum cmd, EvvirelPlayer master, EvvirelPlayer slave)
		{
			if (!IsReady)
				return;
			ObjItemList argItemList = ObjItemList.New();
			argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.CameraControlCmd, new Obj((int)cmd)));
			if (master != null)
				argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.CameraControlMaster, new Obj(master.ID)));
			if (slave != null)
				argItemList.items.Add(new ObjItem((int)ArgItemCodeEnum.CameraControlSlave, new Obj(slave.ID)));
			opOperation(OperationEnum.CameraShare, ObjItemList.SerializeToBytes(argItemList));
		}

		/// <summary>
		/// Only the first instance becomes Instance. Product comes from the host app id: the two
		/// mobile viewers map to ViewerMobile, the ASDKnmanager id maps to ShedulerNative and
		/// everything else maps to ViewerNative. init runs last because it reads Product and BOT.
		/// </summary>
		public NetworkBaseClient()
		{
			if (Instance == null)
				Instance = this;

			uniqueGuid = Guid.NewGuid().ToString();
            
            Product = 
                vim.HostApp.id == vim.HostApp.Id.VIEWER_IOS ||
                vim.HostApp.id == vim.HostApp.Id.VIEWER_ANDROID
            ? ProductEnum.ViewerMobile :
                vim.HostApp.id == vim.HostApp.Id.ASDKnmanager
            ? ProductEnum.ShedulerNative :
                ProductEnum.ViewerNative;

			init();
		}
		/// <summary>
		/// this() runs first, so Instance and init are settled before indxBOT is stored. init does
		/// not read indxBOT.
		/// </summary>
		public NetworkBaseClient(long iBOT): this()
		{
			indxBOT = iBOT;
		}
	}
}
