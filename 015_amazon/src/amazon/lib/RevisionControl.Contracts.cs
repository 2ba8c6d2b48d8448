// Project contracts written from their callers: RevisionControl (.cs, .CreateExportAndTicket, .LoginOpenProjectsList, .ProjectItems,
// .CallbacksIfcExportStats, .UserCapsTicketAvatar, .SsoRequests),
// ClouderProject.OpenAndContent, ClouderProjectInfo, 042 MarkersWindow/UploaderService, 044 ClearCacheOptionsModel,
// 047 ProjectItemHelperShared. Only the members the callers use.
using System;

namespace amazon.lib
{
    /// <summary>What RevisionControl.ClearCaches removes for one project.</summary>
    public class ClearCacheOptions
    {
        /// <summary>Delete the whole project folder; the other flags are then moot.</summary>
        public bool Delete { get; set; }
        public bool ClearDB { get; set; }
        public bool KeepExportSettings { get; set; }
        public bool ClearContent { get; set; }
        public bool ClearCDEsDB { get; set; }
        public bool ClearCDEsContent { get; set; }
        public bool ClearMarkerssDB { get; set; }
        public bool ClearMarkesContent { get; set; }
    }

    /// <summary>Filters of the projects list (RevisionControl.ProjectItem.MatchesFilter).</summary>
    public enum ProjectsFilterType
    {
        All,
        Active,
        Inactive,
        Local,
        Cloud,
        SharedLocation,
        Offline,
        Personal,
        Archive,
        Archived,
    }

    /// <summary>The user's access to a cloud project, as the server's access level number.</summary>
    public enum ProjectAccess
    {
        NONE = 0,
        READER = 1,
        GuestRestricted = 2,
        Org = 3,
        /// <summary>The lowest level that may commit (RevisionControl.CommitAsync, as AccessLevel.upload): organisation members and owners.</summary>
        upload = Org,
        Owner = 4,
        LocalContent = 5,
        Blocked = 6,
    }

    /// <summary>Project usage events posted to events/&lt;pid&gt;.</summary>
    public enum StatisticProjectEvent
    {
        Open,
        Continue,
    }

    public static partial class RevisionControl
    {
        /// <summary>What the create-project dialogs hand to CreateProjectAsync.</summary>
        public class CreateProjectParams
        {
            public string name;
            public bool is_cloud;
            /// <summary>Folder of a project kept in a shared location; null for the default storage.</summary>
            public string shared_location_path;
            /// <summary>Licence the cloud project is created under.</summary>
            public vim.UserInfo.License license;
        }

        /// <summary>
        /// One throttled check (user caps, ticket): when it started and for whom. A new check waits
        /// until waitSecs have passed since the last one.
        /// </summary>
        class RequestCheckState
        {
            public const int waitSecs = 10;
            public readonly DateTime time;
            public readonly string userId;

            public RequestCheckState(DateTime time, string userId)
            {
                this.time = time;
                this.userId = userId;
            }
        }

        /// <summary>A machine registered for scheduled tasks (device API); timezone is an IANA id.</summary>
        public class Device
        {
            public string deviceId { get; set; }
            public string name { get; set; }
            public string timezone { get; set; }
        }

        /// <summary>A single sign-on in progress: its region and the address to poll.</summary>
        class SsoState
        {
            public vim.ServerNode region;
            public string path_to_check;
        }

        /// <summary>A licence sign-on in progress: the licence and the key to check it with.</summary>
        class SsoLicenseState
        {
            public vim.UserInfo.License? license;
            public string check_key;
        }
    }
}
