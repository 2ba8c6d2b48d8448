/*
 * Mirrors a remote CAD app inside the service. It tracks the document and model that app reports
 * as active, and it relays the app's export, link, clash, viewer and preview requests to the
 * service GUI. Router messages whose low six type bits are zero are decoded as SMarkerApi events
 * and update the tracked pair through onDocumentActive. When the mirror is replicated to another
 * AppServer, the open document is announced to it again. Each rpcRequest handler launches or finds
 * the GUI and forwards a request of the same name.
 */
using amazon.lib;
using System;
using System.Linq;
using ralveto;
using vim;

namespace DorviLin
{
	//Full-function client-side binding

	public class AppCadMirrorServer : AppMirrorServer
	{
		//Cad-specific:

		public string documentActive;
		/// <summary>
		/// Both fields stay null until an open event arrives, and they are set back to null when
		/// the tracked document closes.
		/// </summary>
		public string modelActive;

		/// <summary>
		/// The pair is updated only when the document name changes. A second OnDocumentOpened for
		/// the same file with another model leaves modelActive as it was.
		/// </summary>
		void onDocumentActive(string documentActive, string modelActive, bool renamed)
		{
			if (!string.Equals(this.documentActive, documentActive))
			{
				this.documentActive = documentActive;
				this.modelActive = modelActive;
			}
		}

		public override void OnReplicated(AppServer to)
		{
			base.OnReplicated(to);

			// Nothing is sent when no document is active, so a new replica hears only about a
			// document that is still open.
			if (!string.IsNullOrEmpty(documentActive))
				Post(SMarkerApi.SerializeToBytes(new SMarkerApi()
				{
					code = SMarkerApi.Code.OnDocumentOpened,
					file_name = documentActive,
					model_name = modelActive,
					result = 0
				}), to);
		}


		public override void OnInputMsg(AppCommon from, Router.Msg msg)
		{
			base.OnInputMsg(from, msg);

			// The base handler has already seen every message; this handler parses only the ones
			// with the low six type bits clear.
			if ((msg.type & 63) == 0)
			{
				try
				{
					var api = SMarkerApi.Deserialize(msg.buf);
					Log.Write(Utils.GlobalConfig.LogFlag.Api, $"OnInputMsg: {api.code}: [{api.file_name}]");
					switch (api.code)
					{
						case SMarkerApi.Code.OnDocumentOpened:
							//ответ не требуется
							onDocumentActive(api.file_name, api.model_name, false);
							break;
						case SMarkerApi.Code.OnDocumentRenamed:
							// A rename applies only when its previous name matches the tracked
							// document, so renames from other sessions are ignored.
							if (String.Equals(documentActive, api.file_name_prev))
								onDocumentActive(api.file_name, api.model_name, true);
							break;
						case SMarkerApi.Code.OnDocumentClosed:
							//ответ не требуется
							if (String.Equals(documentActive, api.file_name)) //this check is necessary due to the fact that
								onDocumentActive(null, null, false);      //different Revit sessions can use one AppServer instance
							break;
					}

				}
				catch (Exception e)
				{
					// A payload that fails to parse is logged and dropped, and later messages are
					// still handled.
					SLog.Write("{0}", e.ToString());
				}
			}
		}


		public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			// If the GUI cannot be launched, the caller gets a null answer.
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null) { answer(null); return; }

				var arg = MsgArg.Deserialize(data);

				// asInt carries this mirror's PeerID in place of any int the caller sent, so the
				// GUI can tell which CAD peer asked. The GUI's reply bytes are passed back
				// unchanged.
				appGUI.rpc.request("rpcRequestExport", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64(arg.asUInt64.val),
					asBool = new MsgArgBool(arg.asBool.val),
					asInt = new MsgArgInt(PeerID),
					asStrings = arg.asStrings
				}), (res, _data) =>
				{
					answer(_data);
				});
			});
		}

		public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null) { answer(null); return; }

				var arg = MsgArg.Deserialize(data);

				appGUI.rpc.request("rpcRequestProjectLink", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64(arg.asUInt64.val),
					asInt = new MsgArgInt(PeerID)
				}), (res, _data) =>
				{
					answer(_data);
				});
			});
		}

		public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null) { answer(null); return; }

				var arg = MsgArg.Deserialize(data);

				appGUI.rpc.request("rpcRequestExportClashes", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64(arg.asUInt64.val),
					asInt = new MsgArgInt(PeerID)
				}), (res, _data) =>
				{
					answer(_data);
				});
			});
		}

		public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null) { answer(null); return; }

				var arg = MsgArg.Deserialize(data);

				appGUI.rpc.request("rpcRequestLinkViewer", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64(arg.asUInt64.val),
					asInt = new MsgArgInt(PeerID),
					asBool = new MsgArgBool(arg.asBool?.val ?? true)
				}), (res, _data) =>
				{
					answer(_data);
				});
			});
		}

		public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appGUI) =>
			{
				if (appGUI == null) { answer(null); return; }

				var arg = MsgArg.Deserialize(data);

				appGUI.rpc.request("rpcRequestGetSwitchbackLink", MsgArg.SerializeToBytes(new MsgArg()
				{
					asUInt64 = new MsgArgUInt64(arg.asUInt64.val),
					asInt = new MsgArgInt(PeerID),
				}), (res, _data) =>
				{
					answer(_data);
				});
			});
		}


		public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			ServiceServer.Singleton.appShare.LaunchServiceGUI((appPG) =>
			{
				if (appPG == null) { answer(null); return; }

				// The GUI is given the caller's PeerID, not this mirror's. Its reply data is
				// ignored, and the caller gets the GUI's own PeerID instead.
				appPG.rpc.request("rpcPreviewInit", MsgArgInt.SerializeToBytes(new MsgArgInt(from.PeerID)), (res, _data) =>
				{
					answer(MsgArgInt.SerializeToBytes(new MsgArgInt(appPG.PeerID)));
				});
			});
		}

		public AppCadMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }

	}

}
