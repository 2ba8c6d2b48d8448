/*
 * Mirrors the remote service GUI app with only the inherited AppMirrorServer behaviour.
 */
using amazon.lib;
using vim;

namespace DorviLin
{
	//Full-function client-side binding

	public class AppShareGUIMirrorServer : AppMirrorServer
	{
		public AppShareGUIMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }
	}
}
