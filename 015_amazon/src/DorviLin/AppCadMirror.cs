/*
 * Keeps a project reference for this client and clears it when the active document changes away
 * from a non-empty previous document, or when the clear-link action runs.
 */
using ralveto;

namespace DorviLin
{
    public class AppCadMirror : AppCadMirrorClient
    {
        public ProjectReference projectReference = null;

        protected override void OnDocumentActive(string prevDoc, string newDoc, string newModel, bool renamed)
        {
            // A rename leaves the reference in place.
            if (!renamed)
                lock (this)
                {
                    if (!string.IsNullOrEmpty(prevDoc))
                    {
                        projectReference = null;
                    }
                }
        }

        public void rpcActionClearLink(AppCommon from, byte[] data)
        {
            projectReference = null;
        }

        public AppCadMirror(int peer_id, AppConfig config)
            : base(peer_id, config)
        {
        }
    }
}
