/*
 * Base for mirror-side apps: passes the peer id and config on to AppClient and provides empty
 * OnStart and OnEnd hooks.
 */
using System;
using System.IO.Compression;

namespace DorviLin
{
    public class AppMirrorClient : AppClient
    {

        public virtual void OnStart()
        {
        }

        public virtual void OnEnd()
        {
        }

        public AppMirrorClient(Int32 peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
