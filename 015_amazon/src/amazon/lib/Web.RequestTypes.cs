/*
 * Holds the shared static state and request types of the partial Web class. BackgoundGuard counts
 * live guarded operations in request_counter. When the last guard is disposed and no step is
 * already pending, it sets background_step_timeout and queues background_step on
 * MainThreadActions. SendRequestAsyncArgs carries the options of one send or download call as a
 * value type, and its bool constructor supplies the non-zero defaults. methodDict maps each
 * Methods value to a relative path template with angle-bracket slots and an HTTP verb, and
 * ResultJson wraps a parsed JsonDocument so callers read its "data" member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO;
using Microsoft.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using ralveto;
using vim;


namespace amazon.lib
{
    using ProxySetting = ralveto.Utils.ProxySetting;

    public partial class Web
    {
        /// <summary>
        /// These are static, so one table is shared by the whole process. Dictionary and LinkedList
        /// are not thread-safe by themselves, so code on several threads needs a lock around every
        /// read and write.
        /// </summary>
        private static Dictionary<string, DownloadFileItem> downloadFileRequests = new Dictionary<string, DownloadFileItem>();
        /// <summary>
        /// A LinkedList lets an item be taken off either end in constant time, or out of the middle
        /// if you hold its node.
        /// </summary>
        private static LinkedList<DownloadFileItem> downloadFileRequestsDelayedQueue = new LinkedList<DownloadFileItem>();

        /// <summary>
        /// This list is shared and static like the download tables, with the same need for outside
        /// locking when several threads touch it.
        /// </summary>
        private static LinkedList<SendRequestQueueItem> sendRequestInvokeQueue = new LinkedList<SendRequestQueueItem>();

        /// <summary>
        /// Starts false. It is a plain bool with no lock object of its own in this code.
        /// </summary>
        private static bool sendRequestInvokeWorker = false;

        /// <summary>
        /// The limit starts at 10 and the count at 0. The count is a plain int, so changes from
        /// several threads must happen under a lock or through Interlocked to stay exact.
        /// </summary>
        private static int sendRequestConnectionLimit = 10;
        private static int sendRequestConnectionCount = 0;

        /// <summary>
        /// Interpolation takes the text form of APIVer.v5 and appends a slash, once, when Web's
        /// static fields are initialized. The path templates in methodDict have no leading slash of
        /// their own.
        /// </summary>
        public static readonly string API_VerStr = $"{APIVer.v5}/";
        /// <summary>
        /// Guards request_counter and background_step_timeout together in BackgoundGuard, so the
        /// decrement, the zero test and the flag change happen as one step.
        /// </summary>
        private static object request_counter_lock = new object();
        /// <summary>
        /// Number of BackgoundGuard objects created and not yet disposed. Every write shown is
        /// under request_counter_lock; volatile only makes a read taken without the lock see the
        /// latest value.
        /// </summary>
        private static volatile int request_counter = 0;
        /// <summary>
        /// A list of Func&lt;bool&gt; callbacks, with background_task_current as an index into it.
        /// Both are plain static fields with no lock of their own.
        /// </summary>
        private static List<Func<bool>> background_tasks = new List<Func<bool>>();
        private static int background_task_current = 0;
        /// <summary>
        /// Set by BackgoundGuard.Dispose when it queues a step. While it stays true, a counter that
        /// reaches zero again queues nothing more, so at most one step waits at a time.
        /// </summary>
        private static bool background_step_timeout = false;

        /// <summary>
        /// Lock object paired with clockOffsetUpdated. DateTime.MinValue marks that no update has
        /// been recorded yet.
        /// </summary>
        private static readonly object clockOffsetAccess = new object();
        private static DateTime clockOffsetUpdated = DateTime.MinValue;

        /// <summary>
        /// default gives the zero value of ProxySetting; proxyLock is the lock object declared
        /// beside it.
        /// </summary>
        private static ProxySetting proxySettings = default;
        private static readonly object proxyLock = new object();

        /// <summary>
        /// A scope guard: creating one raises request_counter and disposing it lowers it. A using
        /// block around a request keeps the count exact even when the body throws.
        /// </summary>
        internal class BackgoundGuard : IDisposable
        {
            /// <summary>
            /// Makes Dispose idempotent. A second call returns before touching the counter, so one
            /// guard never lowers the count twice.
            /// </summary>
            private bool disposed;

            public void Dispose()
            {
                if (disposed)
                    return;

                // Marked before the lock and the queueing, so the guard counts as disposed even if
                // MainThreadActions.Add throws afterwards.
                disposed = true;

                // The choice is made inside the lock but acted on after it, so
                // MainThreadActions.Add runs without request_counter_lock held.
                bool need_do_step = false;

                lock (request_counter_lock)
                {
                    request_counter--;
                    // Example: two guards are alive and the counter is 2. The first Dispose leaves
                    // 1 and does nothing. The second leaves 0, sees the flag false, sets it and
                    // queues a step. A third guard created and disposed before the flag is cleared
                    // brings the counter back to 0 but queues nothing.
                    if (request_counter == 0 && !background_step_timeout)
                    {
                        need_do_step = true;
                        background_step_timeout = true;
                    }
                }

                if (need_do_step)
                {
                    // The lambda is handed to MainThreadActions, not run here, so background_step
                    // executes whenever that queue processes it and not inside Dispose.
                    MainThreadActions.Add(1, () => background_step());
                }
            }

            /// <summary>
            /// Counted at construction, so each guard must be disposed exactly once for the counter
            /// to return to zero. A guard that is never disposed keeps request_counter above zero,
            /// so no step can be queued.
            /// </summary>
            public BackgoundGuard()
            {
                disposed = false;

                lock (request_counter_lock)
                    request_counter++;
            }
        }

        public partial struct SendRequestAsyncArgs
        {
            public string requestString;
            public string contentString;
            public string contentType;
            public List<MultipartFormDataItem> contentData;
            public string contentFilePath;
            public Stream outStream;
            public string outFilePath;
            public int timeout;
            public NameValueCollection metadata;
            public NameValueCollection response_metadata;
            public ProgressAsyncInterface progress;
            public WebRequestWrapOptionsEnum options;
            public Action<HttpWebRequest> setRequest;
            /// <summary>
            /// With the bool constructor, priority starts at -100 and numAttemps at -1. A struct
            /// made with new SendRequestAsyncArgs() or default has 0 in both, and false in
            /// checkTicket and checkConnect.
            /// </summary>
            public int priority;
            public int numAttemps;
            public bool checkTicket;
            public bool checkConnect;
            public bool muteErrorMessage;
            public CrcEnum crcMethod;
            public string crc;
            public string certificateFilePath;
            // Download bookkeeping read by SendRequestFileTry: the expected length (0 = unknown, which
            // skips the length checks), the bytes read and the current output position; checkStatus
            // is cleared after a failed pass. A copy of this struct does not carry them back.
            public long contentLength;
            public long read;
            public long offsetPos;
            public bool checkStatus;

            /// <summary>
            /// None is both the zero value and the bool constructor's choice, so every way of
            /// building the struct starts with CrcEnum.None.
            /// </summary>
            public enum CrcEnum
            {
                None,

                Sha1
            }

            /// <summary>
            /// The def argument is never read, so any bool gives the same values. What matters is
            /// calling this constructor rather than the parameterless one, because only this one
            /// sets the non-zero defaults.
            /// </summary>
            public SendRequestAsyncArgs(bool def)
            {
                // Each listed field is first set to its zero value. contentLength, read, offsetPos
                // and checkStatus are not listed and keep their zero and false defaults.
                requestString = default;
                contentString = default;
                contentType = default;
                contentData = default;
                contentFilePath = default;
                outStream = default;
                outFilePath = default;
                timeout = default;
                metadata = default;
                response_metadata = default;
                progress = default;
                options = default;
                setRequest = default;
                priority = default;
                numAttemps = default;
                checkTicket = default;
                checkConnect = default;
                muteErrorMessage = default;
                crcMethod = default;
                crc = default;
                certificateFilePath = default;

                // These come after the blanket zero assignments so that they win. priority and
                // numAttemps end up negative and both checks end up on.
                priority = -100;
                numAttemps = -1;
                checkTicket = true;
                checkConnect = true;
                options = WebRequestWrapOptionsEnum.None;
                muteErrorMessage = false;
                crcMethod = CrcEnum.None;
            }
        }

        /// <summary>
        /// DateTime.MinValue stands for no check recorded yet. checkConnectTimeout is a double set
        /// to 15.0, and checkConnectForceLock is a separate lock object.
        /// </summary>
        private static DateTime checkConnectLastCheck = DateTime.MinValue;
        private static double checkConnectTimeout = 15.0;
        private static readonly object checkConnectForceLock = new object();

        /// <summary>
        /// Parallel arrays: the char at each index pairs with the code at the same index, such as
        /// '&amp;' with "%26" and ' ' with "%20", the standard percent-escapes. Both arrays must
        /// keep the same length and order. '%' comes first, so if they are applied in order, the
        /// '%' inside the later codes is not escaped again.
        /// </summary>
        private static readonly char[] reserverChars = new char[] { '%', '&', '?', '+', '=', ' ' };
        private static readonly string[] reserverStr = new string[] { "%25", "%26", "%3F", "%2B", "%3D", "%20" };

        /// <summary>
        /// Each tag text matches a slot name in the methodDict templates, such as PROJECT_ID_TAG
        /// "pid" and "&lt;pid&gt;". The sid, uid and vpid tags appear in no template here, and the
        /// "&lt;ticket&gt;" slot has no tag constant.
        /// </summary>
        public static readonly string MARKER_ID_TAG = "mid";
        public static readonly string PROJECT_ID_TAG = "pid";
        public static readonly string PROJECT_UUID_TAG = "puid";
        public static readonly string SCREENSHOT_ID_TAG = "sid";
        public static readonly string USER_ID_TAG = "uid";
        public static readonly string VIEWPOINT_ID_TAG = "vpid";
        public static readonly string LICENSE_ID_TAG = "lid";

        /// <summary>
        /// Private, unlike the id tags above it.
        /// </summary>
        private static readonly string SIGNATURE_TAG = "signature";

        /// <summary>
        /// 64 * 1024 * 1024 is 67,108,864 bytes (64 MiB), well inside the range of int.
        /// </summary>
        public static readonly int MAX_UPLOAD_SIZE = 64 * 1024 * 1024;

        /// <summary>
        /// Keys must be unique: the collection initializer calls Add, so a repeated Methods key
        /// throws while Web's static fields initialize, and the type becomes unusable. Paths may
        /// repeat with different verbs; "device" is Get for devicesList and Post for deviceCreate.
        /// Slot names are reused for other ids: "&lt;pid&gt;" fills the connection in
        /// "user/oauth-connections/&lt;pid&gt;/delete", clashTestCommit uses both "&lt;puid&gt;"
        /// and "&lt;pid&gt;", and markerSearchSetEdit puts "&lt;mid&gt;" in a search-set path.
        /// </summary>
        private static readonly Dictionary<Methods, WebMethod> methodDict = new Dictionary<Methods, WebMethod>
        {
            { Methods.userAuth, new WebMethod("auth/issue", WebMethodType.Post) },
            { Methods.userAuthByTicket, new WebMethod("user/login/<ticket>", WebMethodType.Post) },
            { Methods.userAuthAndRedirect, new WebMethod("user/forward", WebMethodType.Post) },
            { Methods.userGet, new WebMethod("user", WebMethodType.Get) },
            { Methods.userLogout, new WebMethod("auth/withdraw", WebMethodType.Post) },
            { Methods.userData, new WebMethod("user/data", WebMethodType.Get) },
            { Methods.userEdit, new WebMethod("user/edit", WebMethodType.Post) },
            { Methods.avatarUpload, new WebMethod("user/upload/avatar", WebMethodType.Post) },
            { Methods.userRegion, new WebMethod("user/region", WebMethodType.Post) },
            { Methods.userTimeZones, new WebMethod("user/timezones", WebMethodType.Get) },
            { Methods.userAuthCheck, new WebMethod("auth/check", WebMethodType.Get) },
            { Methods.projectCreate, new WebMethod("project/create", WebMethodType.Post) },
            { Methods.projectGet, new WebMethod("project/<pid>", WebMethodType.Get) },
            { Methods.projectGetV2, new WebMethod("project/<puid>", WebMethodType.Get) },
            { Methods.projectEdit, new WebMethod("project/<pid>/edit", WebMethodType.Post) },
            { Methods.projectRemove, new WebMethod("project/<pid>/remove", WebMethodType.Post) },
            { Methods.projectArchive, new WebMethod("project/<pid>/archive", WebMethodType.Post) },
            { Methods.projectGetAccess, new WebMethod("project/<pid>/access", WebMethodType.Get) },
            { Methods.projectGetList, new WebMethod("project/list/paged", WebMethodType.Get) },
            { Methods.projectUnsubscribe, new WebMethod("project/<pid>/unsubscribe", WebMethodType.Post) },
            { Methods.projectTeam, new WebMethod("project/<pid>/team", WebMethodType.Get) },
            { Methods.projectFullTeam, new WebMethod("project/<pid>/team/full", WebMethodType.Get) },
            { Methods.projectPermissions, new WebMethod("project/<pid>/team/permissions", WebMethodType.Get) },
            { Methods.projectTeamRoleDelete, new WebMethod("project/<pid>/role/delete", WebMethodType.Post) },
            { Methods.projectTeamRoleEdit, new WebMethod("project/<pid>/role/edit", WebMethodType.Post) },
            { Methods.projectTeamRoleInvite, new WebMethod("project/<pid>/role/invite", WebMethodType.Post) },
            { Methods.screenShotUploadPreview, new WebMethod("screenshot/upload/<pid>/preview", WebMethodType.Post) },

            { Methods.projectAddMarkerTags, new WebMethod("project/<pid>/tags", WebMethodType.Post) },
            { Methods.markerAdd, new WebMethod("issue/add", WebMethodType.Post) },
            { Methods.markerDelete, new WebMethod("issue/<mid>/delete", WebMethodType.Post) },
            { Methods.markerSync, new WebMethod("issue/<mid>/sync", WebMethodType.Post) },
            { Methods.markerList, new WebMethod("project/<pid>/issues", WebMethodType.Get) },
            { Methods.markerGet, new WebMethod("issue/<mid>/", WebMethodType.Get) },
            { Methods.markerCommentAdd, new WebMethod("comment/add", WebMethodType.Post) },
            { Methods.markerCommentList, new WebMethod("issue/<mid>/comments", WebMethodType.Get) },
            { Methods.markerRead, new WebMethod("issue/<mid>/read", WebMethodType.Post) },
            { Methods.markerReadComments, new WebMethod("issue/<mid>/comments/read", WebMethodType.Post) },
            { Methods.markerFilterAll, new WebMethod("project/<puid>/issue-filter/filter_all", WebMethodType.Post) },
            { Methods.markerFilterAllDeleted, new WebMethod("project/<puid>/issue-filter/filter_all_deleted", WebMethodType.Post) },
            { Methods.markerFilter, new WebMethod("project/<puid>/issue-filter/filter", WebMethodType.Post) },

            { Methods.userLicenses, new WebMethod("user/licenses", WebMethodType.Get) },
            { Methods.licenseGet, new WebMethod("license/<lid>", WebMethodType.Get) },
            { Methods.licenseRoleList, new WebMethod("license/<lid>/role/list", WebMethodType.Get) },
            { Methods.licenseRole, new WebMethod("license/<lid>/role", WebMethodType.Get) },
            { Methods.licenseRoleCreate, new WebMethod("license/<lid>/role/create", WebMethodType.Post) },
            { Methods.licenseRoleEdit, new WebMethod("license/<lid>/role/edit", WebMethodType.Post) },
            { Methods.licenseRoleDelete, new WebMethod("license/<lid>/role/delete", WebMethodType.Post) },


            { Methods.projectAddRevision, new WebMethod("project/<pid>/revision/add", WebMethodType.Post) },
            { Methods.projectAddContents, new WebMethod("project/data/add", WebMethodType.Post) },
            { Methods.projectAddDocuments, new WebMethod("project/documents/add", WebMethodType.Post) },
            { Methods.projectAddDocumentContents, new WebMethod("project/documents/data/add", WebMethodType.Post) },
            { Methods.projectAddDocumentParts, new WebMethod("project/documents/parts/add", WebMethodType.Post) },
            { Methods.projectAddDocumentPartContents, new WebMethod("project/documents/parts/data/add", WebMethodType.Post) },
            { Methods.projectCommitRevision, new WebMethod("project/revision/<pid>/commit", WebMethodType.Post) },
            { Methods.projectGetRevisions, new WebMethod("project/<pid>/revisions", WebMethodType.Get) },
            { Methods.projectGetContents, new WebMethod("project/<pid>/content", WebMethodType.Get) },
            { Methods.projectGetDocuments, new WebMethod("project/<pid>/documents", WebMethodType.Get) },
            { Methods.projectGetDocumentContents, new WebMethod("project/<pid>/documents/data", WebMethodType.Get) },
            { Methods.projectGetDocumentParts, new WebMethod("project/<pid>/documents/parts", WebMethodType.Get) },
            { Methods.projectGetDocumentPartContents, new WebMethod("project/<pid>/documents/parts/data", WebMethodType.Get) },
            { Methods.regionServices, new WebMethod("region/services", WebMethodType.Get) },
            { Methods.statisticsProject, new WebMethod("events/<pid>", WebMethodType.Post) },
            { Methods.projectDelMarkerTags, new WebMethod("project/<pid>/tags/delete", WebMethodType.Post) },
            { Methods.projectEditMarkerTags, new WebMethod("project/<pid>/tags/edit", WebMethodType.Post) },
            { Methods.projectListMarkerTags, new WebMethod("project/<pid>/tags/list", WebMethodType.Get) },
            { Methods.projectChangeOwner, new WebMethod("project/<pid>/change-owner", WebMethodType.Post) },

            { Methods.markerFilterPresetGetAll, new WebMethod("project/<pid>/issue-filter-set", WebMethodType.Get) },
            { Methods.markerFilterPresetAdd, new WebMethod("project/<pid>/issue-filter-set/add", WebMethodType.Post) },
            { Methods.markerFilterPresetEdit, new WebMethod("project/<pid>/issue-filter-set/edit", WebMethodType.Post) },
            { Methods.markerFilterPresetVisibility, new WebMethod("project/<pid>/issue-filter-set/visibility", WebMethodType.Post) },
            { Methods.markerFilterPresetDelete, new WebMethod("project/<pid>/issue-filter-set/remove", WebMethodType.Post) },
            { Methods.markerFilterPresetReorder, new WebMethod("project/<pid>/issue-filter-set/re-order", WebMethodType.Post) },

            { Methods.markerPresetGetAll, new WebMethod("project/<pid>/issue-preset/list", WebMethodType.Get) },
            { Methods.markerPresetAdd, new WebMethod("project/<pid>/issue-preset/add", WebMethodType.Post) },
            { Methods.markerPresetEdit, new WebMethod("project/<pid>/issue-preset/edit", WebMethodType.Post) },
            { Methods.markerPresetDelete, new WebMethod("project/<pid>/issue-preset/remove", WebMethodType.Post) },

            // External Integration
            { Methods.externalServiceConnections, new WebMethod("user/oauth-connections", WebMethodType.Get) },
            { Methods.externalServiceConnectionDelete, new WebMethod("user/oauth-connections/<pid>/delete", WebMethodType.Post) },

            { Methods.procoreLoggedIn, new WebMethod("procore/access-code/request", WebMethodType.Get) },
            { Methods.procoreCompanies, new WebMethod("procore/companies", WebMethodType.Get) },
            { Methods.procoreProjects, new WebMethod("procore/company/<pid>/projects", WebMethodType.Get) },
            { Methods.projectAttachProcore, new WebMethod("project/<pid>/attach/procore", WebMethodType.Post) },
            { Methods.projectChangeProcore, new WebMethod("project/<pid>/change/procore", WebMethodType.Post) },
            { Methods.markerCreateProcore, new WebMethod("project/<pid>/issues/procore/create", WebMethodType.Post) },
            { Methods.markerAttachProcore, new WebMethod("project/<pid>/issues/procore/attach", WebMethodType.Post) },
            { Methods.markerDetachProcore, new WebMethod("project/<pid>/issue/<mid>/procore/detach", WebMethodType.Post) },
            { Methods.projectDetachProcore, new WebMethod("project/<pid>/detach/procore", WebMethodType.Post) },
            { Methods.rfiManagersProcore, new WebMethod("procore/project/<pid>/get_rfi_managers", WebMethodType.Get) },
            { Methods.rfiListProcore, new WebMethod("procore/project/<pid>/list_rfi", WebMethodType.Get) },
            { Methods.getRfiPrmissionsProcore, new WebMethod("procore/project/<pid>/get_rfi_permissions", WebMethodType.Get) },
            { Methods.projectTransferSettingsNewProject, new WebMethod("project/<pid>/transfer/settings/new_project", WebMethodType.Post) },
            { Methods.projectTransferSettingsRequest, new WebMethod("project/<pid>/transfer/settings/request", WebMethodType.Post) },
            { Methods.projectTransferSettingsShow, new WebMethod("project/<pid>/transfer/settings/show", WebMethodType.Post) },
            { Methods.procoreTokenInformation, new WebMethod("procore/token/information", WebMethodType.Get) },

            { Methods.boxLoggedIn, new WebMethod("box/access-code/request", WebMethodType.Get) },
            { Methods.boxTokenInformation, new WebMethod("box/token/information", WebMethodType.Get) },
            { Methods.projectAttachBox, new WebMethod("project/<pid>/attach/box", WebMethodType.Post) },
            { Methods.projectChangeShortcutsBox, new WebMethod("project/<pid>/change/box/shortcuts", WebMethodType.Post) },
            { Methods.projectDetachBox, new WebMethod("project/<pid>/detach/box", WebMethodType.Post) },

            // 2-factor authentication
            { Methods.userAuth2fa, new WebMethod("auth/2fa", WebMethodType.Post) },
            { Methods.userAuth2faOneTime, new WebMethod("auth/2fa/one_time", WebMethodType.Post) },
            { Methods.userAuth2faResend, new WebMethod("auth/2fa/resend", WebMethodType.Post) },

            // Auth configuration        
            { Methods.userRegionSetDefault, new WebMethod("user/region/set-default", WebMethodType.Post) },
            { Methods.userValidationUrl, new WebMethod("user/validationUrl", WebMethodType.Get) },

            { Methods.forgeLoggedIn, new WebMethod("forge/access-code/request", WebMethodType.Get) },
            { Methods.forgeTokenInformation, new WebMethod("forge/token/information", WebMethodType.Get) },
            { Methods.projectAttachForge, new WebMethod("project/<pid>/attach/forge", WebMethodType.Post) },
            { Methods.projectDetachForge, new WebMethod("project/<pid>/detach/forge", WebMethodType.Post) },

            { Methods.sharePointLoggedIn, new WebMethod("sharepoint/access-code/request", WebMethodType.Get) },
            { Methods.sharePointTokenInformation, new WebMethod("sharepoint/token/information", WebMethodType.Get) },
            { Methods.projectAttachSharePoint, new WebMethod("project/<pid>/attach/sharepoint", WebMethodType.Post) },
            { Methods.projectDetachSharePoint, new WebMethod("project/<pid>/detach/sharepoint", WebMethodType.Post) },
            { Methods.projectChangeShortcutsSharePoint, new WebMethod("project/<pid>/change/sharepoint/shortcuts", WebMethodType.Post) },
            { Methods.sharepointTrimUrl, new WebMethod("sharepoint/trim", WebMethodType.Get) },

            { Methods.asiteLoggedIn, new WebMethod("asite/access-code/request", WebMethodType.Get) },
            { Methods.asiteTokenInformation, new WebMethod("asite/token/information", WebMethodType.Get) },
            { Methods.asiteRefreshToken, new WebMethod("asite/token/refresh", WebMethodType.Get) },
            { Methods.asiteRegions, new WebMethod("asite/regions", WebMethodType.Get) },
            { Methods.projectAttachASite, new WebMethod("project/<pid>/attach/asite", WebMethodType.Post) },
            { Methods.projectDetachASite, new WebMethod("project/<pid>/detach/asite", WebMethodType.Post) },

            { Methods.markerSearchSetGetAll, new WebMethod("project/<puid>/search-sets/list", WebMethodType.Get) },
            { Methods.markerSearchSetAdd, new WebMethod("project/<puid>/search-sets/add", WebMethodType.Post) },
            { Methods.markerSearchSetEdit, new WebMethod("project/<puid>/search-sets/<mid>/edit", WebMethodType.Post) },
            { Methods.markerSearchSetDelete, new WebMethod("project/<puid>/search-sets/remove", WebMethodType.Post) },

            { Methods.favoriteAttribsGetAll, new WebMethod("project/<puid>/favorite-property-set", WebMethodType.Get) },
            { Methods.favoriteAttribsAdd, new WebMethod("project/<puid>/favorite-property-set/add", WebMethodType.Post) },
            { Methods.favoriteAttribsEdit, new WebMethod("project/<puid>/favorite-property-set/edit", WebMethodType.Post) },
            { Methods.favoriteAttribsVisibility, new WebMethod("project/<puid>/favorite-property-set/visibility", WebMethodType.Post) },
            { Methods.favoriteAttribsDelete, new WebMethod("project/<puid>/favorite-property-set/remove", WebMethodType.Post) },
            { Methods.favoriteAttribsReorder, new WebMethod("project/<puid>/favorite-property-set/re-order", WebMethodType.Post) },

            { Methods.linkPresetsGetAll, new WebMethod("project/<puid>/links-set", WebMethodType.Get) },
            { Methods.linkPresetsAdd, new WebMethod("project/<puid>/links-set/add", WebMethodType.Post) },
            { Methods.linkPresetsEdit, new WebMethod("project/<puid>/links-set/edit", WebMethodType.Post) },
            { Methods.linkPresetsDelete, new WebMethod("project/<puid>/links-set/remove", WebMethodType.Post) },
            { Methods.linkPresetsReorder, new WebMethod("project/<puid>/links-set/re-order", WebMethodType.Post) },

            { Methods.projectCommitAndTransfer, new WebMethod("project/revision/<pid>/commit_and_transfer", WebMethodType.Post) },

            { Methods.appearSetGetAll, new WebMethod("project/<puid>/appear-set/list", WebMethodType.Get) },
            { Methods.appearSetAdd, new WebMethod("project/<puid>/appear-set/add", WebMethodType.Post) },
            { Methods.appearSetEdit, new WebMethod("project/<puid>/appear-set/edit", WebMethodType.Post) },
            { Methods.appearSetVisibility, new WebMethod("project/<puid>/appear-set/visibility", WebMethodType.Post) },
            { Methods.appearSetDelete, new WebMethod("project/<puid>/appear-set/remove", WebMethodType.Post) },
            { Methods.appearSetReorder, new WebMethod("project/<puid>/appear-set/re-order", WebMethodType.Post) },
            { Methods.appearSetHome, new WebMethod("project/<puid>/appear-set/home", WebMethodType.Post) },

            { Methods.userSsoInit, new WebMethod("auth/sso/initiation", WebMethodType.Post) },
            { Methods.userSsoLicInit, new WebMethod("auth/sso/additional/initiation", WebMethodType.Post) },
            { Methods.userSsoLicCheck, new WebMethod("auth/sso/additional/check/<pid>", WebMethodType.Post) },
            { Methods.clashTestList, new WebMethod("project/<puid>/clash-test/list", WebMethodType.Get) },
            { Methods.clashTestRevisions, new WebMethod("project/<puid>/clash-test/revisions/list", WebMethodType.Post) },
            { Methods.clashTestCustoms, new WebMethod("project/<puid>/clash-test/customizations/list", WebMethodType.Post) },
            { Methods.clashTestResults, new WebMethod("project/<puid>/clash-test/results/list", WebMethodType.Post) },
            { Methods.clashTestRemoved, new WebMethod("project/<puid>/clash-test/deleted/list", WebMethodType.Get) },
            { Methods.clashTestHistory, new WebMethod("project/<puid>/clash-test/revisions/history", WebMethodType.Post) },
            { Methods.clashTestCreate, new WebMethod("project/<puid>/clash-test/create", WebMethodType.Post) },
            { Methods.clashTestCommit, new WebMethod("project/<puid>/clash-test/<pid>/commit", WebMethodType.Post) },
            { Methods.clashTestHeadCommit, new WebMethod("project/<puid>/clash-test/<pid>/update", WebMethodType.Post) },
            { Methods.clashTestLock, new WebMethod("project/<puid>/clash-test/lock", WebMethodType.Post) },
            { Methods.clashTestUnlock, new WebMethod("project/<puid>/clash-test/unlock", WebMethodType.Post) },
			//Sessions
			{ Methods.sessionsData, new WebMethod("sessions/data", WebMethodType.Get) },
			{ Methods.sessionsDelete, new WebMethod("sessions/delete", WebMethodType.Post) },
            //Ticket authentication
            { Methods.sessionsTicketData, new WebMethod("sessions/ticket/data", WebMethodType.Get) },
			{ Methods.sessionsTicketDelete, new WebMethod("sessions/ticket/delete", WebMethodType.Post) },
			{ Methods.sessionsTicketAuth, new WebMethod("sessions/ticket/auth", WebMethodType.Post) },

            { Methods.projectRevisionDiffSize, new WebMethod("project/<puid>/get-revision-diff-size", WebMethodType.Post) },

            //Devices management
			{ Methods.deviceCreate, new WebMethod("device", WebMethodType.Post) },
			{ Methods.deviceUpdate, new WebMethod("device/<puid>", WebMethodType.Post) },
			{ Methods.deviceDelete, new WebMethod("device/<puid>/delete", WebMethodType.Post) },
			{ Methods.devicesList, new WebMethod("device", WebMethodType.Get) },
            //Task defintion
			{ Methods.taskDefinitionsList, new WebMethod("task-definition", WebMethodType.Get) },
			{ Methods.taskDefinitionsDeletedList, new WebMethod("deleted-task-definition/list-deleted", WebMethodType.Get) },
			{ Methods.taskDefinitionAdd, new WebMethod("task-definition", WebMethodType.Post) },
			{ Methods.taskDefinitionModify, new WebMethod("task-definition/<puid>", WebMethodType.Post) },
			{ Methods.taskDefinitionDelete, new WebMethod("task-definition/<puid>/delete", WebMethodType.Post) },
            // Task run
			{ Methods.taskRunsList, new WebMethod("task-run", WebMethodType.Get) },
			{ Methods.taskRunAdd, new WebMethod("task-run", WebMethodType.Post) },
			{ Methods.taskMessageAdd, new WebMethod("task-run-message", WebMethodType.Post) },
			{ Methods.taskRunModify, new WebMethod("task-run/<puid>", WebMethodType.Post) },


			{ Methods.markerWorkflowSettings, new WebMethod("project/<puid>/issue-workflow/settings", WebMethodType.Get) },
			{ Methods.customAddStatus, new WebMethod("project/<puid>/issue-status/add", WebMethodType.Post) },
			{ Methods.customAddWorkflow, new WebMethod("project/<puid>/issue-workflow/add", WebMethodType.Post) },
			{ Methods.customAddType, new WebMethod("project/<puid>/issue-type/add", WebMethodType.Post) },
			{ Methods.customDeleteType, new WebMethod("project/<puid>/issue-type/<pid>/delete", WebMethodType.Post) },
		};
        
        [JsonSerializable(typeof(List<Stats.Amp.StatEntry>))]
		internal partial class JStatEntry : JsonSerializerContext
		{
		}
	

        /// <summary>
        /// One part of a multipart form. content and content_file_path are separate fields for the
        /// part's bytes, and name, filename and content_type are per-part values.
        /// </summary>
        public class MultipartFormDataItem
        {
            public string name;
            public string filename;
            public string content_type;
            public Stream content;
            public string content_file_path;
        }

        /// <summary>
        /// Owns its JsonDocument, which rents pooled memory. Dispose returns that memory, and any
        /// JsonElement taken from Data or GetJsonProperty becomes unusable afterwards, so copy
        /// values out first.
        /// </summary>
        public class ResultJson : IDisposable
        {
            /// <summary>
            /// The setter is private, so after construction only Dispose changes it, setting it to
            /// null.
            /// </summary>
            public JsonDocument Document { get; private set; }

            /// <summary>
            /// Throws InvalidOperationException when the root is not an object and
            /// KeyNotFoundException when it has no "data". Only a null Document gives default;
            /// GetJsonProperty is the non-throwing route.
            /// </summary>
            public JsonElement Data => Document?.RootElement.GetProperty("data") ?? default;

            public void Dispose()
            {
                // The null-conditional call and the reset make a second Dispose harmless, and make
                // Data return default afterwards.
                Document?.Dispose();
                Document = null;
            }

            /// <summary>
            /// Stores the document, which may be null. Disposing this object disposes the document
            /// too.
            /// </summary>
            public ResultJson(JsonDocument document)
            {
                Document = document;
            }

            /// <summary>The named property of the "data" object; default (Undefined) when data is no object or lacks it.</summary>
            public JsonElement GetJsonProperty(string name)
            {
                // Example: {"data":{"id":5}} with name "id" gives the element 5. A "data" that is
                // an array such as [1], a root that is an array, or a missing "id" each give an
                // Undefined element instead of throwing.
                var data = Document != null && Document.RootElement.ValueKind == JsonValueKind.Object && Document.RootElement.TryGetProperty("data", out var d) ? d : default;
                return data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out var p) ? p : default;
            }

            /// <summary>Reads "data" as a T; Ok when it parsed to a value, else an error result and value = default.</summary>
            public ResultInfo ReadObject<T>(out T value)
            {
                // Set first so that value is defined on every return path, including the catch.
                value = default;
                try
                {
                    // If the root is not a JSON object, TryGetProperty throws
                    // InvalidOperationException. The catch turns that into ERR_JsonParseResponse
                    // rather than BadResponse.
                    if (Document == null || !Document.RootElement.TryGetProperty("data", out var data))
                        return new ResultInfo(Result.BadResponse, "no data in " + typeof(T).Name + " answer");
                    // Uses the default JsonSerializerOptions: property names match
                    // case-sensitively and public fields are skipped unless marked. Example:
                    // {"data":null} gives null for a reference type T and so BadData. For a
                    // non-nullable value type T the null check always passes, while a JSON null
                    // there throws and lands in the catch.
                    value = data.Deserialize<T>();
                    return value != null ? ResultInfo.Ok : new ResultInfo(Result.BadData, typeof(T).Name + " is null");
                }
                catch (Exception e)
                {
                    // Any parse or conversion failure, JsonException included, returns with the
                    // exception attached and value still at default.
                    return new ResultInfo(Result.ERR_JsonParseResponse, e.Message, e);
                }
            }
        }
    }
}
