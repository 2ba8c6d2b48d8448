/*
 * Turns a project-info response into a ClouderProjectInfo. ParseProjectInfo deserializes
 * resJson.Data into JProjectInfo and copies its fields, then reads permissions, issue tags and
 * external links straight from the raw data. readParamsFromDesc parses the revision description
 * back into a RevisionDesc4, the reverse of writeParamsToDesc.
 */
using System.Collections.Generic;
using System.Text.Json;
using vim;
using static amazon.lib.Web;

namespace amazon.lib;

public class ClouderProjectHelper
{
    public static string writeParamsToDesc(RevisionDesc4 desc)
    {
        // The output is plain JSON with no leading asterisk, and readParamsFromDesc accepts it
        // with or without one.
        return JsonSerializer.Serialize(desc, JRevisionDesc4Context.Default.RevisionDesc4);
    }

    public static bool readParamsFromDesc(string desc, out RevisionDesc4 revDesc)
    {
        try
        {
            // Strings under two characters are rejected before parsing, and this check runs on the
            // untrimmed text.
            if (string.IsNullOrEmpty(desc) || desc.Length < 2)
            {
                revDesc = default;
                return false;
            }

            // Leading asterisks are stripped first, so "**{...}" parses as "{...}"; malformed JSON
            // throws into the catch, which reports false.
            revDesc = JsonSerializer.Deserialize(desc.TrimStart('*'), JRevisionDesc4Context.Default.RevisionDesc4);
        }
        catch
        {
            revDesc = default;
            return false;
        }

        return true;
    }

    public static (ResultInfo code, ClouderProjectInfo projectInfo) ParseProjectInfo(ResultJson resJson)
    {
        var data = resJson.Data;
        var projRev = JsonSerializer.Deserialize<JProjectInfo>(data, JProjectInfoContext.Default.JProjectInfo);
        // Without a revision object the result is Undefined and no project info is returned.
        if (projRev.revision == null)
        {
            return (new ResultInfo(Result.Undefined, "No revision data"), null);
        }

        var projectInfo = new ClouderProjectInfo();

        ProjectRevision revision = projectInfo.revision;
        revision.number = projRev.revision.number;
        revision.author.id = projRev.revision.author?.id ?? 0;
        revision.author.fullName = projRev.revision.author?.fullname;
        revision.description = projRev.revision.description;
        // The bool result is ignored, so a description that fails to parse leaves desc4 at its
        // default.
        readParamsFromDesc(revision.description, out revision.desc4);
        revision.projectVersion = projRev.revision.project_version;
        revision.date = projRev.revision.created;
        // The numeric project id becomes the bucket name, e.g. 42 becomes "42".
        projectInfo.bucketName = projRev.id.ToString();
        projectInfo.uuid = projRev.uuid;
        projectInfo.Name = projRev.title;
        projectInfo.abbreviate = projRev.abbreviate;
        projectInfo.accessLevel = (ProjectAccess)projRev.accessLevel;
        if (projRev.isLocal)
        {
            projectInfo.localStorage = projRev.localPath;
        }
        projectInfo.PreviewLink = projRev.preview;
        projectInfo.SmallPreviewLink = projRev.smallPreview;
        projectInfo.license_id = projRev.license_id;
        projectInfo.license_role = (UserInfo.UserRole)projRev.licenseRole;
        // Any nonzero value disables creation, e.g. 2 gives true.
        projectInfo.RegularIssuesCreationDisabled = projRev.disableRegularIssueCreation != 0;
        projectInfo.ownerFullName = projRev.owner?.fullname;
        projectInfo.suspended = projRev.frozen;
        projectInfo.archived = projRev.archived;
        // A missing role object leaves the role at its default.
        if (projRev.role != null)
        {
            projectInfo.role = projRev.role.Class;
        }

        if (data.TryGetValue("permissions", out JsonElement pms) && pms.ValueKind == JsonValueKind.Object)
        {
            projectInfo.Permisions = SMarker.ParsePermissions(pms);
        }

        if (data.TryGetValue("issueTags", out JsonElement issueTags) && issueTags.ValueKind == JsonValueKind.Array)
        {
            // Tags come from the raw element, not projRev.issueTags; a missing or non-array value
            // leaves markerTags null.
            projectInfo.markerTags = JsonSerializer.Deserialize<List<string>>(issueTags);
        }

        if (data.TryGetValue("externalLinks", out JsonElement extLinks) && extLinks.ValueKind == JsonValueKind.Object)
        {
            projectInfo.ExternalLinks = AccountManager.ProjectExternalLinksFromJson(extLinks);
        }
        else
        {
            // An empty instance keeps ExternalLinks non-null for the email assignment below.
            projectInfo.ExternalLinks = new();
        }
        // This replaces any email read from the response with the current user's.
        projectInfo.ExternalLinks.email = UserInfo.CurrentUserEMail;
        return (ResultInfo.Ok, projectInfo);
    }
}
