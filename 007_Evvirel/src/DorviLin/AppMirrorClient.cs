/*
 * Base for mirror clients, with empty OnStart and OnEnd hooks for subclasses.
 */
namespace DorviLin
{
    public class AppMirrorClient : AppClient
    {
        public AppMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }

        public virtual void OnStart() { }
        public virtual void OnEnd() { }
    }
}
