/*
 * Box provider for the CDE layer: a singleton, created on first use, whose CreateParams supplies
 * the Box web methods, names and rights the base class works from. updateExternalLinks,
 * RequestAttach and the API helpers each delegate to base-class routines, filling in only the
 * Box-specific parts.
 */
using LitJson;
using System;

namespace amazon.lib
{
    class BoxInstance : CDE.CDEBase
    {
        private static BoxInstance _instance;
        public static BoxInstance Instance
        {
            get
            {
                // Created on first access and reused by every later call.
                if (_instance == null)
                    _instance = new BoxInstance();
                return _instance;
            }
        }

        /// <summary>
        /// Both ProviderName and externalServiceName are "box", the name the connection handling
        /// matches on.
        /// </summary>
        protected override Params CreateParams()
        {
            Params rc = new Params(){ 
                AcceptHeaderValue = "application/json"
            ,   ProjectChangeShortcutsMethod = Web.Methods.projectChangeShortcutsBox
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
            // Box links hold only the shortcuts the server answers with; none left (detach) drops the link.
            updateExternalLinks(prj, response, externalLinksData, (externalLinks, shortcuts) =>
                externalLinks.box = shortcuts == null ? null : new vim.ProjectExternalLinks.Box { shortcuts = shortcuts },
                () => SetToken(null));
        }

        // Box attach: the project is linked to the Box account (its login) with the first folder shortcut.
        internal void RequestAttach(vim.ProjectExternalLinks.Shortcut shortcut, Action<ResultInfo> answer) {
            // The shortcut's path_id becomes relatedId and its name the project name. The company
            // id is the user's login, or an empty string when there is none.
            RequestAttachCurrentProject(new[] { shortcut }, answer, new ExternalLinksData {
                relatedId = shortcut?.path_id, externalProjectName = shortcut?.name, externalCompanyId = UserLogin ?? "" });
        }

        // Box API calls with the Box token of the signed-in user (Bearer header).
        internal System.Threading.Tasks.Task<(ResultInfo resInfo, string response)> GetAsync(ralveto.Project project, string url) {
            // Changes only the request string, leaving the other request arguments as the base
            // class prepares them.
            return RequestApiAsync(null, project, args => { args.requestString = url; return args; });
        }

        internal System.Threading.Tasks.Task<(ResultInfo resInfo, string response)> DownloadAsync(ralveto.Project project, string url, string outFilePath, ralveto.ProgressAsyncInterface progress, int timeout) {
            // Adds the output file path, progress sink and timeout, so the response is written to
            // outFilePath.
            return RequestApiAsync(null, project, args => { args.requestString = url; args.outFilePath = outFilePath; args.progress = progress; args.timeout = timeout; return args; });
        }
    }
}
