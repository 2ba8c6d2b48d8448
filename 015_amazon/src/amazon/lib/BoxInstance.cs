using LitJson;
using System;

namespace amazon.lib
{
    /// <summary>
    /// Box as a CDE provider; its behaviour comes entirely from the parameters set below.
    /// </summary>
    class BoxInstance : CDE.CDEBase
    {
        private static BoxInstance _instance;
        public static BoxInstance Instance
        {
            get
            {
                // Lazy initialisation with no locking; it assumes the first call happens on a
                // single thread.
                if (_instance == null)
                    _instance = new BoxInstance();
                return _instance;
            }
        }

        protected override Params CreateParams()
        {
            // The provider name and the external service name are both "box", which is the key
            // matched in server replies.
            Params rc = new Params(){ 
                ProjectChangeShortcutsMethod = Web.Methods.projectChangeShortcutsBox
            ,   ProviderName = "box"
            ,   externalServiceName = "box"
            ,   TokenInfoMethods = Web.Methods.boxTokenInformation
            ,   LoginMethod = Web.Methods.boxLoggedIn
            ,   ProjectAttachMethod = Web.Methods.projectAttachBox
            ,   ProjectDetachMethod = Web.Methods.projectDetachBox
            ,   ProjectAttachRight = vim.Marker.OP.ProjectAttachBox
            ,   ProjectDetachRight = vim.Marker.OP.ProjectDetachBox
        };

            return rc;
        }
        

        protected internal override void updateExternalLinks(ralveto.Project prj, JsonData response, ExternalLinksData externalLinksData) {
            // Box links are filled in by ProjectExternalLinksFromJson, not through this override.
            throw new NotSupportedException();
        }
    }
}
