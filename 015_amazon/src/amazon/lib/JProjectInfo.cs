/*
 * Plain property classes that System.Text.Json fills from a project-info response, with property
 * names matching the JSON keys; ParseProjectInfo then copies them into ClouderProjectInfo.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using vim;

namespace amazon.lib;

public class JProjectInfo
{
    public int id { get; set; }

    public string uuid { get; set; }
    public string title { get; set; }
    public JUser owner { get; set; }

    public bool frozen { get; set; }
    public bool archived { get; set; }

    public JRevision revision { get; set; }

    public bool isLocal { get; set; }
    public string localPath { get; set; }

    public int license_id { get; set; }

    public string abbreviate { get; set; }
    /// <summary>
    /// Integer flag that ParseProjectInfo treats as true for any nonzero value.
    /// </summary>
    public int disableRegularIssueCreation { get; set; }

    public string preview { get; set; }
    public string smallPreview { get; set; }
    /// <summary>
    /// ParseProjectInfo casts this code and licenseRole to ProjectAccess and UserInfo.UserRole.
    /// </summary>
    public int accessLevel { get; set; }

    public List<string> issueTags { get; set; }
    public int licenseRole { get; set; }
    public JRole role { get; set; }

    public class JUser
    {
        public int id { get; set; }
        public string fullname { get; set; }
    }

    public class JRevision
    {
        public int number { get; set; }
        public JUser author { get; set; }

        /// <summary>
        /// Dates are read through CloudDateTimeConverter instead of the default DateTime parsing.
        /// </summary>
        [JsonConverter(typeof(vim.JsonConverters.CloudDateTimeConverter))]
        public DateTime created { get; set; }

        public string description { get; set; }
        public string project_version { get; set; }
    }

    public class JRole
    {
        /// <summary>
        /// Binds the JSON key "class", a C# keyword, to Class.
        /// </summary>
        [JsonPropertyName("class")]
        public string Class { get; set; }
    }
}
