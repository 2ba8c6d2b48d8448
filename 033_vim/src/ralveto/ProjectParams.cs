/*
 * Holds a project's parameters as public fields: cloud storage settings, licence data,
 * permissions, external links and feature switches.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static ralveto.Project.Props5;

namespace ralveto
{
    public class ProjectParams
    {
        /// <summary>
        /// ClassVersion is the default for the version field, and Version4 is a second version
        /// string kept beside it.
        /// </summary>
        public static readonly string ClassVersion = "v5.00";
        public static readonly string Version4 = "v4.00";

        public class CloudStorage
        {
            public string api;
            public string localDir;
            public string region;
        }

        public string bucketName;
        public string uuid;
        public string title;
        public CloudStorage cloudStorage;
        public int license_id;
        public vim.UserInfo.UserRole license_role;
        public List<string> markerTags;
        public vim.ProjectExternalLinks ExternalLinks;
        public bool RegularIssuesCreationDisabled;

        public string GetLocalStoragePath()
        {
            // Returns null when no cloud storage settings are set.
            return cloudStorage?.localDir;
        }


        public string version = ClassVersion;
        /// <summary>
        /// A new instance starts at revision "0", with an empty pre-detaching revision and bucket
        /// name.
        /// </summary>
        public string revision = "0";
        public string revisionBeforeDetaching = String.Empty;
        public string bucketNameBeforeDetaching = String.Empty;
        public vim.SPermissions Permissions;
        public string ownerFullName;
        public bool clashAutomation;
        public bool allowClashBCFExport;
        public bool isWorkflowEnabled;
        public bool isSeparatedProcoreStatuses;
    }
}
