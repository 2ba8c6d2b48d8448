// Project contract written from its callers (amazon.lib.Notifier.NetworkBaseClient, EvvirelPlayer,
// 044 WebSocketWrapUploader, 042 AppShareGUIMaster, 047 IPlatformSpecific): a message-oriented web
// socket with events, its states and log levels, a factory with an External hook, and the default
// implementation over System.Net.WebSockets.ClientWebSocket (the .NET 4.5 socket).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace amazon.lib.WebSocketWrap
{
	public enum WebSocketWrapState
	{
		Connecting = 0,
		Open = 1,
		Closing = 2,
		Closed = 3,
		CONNECTING = Connecting,
		OPEN = Open,
		CLOSING = Closing,
		CLOSED = Closed,
	}

	/// <summary>
	/// Ordered from the most to the least verbose: a message is written when its level is at
	/// least the socket's LogLevel.
	/// </summary>
	public enum WebSocketWrapLogLevel
	{
		Trace = 0,
		Debug,
		Info,
		Warn,
		Error,
		Fatal,
	}

	public interface IWebSocketWrap
	{
		WebSocketWrapState ReadyState { get; }
		WebSocketWrapLogLevel LogLevel { get; set; }
		TimeSpan WaitTime { get; set; }
		event Action OnOpen;
		event Action<byte[]> OnMessage;
		event Action OnClose;
		event Action<string> LogOutput;
		void ConnectAsync();
		void Send(byte[] data);
		void Close();
		object InternalImpl { get; }
	}

	public static class WebSocketWrapFactory
	{
		/// <summary>
		/// Asked first for every new socket; a null answer falls back to WebSocketWrapNet45.
		/// </summary>
		public static Func<string, IWebSocketWrap> External;

		public static IWebSocketWrap New(string url)
		{
			var socket = External != null ? External(url) : null;
			return socket ?? new WebSocketWrapNet45(url);
		}
	}

	/// <summary>
	/// Binary-message socket over ClientWebSocket. ConnectAsync returns at once; OnOpen, OnMessage
	/// and OnClose are raised from the receive loop's thread. OnClose is raised once.
	/// </summary>
	public class WebSocketWrapNet45 : IWebSocketWrap, IDisposable
	{
		readonly Uri uri;
		readonly ClientWebSocket socket = new ClientWebSocket();
		readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		int closeRaised;

		public WebSocketWrapNet45(string url)
		{
			uri = new Uri(url);
			ReadyState = WebSocketWrapState.Closed;
		}

		public WebSocketWrapState ReadyState { get; private set; }
		public WebSocketWrapLogLevel LogLevel { get; set; } = WebSocketWrapLogLevel.Warn;
		public TimeSpan WaitTime { get; set; } = TimeSpan.FromSeconds(5);
		public object InternalImpl => socket;

		public event Action OnOpen;
		public event Action<byte[]> OnMessage;
		public event Action OnClose;
		public event Action<string> LogOutput;

		void log(WebSocketWrapLogLevel level, string message)
		{
			if (level >= LogLevel)
				LogOutput?.Invoke("WebSocketWrapNet45: " + message);
		}

		public void ConnectAsync()
		{
			ReadyState = WebSocketWrapState.Connecting;
			Task.Run(run);
		}

		async Task run()
		{
			try
			{
				socket.Options.KeepAliveInterval = WaitTime;
				await socket.ConnectAsync(uri, cancellation.Token).ConfigureAwait(false);
				ReadyState = WebSocketWrapState.Open;
				OnOpen?.Invoke();
				var buffer = new byte[64 * 1024];
				using (var message = new MemoryStream())
				{
					while (socket.State == WebSocketState.Open)
					{
						var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation.Token).ConfigureAwait(false);
						if (r.MessageType == WebSocketMessageType.Close)
							break;
						message.Write(buffer, 0, r.Count);
						if (!r.EndOfMessage)
							continue;
						var data = message.ToArray();
						message.SetLength(0);
						OnMessage?.Invoke(data);
					}
				}
			}
			catch (Exception e)
			{
				if (!cancellation.IsCancellationRequested)
					log(WebSocketWrapLogLevel.Error, e.Message);
			}
			raiseClose();
		}

		void raiseClose()
		{
			ReadyState = WebSocketWrapState.Closed;
			if (Interlocked.Exchange(ref closeRaised, 1) == 0)
				OnClose?.Invoke();
		}

		/// <summary>
		/// Sends one binary message; waits for a previous send to finish, since ClientWebSocket
		/// allows one send at a time.
		/// </summary>
		public void Send(byte[] data)
		{
			if (ReadyState != WebSocketWrapState.Open)
				throw new InvalidOperationException("WebSocket is not open");
			sendLock.Wait();
			try
			{
				socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cancellation.Token).GetAwaiter().GetResult();
			}
			finally
			{
				sendLock.Release();
			}
		}

		public void Close()
		{
			if (ReadyState == WebSocketWrapState.Closed || ReadyState == WebSocketWrapState.Closing)
				return;
			ReadyState = WebSocketWrapState.Closing;
			try
			{
				if (socket.State == WebSocketState.Open)
					socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(WaitTime);
			}
			catch (Exception e)
			{
				log(WebSocketWrapLogLevel.Warn, e.Message);
			}
			cancellation.Cancel();
		}

		public void Dispose()
		{
			cancellation.Cancel();
			socket.Dispose();
		}
	}
}
