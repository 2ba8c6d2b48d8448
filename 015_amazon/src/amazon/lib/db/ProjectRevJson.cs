// Project code written from its callers (ListProjectRevJsonContext, ClouderProject.PullContent pull of
// revisions, RevisionControl.LoginOpenProjectsList ToRevision, RevisionControl.Rev6Requests): one revision as the server's
// revisions list sends it, and its local ralveto.db.ProjectRev row.
using System;
using System.Text.Json.Serialization;

namespace amazon.lib.db;

public class ProjectRevJson
{
    public class Author
    {
        public string fullname { get; set; }
    }

    public string uuid { get; set; }
    public int number { get; set; }
    public Author author { get; set; }
    public DateTime created { get; set; }
    public string notes { get; set; }
    public string description { get; set; }
    public string project_version { get; set; }
    public string home_viewpoint_uuid { get; set; }
    public int vp_count { get; set; }
    public string large_image_base64 { get; set; }
    public string small_image_base64 { get; set; }

    /// <summary>
    /// The local row; branch_type and branch_folder are local choices and are left to the caller.
    /// </summary>
    public ralveto.db.ProjectRev get()
    {
        return new ralveto.db.ProjectRev()
        {
            uuid = uuid,
            number = number,
            author = author?.fullname,
            created = created,
            notes = notes ?? string.Empty,
            description = description,
            project_version = project_version,
            home_viewpoint_uuid = home_viewpoint_uuid,
            vp_count = vp_count,
            large_image_base64 = large_image_base64,
            small_image_base64 = small_image_base64,
        };
    }
}
