/*
 * Mirror client for an editor peer, adding nothing to AppMirrorClient.
 */
namespace DorviLin
{
    public class AppEditorMirrorClient : AppMirrorClient
    {
        public AppEditorMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }
    }
}
