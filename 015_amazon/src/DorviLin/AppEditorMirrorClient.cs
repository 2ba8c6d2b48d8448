using System;

namespace DorviLin
{
    // Represents app on mirror side
    public class AppEditorMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// Adds nothing to the mirror base; keeps the editor type distinct.
        /// </summary>
        public AppEditorMirrorClient(Int32 peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }
}
