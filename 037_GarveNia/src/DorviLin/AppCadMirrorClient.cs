using System;
using System.IO;

namespace DorviLin
{
	public class AppCadMirrorClient : AppMirrorClient
	{
		public string documentActive { get; private set; }                          // Current working document
		public string modelActive { get; private set; }                             // Current active model in document: for single-document CAD, normally same as documentActive
		public string ModelName																// The last segment of the model path (without any extension)
		{
			// Falls back to the document path when no model is active; both null yields null.
			get { return Path.GetFileName( string.IsNullOrEmpty( modelActive ) ? documentActive : modelActive ); }
		}
		protected virtual void OnDocumentActive( string prevDoc, string newDoc, string newModel, bool renamed )
		{
			// Do nothing ...							// This function is going to be implemented in the plugin.
		}

		/// <summary>
		/// Only a change of document path fires the hook; a new model within the same document is
		/// ignored and modelActive keeps its old value.
		/// </summary>
		private void onDocumentActive( string documentActive, string modelActive, bool renamed )
		{
			if( !string.Equals( this.documentActive, documentActive ) )
			{
				string prevDoc = this.documentActive;
				this.documentActive = documentActive;
				this.modelActive = modelActive;
				OnDocumentActive( prevDoc, documentActive, modelActive, renamed );
			}
		}
		protected virtual void onInputMsg( vim.SMarkerApi sm )							// This function is going to be implemented in the plugin.
		{
			// Do nothing ...
		}
		public override void OnInputMsg( AppCommon from, Router.Msg msg )
		{
			base.OnInputMsg( from, msg );
			// Only messages whose low six type bits are zero carry a marker payload; any other
			// type is left to the base class.
			if( ( msg.type & 63 ) != 0 )
				return;

			try
			{
				vim.SMarkerApi sm = vim.SMarkerApi.Deserialize( msg.buf );
				amazon.lib.Log.Write( ralveto.Utils.GlobalConfig.LogFlag.Message, $"OnInputMsg: {sm.code}: [{sm.file_name}]" );
				switch( sm.code )
				{
					case vim.SMarkerApi.Code.ACTIVE:
						onDocumentActive( sm.file_name, sm.model_name, false );
						break;
					case vim.SMarkerApi.Code.RENAME:
						// A rename of a document other than the active one is ignored.
						if( string.Equals( documentActive, sm.file_name_prev ) )
							onDocumentActive( sm.file_name, sm.model_name, true );
						break;
					case vim.SMarkerApi.Code.CLOSE:
						// Closing the active document clears both document and model and reports
						// null as the new document.
						if( string.Equals( documentActive, sm.file_name ) )
							onDocumentActive( null, null, false );
						break;
				}
				// Runs for every decoded marker, including codes not handled above.
				onInputMsg( sm );							// handling Evvirel messages are here.
			}
			catch( Exception x )
			{
				SLog.Write( x.ToString() );
			}
		}

		public AppCadMirrorClient( int peer_id, AppConfig config ) : base( peer_id, config ) { }
	}
}
