/*
 * Tracks which document and model a CAD peer reports as active by decoding each non-master router
 * message as an SMarkerApi record. After the base handling, messages whose type has a MASK_MASTER
 * bit are skipped. Open, rename and close codes go to onDocumentActive, which stores both paths
 * and calls the OnDocumentActive hook only when the document path changes. The record then goes to
 * the onInputMsg hook, so subclasses also see the codes ignored here. Decode and hook exceptions
 * are logged and dropped.
 */
using amazon.lib;
using System;
using System.IO;
using vim;
using ralveto;

namespace DorviLin
{
    public class AppCadMirrorClient : AppMirrorClient
    {
        public string documentActive { get; private set; } = null;
        public string modelActive { get; private set; } = null;
        /// <summary>
        /// Prefers the model path over the document path: with modelActive null and documentActive
        /// "C:\p\plan.dwg" the result is "plan.dwg", and with both null it is null.
        /// </summary>
        public string ModelName => Path.GetFileName(string.IsNullOrEmpty(modelActive) ? documentActive : modelActive);

        protected virtual void OnDocumentActive(string prevDoc, string newDoc, string newModel, bool renamed) { }

        private void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            // Only the document path is compared, so a repeat of the same document with a new
            // model leaves modelActive as it was and fires no hook.
            if (string.Equals(this.documentActive, documentActive))
            {
                return;
            }
            string prevDoc = this.documentActive;
            this.documentActive = documentActive;
            this.modelActive = modelActive;
            OnDocumentActive(prevDoc, documentActive, modelActive, renamed);
        }

        protected virtual void onInputMsg(SMarkerApi sm) { }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);

            if ((msg.type & Router.MASK_MASTER) != 0)
            {
                return;
            }

            try
            {
                SMarkerApi sm = SMarkerApi.Deserialize(msg.buf);
                Log.Write(Utils.GlobalConfig.LogFlag.RouterMessages, string.Format("OnInputMsg: {0}: [{1}]", sm.code, sm.file_name));
                switch (sm.code)
                {
                    case SMarkerApi.Code.DISPLAY_NEW:
                        onDocumentActive(sm.file_name, sm.model_name, false);
                        break;
                    case SMarkerApi.Code.DISPLAY_NEW_EMPTY:
                        break;
                    case SMarkerApi.Code.DISPLAY_RENAME:
                        if (string.Equals(documentActive, sm.file_name_prev))
                        {
                            onDocumentActive(sm.file_name, sm.model_name, true);
                        }
                        break;
                    case SMarkerApi.Code.DISPLAY_CLOSE:
                        if (string.Equals(documentActive, sm.file_name))
                        {
                            onDocumentActive(null, null, false);
                        }
                        break;
                    default:
                        break;
                };
                onInputMsg(sm);
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
            }
        }

        public AppCadMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }
    }
}
