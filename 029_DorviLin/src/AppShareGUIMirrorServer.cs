using amazon.lib;
using Service.Common;
using vim;

namespace DorviLin
{
	//Full-function client-side binding

	public class AppShareGUIMirrorServer : AppMirrorServer
	{
		public AppShareGUIMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }
	}
}
