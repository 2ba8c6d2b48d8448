using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLin
{
	public class AppShareMirrorClient : AppMirrorClient
	{
		public System.Action<MsgOnline> eventOnOnline;
		/// <summary>
		/// Event handlers run on the thread that delivers the RPC.
		/// </summary>
		public void rpcActionOnline( AppCommon from, byte[] data )
		{
			var online = MsgOnline.Deserialize( data );
			eventOnOnline?.Invoke( online );
		}
		
		public void rpcActionClockOffset( AppCommon from, byte[] data )
		{
			// Overwrites the process-wide clock offset with the value from the latest message.
			ralveto.Utils.LocalClockOffset = MsgClockOffset.Deserialize( data ).offset;
		}

		public AppShareMirrorClient( int peer_id, AppConfig config ) : base( peer_id, config ) { }

		public static class RpcMethods
		{
			public const string rpcRequestLaunchCad = "rpcRequestLaunchCad";
			public const string rpcRequestLaunchCadNew = "rpcRequestLaunchCadNew";
			public const string OpenViewerAndConnectToIt = "rpcRequestLinkViewer";
			public const string OpenLinkSettingsRequest = "rpcRequestProjectLink";
			public const string LockProject = "rpcLockHostProject";
			public const string LaunchViewer = "rpcRequestLaunchViewer";
		}


		/// <summary>
		/// A negative peer id means the lock was released.
		/// </summary>
		public System.Action<string,string,int> eventOnLockHost;   // lockHostId, folder, lockHostPeerId
		Dictionary<string,Dictionary<string,int>> mapLockHost = new Dictionary<string, Dictionary<string, int>>();
		/// <summary>
		/// Returns -1 when no peer holds the lock for this id and folder. The folder is lower-cased
		/// before lookup because stored keys are kept lower-case.
		/// </summary>
		public int GetLockHost( string lockHostId, string folder )
		{
			lock( mapLockHost )
			{
				if( !mapLockHost.TryGetValue( lockHostId, out var map ) )
					return -1;
				
				folder = folder.ToLowerInvariant();
				if( !map.TryGetValue( folder, out var hostPeer ) )
					return -1;

				return hostPeer;
			}
		}

		public bool IsLockHost( string lockHostId, string folder )
		{
			return GetLockHost( lockHostId, folder ) >= 0;
		}

		public void rpcActionLockHost( AppCommon from, byte[] data )
		{
			var arg = MsgArg.Deserialize( data );
			// Payload layout: int peer id, then strings [lock id, folder].
			int lockHostPeerId = arg.asInt.val;
			string lockHostId = arg.asStrings.list[ 0 ];        // UUID
			// Stored as received; the folder map ignores case, so GetLockHost's lower-cased
			// lookup still finds it.
			string folder = arg.asStrings.list[ 1 ];			// lower

			lock( mapLockHost )
			{
				if( !mapLockHost.TryGetValue( lockHostId, out var map ) )
				{
					map = new Dictionary<string, int>( System.StringComparer.OrdinalIgnoreCase );
					mapLockHost.Add( lockHostId, map );
				}

				// Setting replaces any earlier holder; a release for an unknown folder is a no-op.
				if( lockHostPeerId >= 0 )
				{
					if( map.ContainsKey( folder ) )
						map[ folder ] = lockHostPeerId;
					else
						map.Add( folder, lockHostPeerId );
				}
				else
				{
					if( map.ContainsKey( folder ) )
						map.Remove( folder );
				}
			}

			// Raised outside the lock so handlers may call GetLockHost without deadlocking.
			eventOnLockHost?.Invoke( lockHostId, folder, lockHostPeerId );
		}

		public override void OnInputMsg( AppCommon from, Router.Msg msg )
		{
			base.OnInputMsg( from, msg );

		}

		
	}
}
