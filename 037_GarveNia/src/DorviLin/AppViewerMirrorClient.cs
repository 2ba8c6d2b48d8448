using System;
using ralveto;

namespace DorviLin
{
	/// <summary>
	/// Holds what the viewer has reported about its window, open project and GUI state.
	/// </summary>
	public class AppViewerMirrorClient : AppMirrorClient
	{
		/// <summary>
		/// An HWND of Viewer cad frame window.
		/// It sent from revit plugin.
		/// </summary>
		public ulong hwnd;

		public ProjectRef projectRef;
		public string projectTitle;
		public int projectPositioning;

		public bool isGuiReady;
		public System.Action<bool> OnGuiReadyChaged;

		public System.Action OnProjectOpenned;

		protected virtual void onProjectRef( ProjectRef projectRef, string projectTitle, int projectPositioning )
		{
			this.projectRef = projectRef;
			this.projectTitle = projectTitle;
			this.projectPositioning = projectPositioning;

			// Only the viewer linked to the CAD master pushes project changes to it; other viewers
			// just store theirs.
			var cadClient = ServiceClient.Singleton.appMaster as AppCadMasterClient;
			if( cadClient is not null && cadClient.linkedViewer == this )
			{
				cadClient.onViewerChangeProject( this, projectRef, projectPositioning );
			}
			// Raised on close too, when projectRef is null.
			OnProjectOpenned?.Invoke();
		}
		protected virtual void onInputMsg( MsgViewer m ) { }  // This function is going to be implemented in the plugin.

		public void rpcOnPositioning( AppCommon from, byte[] data )
		{
			// Positioning updates arrive separately from OPEN_PROJECT and are mirrored to the
			// linked CAD master.
			this.projectPositioning = MsgArg.Deserialize( data ).asInt.val;
			var cadClient = ServiceClient.Singleton.appMaster as AppCadMasterClient;
			if( cadClient is not null && cadClient.linkedViewer == this )
			{
				cadClient.ProjectPositioning = this.projectPositioning;
			}
		}
		public void rpcOnGuiReady( AppCommon from, byte[] data )
		{
			this.isGuiReady = MsgArg.Deserialize( data ).asBool.val;
			OnGuiReadyChaged?.Invoke( this.isGuiReady );
		}
		public override void OnInputMsg( AppCommon from, Router.Msg msg )
		{
			base.OnInputMsg( from, msg );

			// Only type values with the low six bits clear hold a viewer message body.
			if( ( msg.type & 63 ) == 0 )
			{
				try
				{
					MsgViewer viewer = MsgViewer.Deserialize( msg.buf );
					switch( viewer.code )
					{
						case MsgViewer.Code.ProjectOpened:
							onProjectRef( viewer.projectRef, viewer.projectTitle, viewer.projectPositioning );
							break;
						case MsgViewer.Code.ProjectClosed:
							// A closed project is stored as null ref, null title and positioning
							// 0.
							onProjectRef( null, null, 0 );
							break;
						case MsgViewer.Code.HWND:
							hwnd = viewer.hwnd;
							break;
					}

					onInputMsg( viewer );
				}
				catch( Exception x )
				{
					SLog.Write( "{0}", x.ToString() );
				}
			}
		}

		public AppViewerMirrorClient( int peer_id, AppConfig config ) : base( peer_id, config ) { }
	}
}
