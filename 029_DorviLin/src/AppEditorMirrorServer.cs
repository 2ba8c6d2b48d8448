/*
 * Mirrors a remote editor app with only the behaviour inherited from AppMirrorServer.
 */
using vim;
using vim.AppOp;

namespace DorviLin
{
	//Full-function client-side binding

	public class AppEditorMirrorServer : AppMirrorServer
	{
		public AppEditorMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }
	}
}
