/*
 * Holds one project's header as filled by ClouderProjectHelper.ParseProjectInfo, plus an expiry
 * time and a user token captured when the instance is created.
 */
using System;
using System.Collections.Generic;
using ralveto;
using vim;

namespace amazon.lib;

public class ClouderProjectInfo
{
    private const string RoleNoRole = "NoRole";

    public ProjectRevision revision = new();

    public string bucketName;
    public string uuid;


    public string Name;
    public string abbreviate;
    public ProjectAccess accessLevel;
    public string localStorage;
    public string PreviewLink;
    public string SmallPreviewLink;
    public int license_id;
    public UserInfo.UserRole license_role;
    public bool RegularIssuesCreationDisabled;

    public string ownerFullName;
    public bool suspended;
    public bool archived;

    public SPermissions Permisions;
    public List<string> markerTags;
    public ProjectExternalLinks ExternalLinks;
    public string role; //только пригласился

    public const int lifeTimeMinutes = 120;
    /// <summary>
    /// Set once at construction to 120 minutes after creation.
    /// </summary>
    internal DateTime Expired { get; private set; } = DateTime.Now.AddMinutes(lifeTimeMinutes);
    /// <summary>
    /// Token of the user logged in at construction, or null if nobody was.
    /// </summary>
    internal string UserToken { get; private set; } = UserInfo.IsLogin ? UserInfo.CurrentUser.Token : null;

    public bool UserIsInvited
    {
        // Any role other than "NoRole" counts as invited, including a null role left unset when
        // the response had no role object.
        get => role != RoleNoRole;
    }

    [Obsolete("Use RevisionControl.GetProjectInfoAsync")]
    public static ProjectAccess GetAccessLevel(ProjectReference reference, out bool suspended, out bool archived)
    {
        suspended = false;
        archived = false;
        // If the header lookup does not return OK, the access level is NONE and both flags stay
        // false.
        if (ClouderProject.GetHeader(reference, out ClouderProjectInfo projectInfo).res == Result.OK)
        {
            suspended = projectInfo.suspended;
            archived = projectInfo.archived;
            return projectInfo.accessLevel;
        }

        return ProjectAccess.NONE;
    }
}
