/*
 * Declares shared types that the Web class's other parts build on. The Methods enum names each
 * request, and WebAPIResult gives numeric result codes. The delegates fix the shapes of response
 * parsers and callbacks, and SendRequestQueueItem pairs a queued action with a priority.
 * ResultInfoExtensions turns a ResultInfo into one line of log text, preferring its info over its
 * res value.
 */
namespace amazon.lib;

using System; 
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.IO;
using ralveto.Utility;
using sent = Sentry;
using static Sentry.SpanStatus;

using js = System.Text.Json.JsonSerializer;
using vim;

    public partial class Web
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so userAuth is 0 and
        /// default(Methods) is userAuth, not none. Inserting or removing a member before the end
        /// shifts the number of every later member. That matters wherever the numeric value is
        /// stored or compared instead of the name.
        /// </summary>
        public enum Methods
        {
            userAuth,
            userAuthByTicket,
            userAuthAndRedirect,
            userGet,
            userLogout,
            userData,
            userEdit,
            avatarUpload,
            userRegion,
            userTimeZones,
            userAuthCheck,
            projectCreate,
            projectGet,
            projectGetV2,
            projectEdit,
            projectRemove,
            projectArchive,
            projectGetAccess,
            projectGetList,
            projectUnsubscribe,
            projectTeam,
            projectFullTeam,
            projectPermissions,
            projectTeamRoleDelete,
            projectTeamRoleEdit,
            projectTeamRoleInvite,
            screenShotUploadPreview,

            projectAddMarkerTags,
            markerAdd,
            markerDelete,
            markerSync,
            markerList,
            markerGet,
            markerCommentAdd,
            markerCommentList,
            markerRead,
            markerReadComments,
            markerFilter,
            markerFilterAll,
            markerFilterAllDeleted,

            // ACCESS MANAGEMENT
            userLicenses,
            licenseGet,
            licenseRoleList,
            licenseRole,
            licenseRoleCreate,
            licenseRoleEdit,
            licenseRoleDelete,

            // PROJECTS  
            projectAddRevision,
            projectAddContents,
            projectAddDocuments,
            projectAddDocumentContents,
            projectAddDocumentParts,
            projectAddDocumentPartContents,
            projectCommitRevision,
            projectGetRevisions,
            projectGetContents,
            projectGetDocuments,
            projectGetDocumentContents,
            projectGetDocumentParts,
            projectGetDocumentPartContents,

            // Global
            regionServices,

            statisticsProject,
            projectDelMarkerTags,
            projectEditMarkerTags,
            projectListMarkerTags,
            projectChangeOwner,

            markerFilterPresetGetAll,
            markerFilterPresetAdd,
            markerFilterPresetEdit,
            markerFilterPresetVisibility,
            markerFilterPresetDelete,
            markerFilterPresetReorder,

            markerPresetGetAll,
            markerPresetAdd,
            markerPresetEdit,
            markerPresetDelete,

            //ExternalServiceConnections
            externalServiceConnections,
            externalServiceConnectionDelete,

            // Procore
            procoreLoggedIn,
            procoreCompanies,
            procoreProjects,
            projectAttachProcore,
            projectChangeProcore,
            markerCreateProcore,
            markerAttachProcore,
            markerDetachProcore,
            rfiManagersProcore,
            rfiListProcore,
            projectDetachProcore,
            getRfiPrmissionsProcore,
            
            projectTransferSettingsNewProject,
            projectTransferSettingsRequest,
            projectTransferSettingsShow,
            
            procoreTokenInformation,

            // Box            
            boxLoggedIn,
            boxTokenInformation,
            projectAttachBox,
            projectChangeShortcutsBox,
            projectDetachBox,
            
            userAuth2fa,
            userAuth2faOneTime,
            userAuth2faResend,
            userRegionSetDefault,
            userValidationUrl,
            
            forgeLoggedIn,
            forgeTokenInformation,
            projectAttachForge,
            projectDetachForge,

            sharePointLoggedIn,
            sharePointTokenInformation,
            projectAttachSharePoint,
            projectDetachSharePoint,
            projectChangeShortcutsSharePoint,
            sharepointTrimUrl,

            asiteLoggedIn,
            asiteTokenInformation,
            asiteRefreshToken,
            asiteRegions,
            projectAttachASite,
            projectDetachASite,
            
            markerSearchSetGetAll,
            markerSearchSetAdd,
            markerSearchSetEdit,
            markerSearchSetDelete,
            
            favoriteAttribsGetAll,
            favoriteAttribsAdd,
            favoriteAttribsEdit,
            favoriteAttribsVisibility,
            favoriteAttribsDelete,
            favoriteAttribsReorder,
            
            linkPresetsGetAll,
            linkPresetsAdd,
            linkPresetsEdit,
            linkPresetsDelete,
            linkPresetsReorder,
            
            projectCommitAndTransfer,

            // Colors settings
            appearSetGetAll,
            appearSetAdd,
            appearSetEdit,
            appearSetVisibility,
            appearSetDelete,
            appearSetReorder,
            appearSetHome,
            
            userSsoInit,
            userSsoLicInit,
            userSsoLicCheck,

            clashTestList,
            clashTestRevisions,
            clashTestCustoms,
            clashTestResults,
            clashTestRemoved,
            clashTestHistory,
            clashTestCreate,
            clashTestCommit,
            clashTestHeadCommit,
            clashTestLock,
            clashTestUnlock,
            
            sessionsData,
            sessionsDelete,
            sessionsTicketData,
            sessionsTicketDelete,
            sessionsTicketAuth,
            
            projectRevisionDiffSize,

            // Device
            deviceCreate,
            deviceUpdate,
            deviceDelete,
            devicesList,
            
            // Device tasks
            taskDefinitionsList,
            taskDefinitionsDeletedList,
            taskDefinitionAdd,
            taskDefinitionModify,
            taskDefinitionDelete,

            taskRunsList,
            taskRunAdd,
            taskMessageAdd,
            taskRunModify,

            markerWorkflowSettings,
            customAddStatus,
            customAddWorkflow,
            customAddType,
            /// <summary>
            /// These names get consecutive values like any other member. Because none sits
            /// mid-list, its number is neither zero nor special. This is the last member with an
            /// implicit value.
            /// </summary>
            customDeleteType, getMetaInfo, licenseProjectApproverUsers, licenseProjectTeamUsers, licenseRoleGet, login2fa, none, projectGetLinkPresets, projectSettings, sessions, userLoginFinish, userRegionSsoTicket, 
            // the scheduler service's (019) names of the device task calls and of the project info by uuid
            GetTaskDefinitionChangedEvents = taskDefinitionsList, DeletedTaskDefinitions = taskDefinitionsDeletedList, NewTaskDefinition = taskDefinitionAdd,
            /// <summary>
            /// These aliases take the numbers of earlier members, so Methods.UpdateTaskDefinition
            /// == Methods.taskDefinitionModify is true, and one switch cannot have case labels for
            /// both. When names share a value, Enum.ToString returns one of them with no guaranteed
            /// choice, so code needing the alias spelling cannot rely on ToString.
            /// </summary>
            UpdateTaskDefinition = taskDefinitionModify, DeleteTaskDefinition = taskDefinitionDelete, GetTaskRunEvents = taskRunsList, NewTaskRun = taskRunAdd,
            /// <summary>
            /// A member added after GetExtensions without an explicit value would take
            /// projectGetV2's number plus one, which is projectEdit's number, silently creating
            /// another alias. New members therefore belong before the alias block.
            /// </summary>
            PutTaskRun = taskRunModify, PostTaskRunMessage = taskMessageAdd, GetExtensions = projectGetV2,
        }

        /// <summary>
        /// A parser of this shape receives the wrapped request and the checkTicket flag. It returns
        /// a ResultInfo and a ResultJson together as a tuple, which callers can deconstruct in one
        /// step.
        /// </summary>
        public delegate (ResultInfo, ResultJson) ParseServerRespondDelegate(IWebRequestWrap wrap, bool checkTicket);

        /// <summary>
        /// Values are 0, 1 and 2 in order, so an unset ProjectPage is share.
        /// </summary>
        public enum ProjectPage
        {
            share,
            edit,
            reporting
        }

        /// <summary>
        /// Being a struct, an item is copied on assignment and when read through a List indexer.
        /// Changing request or priority on such a copy leaves the stored item unchanged, so the
        /// whole item has to be replaced instead.
        /// </summary>
        private struct SendRequestQueueItem
        {
            /// <summary>
            /// A default item has a null request, so invoking it unchecked throws
            /// NullReferenceException.
            /// </summary>
            public Action request;
            public int priority;
        };

        public delegate void SharedOnlineForceCheckTicketDelegate();

        public delegate void SharedOnlineForceUpdateDelegate();

        /// <summary>
        /// The handler gets a callback instead of returning a Result, so it can answer after it
        /// returns by invoking answer.
        /// </summary>
        public delegate void SharedOnlineProxyDelegate(Action<Result> answer);

        /// <summary>
        /// Every value is explicit, so reordering members keeps the numbers stable. A cast from an
        /// int with no member, such as -24 or -26, still succeeds and gives an unnamed value for
        /// which Enum.IsDefined is false. Being private, it is usable only inside Web.
        /// </summary>
        private enum WebAPIResult
        {
            OK                               =    0,
            NOT_FOUND                        =    1,
            _REDIRECT                        =   10,
            _DEPRECATED                      =   20,
            /// <summary>
            /// MULTIPLE and DATA_ARRAY are both 30, so they compare equal and cannot both be case
            /// labels in one switch. ToString on 30 may print either name.
            /// </summary>
            MULTIPLE                         =   30,
            DATA_ARRAY                       =   30,
            /// <summary>
            /// A test of value &lt; 0 picks out exactly the members from INVALID_PARAMS down, while
            /// OK, NOT_FOUND and the codes 10 to 30 are non-negative.
            /// </summary>
            INVALID_PARAMS                   =   -1,
            INVALID_DATA                     =   -2,
            AMAZON_ERROR                     =   -3,
            DATABASE_ERROR                   =   -4,
            _EMS_ERROR                       =   -5,
            _PAYPAL_ERROR                    =   -6,
            PROJECT_LOCKED                   =   -7,
            PROJECT_BROKEN                   =   -8,
            OBJECT_NOT_EXISTS                =  -10,
            USER_NOT_EXISTS                  =  -11,
            PROJECT_NOT_EXISTS               =  -12,
            MARKER_NOT_EXISTS                =  -13,
            SCRN_NOT_EXISTS                  =  -14,
            REVISION_NOT_EXISTS              =  -15,
            _SESSION_NOT_EXISTS              =  -16,
            _RELEASE_NOT_EXISTS              =  -17,
            _SESSION_CLOSED                  =  -18,
            USER_AUTH_BANNED                 =  -19,
            SECURITY_ERROR                   =  -20,
            INVALID_TICKET                   =  -21,
            EXPIRED_TICKET                   =  -22,
            _UNPAID                          =  -23,
            REQUIRED_REASPONSE_2FA           =  -25,
            SECURITY_ERROR_BY_AUTH_METHOD    =  -27,
            SIGNATURE_REQUIRED               =  -30,
            WRONG_SIGNATURE                  =  -31,
            WRONG_VERSION                    =  -40,
            LICENCE_OVERFLOW                 =  -50,
            LICENCE_EXPIRED                  =  -51,
            LICENCE_NOT_AVAILABLE            =  -52,
            LICENCE_OVERFLOW_BY_USER         =  -53,
            LICENCE_OVERFLOW_BY_PROJECT      =  -54,
            LICENCE_FROZEN                   =  -55,
            DIFF_IS_EMPTY                    =  -60,
            _CONTACT_SUPPORT                 = -241,

            /// <summary>
            /// The codes from here on are grouped in hundreds. Search-set codes (-17xx) are
            /// declared before revision codes (-16xx), which has no effect on their values.
            /// </summary>
            LICENSE_ACCESS_ROLE_COMMON_ERROR = -1100,
            LICENSE_ACCESS_ROLE_SAME_NAME_EXIST = -1101,

            ISSUE_STAMP_ABBR_UNIQUE_VIOLATION = -1201,

            EXTERNAL_CONNECTION_EXCEPTION = -1300,
            EXTERNAL_CONNECTION_BAD_STATUS_EXCEPTION = -1301,

            PROCORE_EXCEPTION = -1400,
            PROCORE_CREATING_RFI_EXCEPTION = -1401,
            PROCORE_ATTACH_TO_CLOSED_RFI_EXCEPTION = -1402,
            EXTERNAL_CONNECTION_NOT_ENOUGHT_RIGHTS = -1403,
            
            SEARCH_SETS_UUID_UNIQUE_VIOLATION = -1701,
            SEARCH_SETS_VISIBILITY_MODIFICATION_VIOLATION = -1702,
            
            REVISION_NOT_LATEST_EXCEPTION = -1601,
            REVISION_IS_ALREADY_COMMITTED = -1602,
            
            /// <summary>
            /// This is the lowest code. A member added after it without a value would get -1999.
            /// </summary>
            AMOUNT_OF_DEVICES_EXCEEDED = -2000
        };
    }

    /// <summary>
    /// Being internal, it is callable as result.ToLogString() on a ResultInfo only within this
    /// assembly.
    /// </summary>
    internal static class ResultInfoExtensions
    {
        public static string ToLogString(this ResultInfo result)
        {
            // The ?? operator keeps what StrHelper.NotEmptyOrDefault returns for info unless that
            // is null. In that case res is printed through its ToString, so a result with no
            // usable info still logs its res value.
            return StrHelper.NotEmptyOrDefault(result.info) ?? result.res.ToString();
        }
    }
