using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DorviLin
{
	public class RouterClient : Router
	{
		Thread _pipeDorviLin;
		public event Action<Msg> OnInputMsg;
		public event Action OnDisconnect;

		public static string getServiceLocation()
		{
			// The per-user registry entry takes priority; machine-wide is the fallback.
			// Surrounding quotes are trimmed so the path can be passed to Process.Start.
			string serv_location = ralveto.Utils.RegGetString( ralveto.Utils.HKEY_CURRENT_USER, @"Software\Evvirel SA\Beldelin\Service", "Location" );
			if( string.IsNullOrEmpty( serv_location ) )
				serv_location = ralveto.Utils.RegGetString( ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Evvirel SA\Beldelin\Service", "Location" );
			return serv_location?.Trim( '"' );
		}
		/// <summary>
		/// Handler exceptions are logged and swallowed so the read loop keeps running.
		/// </summary>
		private void onInputMsg( Msg msg )
		{
			if( OnInputMsg != null )
			{
				try
				{
					OnInputMsg( msg );
				}
				catch( Exception x )
				{
					amazon.lib.Log.Write( x.ToString() );
				}
			}
		}
		private void onDisconnect()
		{
			amazon.lib.Log.Write( "RouterClient: Peer disconnected." );
			if( OnDisconnect != null )
			{
				try
				{
					OnDisconnect();
				}
				catch( Exception x )
				{
					amazon.lib.Log.Write( x.ToString() );
				}
			}
		}
		nint pipe_in = IntPtr.Zero;
		nint pipe_out = IntPtr.Zero;
		readonly object _locker = new object();
		public bool IsConnected => connected;
		private bool _write( Msg msg )
		{
			try
			{
				int buflen = 0;
				if( msg.buf != null )
					buflen = msg.buf.Length;

				// Header is 8 bytes: type, peer, source, destination, then body length as
				// little-endian 31 bits. Only the low byte of each id is sent; 300 is sent as 44.
				byte[] header = new byte[8];
				header[ 0 ] = (byte)( msg.type & 0xFF );
				header[ 1 ] = (byte)( msg.peer_id & 0xFF );
				header[ 2 ] = (byte)( msg.src_peer_id & 0xFF );
				header[ 3 ] = (byte)( msg.dest_peer_id & 0xFF );
				header[ 4 ] = (byte)( buflen & 0xFF );
				header[ 5 ] = (byte)( ( buflen >> 8 ) & 0xFF );
				header[ 6 ] = (byte)( ( buflen >> 16 ) & 0xFF );
				// The top bit is masked so the reader can never decode a negative length.
				header[ 7 ] = (byte)( ( buflen >> 24 ) & 0x7F );      // to avoid negative value

				uint sent = 0;
				if( !ralveto.Utils.WriteFile( this.pipe_out, header, (uint)header.Length, ref sent, IntPtr.Zero ) )
				{
					return false;
				}
				if( buflen != 0 )
				{
					if( !ralveto.Utils.WriteFile( this.pipe_out, msg.buf, (uint)buflen, ref sent, IntPtr.Zero ) )
					{
						return false;
					}
				}

				return true;
			}
			catch( Exception x )
			{
				amazon.lib.Log.Write( x.ToString() );
				return false;
			}
		}
		/// <summary>
		/// Loops until buf is full, because a pipe read may return fewer bytes than asked. Zero
		/// bytes read means the peer closed.
		/// </summary>
		private bool _readFile( byte[] buf )
		{
			byte[] tmp = new byte[ buf.Length ];
			int total = 0;
			int bufLen = buf.Length;
			while( total < bufLen )
			{
				int remain = bufLen - total;
				uint tmp_readed = 0;
				if( !ralveto.Utils.ReadFile( this.pipe_in, tmp, (uint)remain, ref tmp_readed, IntPtr.Zero ) )
				{
					return false;
				}
					
				if( tmp_readed == 0 )
					return false;

				Array.Copy( tmp, 0, buf, total, tmp_readed );
				total += (int)tmp_readed;
			}
			return true;
		}
		private bool read( ref Msg msg )
		{
			try
			{
				// Reads the header into msg.buf and replaces it with the body only when the length
				// is non-zero, so an empty message keeps the 8 header bytes as buf.
				msg.buf = new byte[ 8 ];
				if( !_readFile( msg.buf ) )
					return false;

				msg.type = msg.buf[ 0 ];
				msg.peer_id = msg.buf[ 1 ];
				msg.src_peer_id = msg.buf[ 2 ];
				msg.dest_peer_id = msg.buf[ 3 ];

				int buflen = msg.buf[ 4 ] & 0xFF;
				buflen |= ( msg.buf[ 5 ] << 8 ) & 0xFF00;
				buflen |= ( msg.buf[ 6 ] << 16 ) & 0xFF0000;
				buflen |= ( msg.buf[ 7 ] << 24 ) & 0x7F000000;        // negative value already handled

				if( buflen != 0 )
				{
					msg.buf = new byte[ buflen ];
					if( !_readFile( msg.buf ) )
						return false;
				}

				return true;
			}
			catch( Exception x )
			{
				amazon.lib.Log.Write( x.ToString() );
			}
			return false;
		}
		/// <summary>
		/// The lock keeps header and body of one message together when several threads write.
		/// </summary>
		public bool write( Msg msg )
		{
			lock( this._locker )
			{
				if( this.pipe_out != IntPtr.Zero )
				{
					return this._write( msg );
				}
			}
			return false;
		}
		/// <summary>
		/// Runs until a read fails. On exit it clears its connection under the lock, then raises
		/// the disconnect event outside it.
		/// </summary>
		private void communicationThreadWork()
		{
			try
			{
				while( true )
				{
					if( this.pipe_in == IntPtr.Zero )
						break;

					Msg msg = new Msg();
					if( !read( ref msg ) )
					{
						break;
					}

					onInputMsg( msg );
				}
			}
			catch( Exception x )
			{
				amazon.lib.Log.Write( x.ToString() );
			}
			finally
			{
				// A thread whose connection was already stopped (Stop, or a reconnect) leaves the
				// connection made since then alone; Stop has raised the disconnect itself.
				bool current;
				lock( this._locker )
				{
					current = this._pipeDorviLin == Thread.CurrentThread;
					if( current )
					{
						this.connected = false;
						this.close();
						this._pipeDorviLin = null;
					}
				}

				if( current )
					onDisconnect();
			}
		}
		/// <summary>
		/// Each handle is zeroed before it is closed, so a second close skips it.
		/// </summary>
		private void close()
		{
			nint pipe = this.pipe_out;
			if( pipe != IntPtr.Zero )
			{
				this.pipe_out = IntPtr.Zero;
				try
				{
					ralveto.Utils.CloseHandle( pipe );
				}
				catch
				{
				}
			}

			pipe = this.pipe_in;
			if( pipe != IntPtr.Zero )
			{
				this.pipe_in = IntPtr.Zero;
				try
				{
					ralveto.Utils.CloseHandle( pipe );
				}
				catch
				{
				}
			}
		}

		private bool connected;        // atomic flag
		private bool connecting;		// atomic flag

		/// <summary>
		/// Handshake: open the shared pipe, write one byte, read back an ASCII suffix, then open
		/// the per-client "in" pipe for writing and the "out" pipe for reading. The connected flag
		/// is set only after both handles exist.
		/// </summary>
		private bool TryConnectToDorviLin( int millisecondsTimeout )
		{
			if( connected )
			{
				connected = false;
				this.stop();
			}

			try
			{
				string name = @"\\.\pipe\" + Router.PIPE_NAME;
				const uint GENERIC_READ = 2147483648;
				const uint GENERIC_WRITE = 1073741824;
				nint pipeHandle = ralveto.Utils.CreateFile( name, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, 3, 0, IntPtr.Zero );
				// On the first failure it waits once for the given time, then retries before
				// giving up.
				if( pipeHandle == (nint)(-1) )
				{
					Thread.Sleep( millisecondsTimeout );
					// Same access rights as the first attempt, read plus write.
					pipeHandle = ralveto.Utils.CreateFile( name, 3221225472U, 0U, IntPtr.Zero, 3U, 0U, IntPtr.Zero );
					if( pipeHandle == (nint)(-1) )
					{
						return false;
					}
				}
				
				uint lpNumberOfBytesWritten = 0;
				byte[] writenBytes = new byte[ 1 ];
				bool written = ralveto.Utils.WriteFile( pipeHandle, writenBytes, (uint)writenBytes.Length, ref lpNumberOfBytesWritten, IntPtr.Zero );
				if( !written )
				{
					return false;
				}
				this.pipe_in = pipeHandle;
				Msg msg = new Msg();
				string _ = null;
				if( read( ref msg ) )
				{
					using( StreamReader streamReader = new StreamReader( new MemoryStream( msg.buf ), Encoding.ASCII ) )
					{
						_ = streamReader.ReadToEnd();
					}
					// The shared handshake handle is dropped here without being closed.
					this.pipe_in = IntPtr.Zero;
					name = @"\\.\pipe\" + Router.PIPE_NAME + "in" + _;
					nint outHandle = ralveto.Utils.CreateFile( name, GENERIC_WRITE, 0, IntPtr.Zero, 3, 0, IntPtr.Zero );
					if( outHandle == (nint)(-1) )
					{
						return false;
					}
					pipe_out = outHandle;
					name = @"\\.\pipe\" + Router.PIPE_NAME + "out" + _;
					nint result = ralveto.Utils.CreateFile( name, GENERIC_READ, 0, IntPtr.Zero, 3, 0, IntPtr.Zero );
					if( result == (nint)(-1) )
					{
						return false;
					}
					pipe_in = result;
				}
				else
				{
					return false;
				}
			}
			catch( Exception x )
			{
				amazon.lib.Log.Write( x.ToString() );
				this.pipe_in = IntPtr.Zero;
				this.pipe_out = IntPtr.Zero;
				return false;
			}
			
			this.connected = true;
			this._pipeDorviLin = new Thread( new ThreadStart( this.communicationThreadWork ) ) { IsBackground = true };
			this._pipeDorviLin.Start();
			amazon.lib.Log.Write( "RouterClient: Peer connected." );
			
			return true;
		}
		private void stop()
		{
			this.close();
			this._pipeDorviLin = null;
		}
		/// <summary>
		/// connecting is cleared before the connected check so an attempt still in progress
		/// discards its result even when nothing was connected yet.
		/// </summary>
		public void Stop()
		{
			lock( this._locker )
			{
				this.connecting = false;
				// call before checking !!
				if( !connected )
					return;

				this.connected = false;
				this.stop();
			}

			this.onDisconnect();
		}
		/// <summary>
		/// Tries to connect to DorviLin for X seconds. If not found starts new service and tries to connect to it.
		/// </summary>
		/// <param name="timeoutSec">Waiting of connection in Seconds.</param>
		/// <param name="onConnected">Called on connection established or failed.</param>
		public void StartConnectToDorviLinOrStartNew( int timeoutSec, bool tryStartService, Action<ConnectionResult> onConnected )
		{
			// Resets the cached pipe name so it is resolved again for this attempt.
			Router._PIPE_NAME = null;
			if( timeoutSec < 1 ) timeoutSec = 1;

			this.connecting = true;
			// Connects on a background thread; onConnected is called on that thread exactly once
			// unless Stop cancels it first.
			new Thread( () => this.ConnectToDorviLinOrStartNew( timeoutSec, tryStartService, onConnected ) ) { IsBackground = true }.Start();
		}
		public record ConnectionResult( bool Connected, string Error );
		private void ConnectToDorviLinOrStartNew( int timeoutSec, bool tryStartService,  Action<ConnectionResult> onConnected )
		{
			// A quick first attempt, in case the service is already running.
			if( TryConnectToDorviLin( 10 ) )
			{
				lock( this._locker )
				{
					// If Stop ran meanwhile, the new connection is closed and no callback is made.
					if( this.connecting )
					{
						this.connecting = false;
						onConnected( new ConnectionResult( true, string.Empty ) );
					}
					else
						this.close(); // OnClose was called
				}
				return;
			}

			if( !tryStartService )
			{
				this.connecting = false;
				onConnected( new ConnectionResult( false, "ServiceError.NotConnected" ) );
				return;
			}
			string launch = getServiceLocation();
			if( string.IsNullOrEmpty( launch ) )
			{
				amazon.lib.Log.Write( "RouterClient: Unknown Service Location" );
				this.connecting = false;
				onConnected( new ConnectionResult( false, "ServiceError.LocationNotFound" ) );
				return;
			}

			Process process;
			try
			{
				process = Process.Start( launch, "info" ) ?? throw new Exception( "Process.Start returned null" );
				
			}
			catch( Exception x )
			{
				amazon.lib.Log.Write( x.ToString() );
				this.connecting = false;
				onConnected( new ConnectionResult( false, "ServiceError.StartupError" ) );
				return;
			}

			// Number of retries about 100 ms apart; timeoutSec 5 gives 50.
			int count = timeoutSec * 1000 / 100;
			for( int i = 0; i < count; ++i )
			{
				if( this.connecting && this.TryConnectToDorviLin( 100 ) )
				{
					lock( this._locker )
					{
						if( this.connecting )
						{
							this.connecting = false;
							onConnected( new ConnectionResult( true, string.Empty ) );
						}
						else
						{
							this.close(); // OnDisconnect
						}
					}
					return;
				}
				// Stops waiting once the launched process has exited.
				if( process.HasExited )
				{
					amazon.lib.Log.Write( "RouterClient: DorviLin ended prematurely" );
					this.connecting = false;
					onConnected( new ConnectionResult( false, "ServiceError.EndedPermaturely" ) );
					return;
				}
			}
			amazon.lib.Log.Write( "RouterClient: Timeout connection to Service" );
			this.connecting = false;
			onConnected( new ConnectionResult( false, "ServiceError.ConnectionTimeout" ) );
		}
	}
}
