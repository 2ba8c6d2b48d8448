/*
 * Holds a snapshot of one project's state for a project list. The constructor derives fixed flags
 * from the project item, and two properties query live state on each access. Equality ignores the
 * preview texture, and GetProjectTypeStr picks a status label from cloud validity, connectivity,
 * archive and suspension.
 */
using System;
using UnityEngine;

using aux;
using vim;

using amazon.lib;



public struct ProjectInfoData : IEquatable<ProjectInfoData>
{
    public amazon.lib.RevisionControl.ProjectItem item;
    public Texture Preview;
    public bool IsUpdateAvailable;
    public bool IsProjectLoaded;
    public bool IsProjectDeletable;
    public bool IsCloudProject;
    public bool IsCacheLoadable;
    public bool IsProjectUnsubscribable;

    /// <summary>
    /// Computed live from the item on each access, unlike the flags set in the constructor.
    /// </summary>
    public bool IsCacheClearable
    {
        get { return item != null && item.IsCloud && item.HasCache; }
    }

    /// <summary>
    /// Asks the platform on every access; a null item passes a null reference.
    /// </summary>
    public bool IsBlockerLaunched
    {
        get
        {
            return SingletonShared<IPlatformSpecific>.Instance.IsViewerMasterBlockerLaunched(item?.Reference);
        }
    }
    /// <summary>
    /// Flags are fixed at construction. For example, a local project is always deletable, while a
    /// cloud project needs a valid cloud entry that is not suspended, not archived and has
    /// archiving enabled.
    /// </summary>
    public ProjectInfoData(amazon.lib.RevisionControl.ProjectItem project)
    {
        item = project;
        IsProjectLoaded = ProjectHelperShared.Match(LoadedProject.Instance, project.Id);
        // An update is offered only when both the cloud and cache entries are valid and their
        // revisions differ.
        IsUpdateAvailable = (project != null && project.IsCloud && project.IsValidCloud && project.IsValidCache && project.CloudRevizion != project.CacheRevizion);
        IsCloudProject = project.IsCloud;
        IsProjectUnsubscribable = project.IsCloud && project.IsValidCloud && project.CloudAccess != ProjectAccess.Blocked && project.CloudUpdated;
        IsCacheLoadable = (project.IsCloud && project.IsValidCloud);
        IsProjectDeletable =  !project.IsCloud ||  (project.IsValidCloud
                                                    && !project.CloudSuspended && !project.CloudArchived && project.CloudEnableArchive );

        // No preview is set here; callers assign the texture afterwards.
        Preview = null;
    }

    /// <summary>
    /// Preview is left out, so two entries that differ only in their texture compare equal.
    /// </summary>
    public bool Equals(ProjectInfoData other)
    {
        return Equals(item, other.item)
               && IsUpdateAvailable == other.IsUpdateAvailable
               && IsProjectLoaded == other.IsProjectLoaded
               && IsProjectDeletable == other.IsProjectDeletable
               && IsCloudProject == other.IsCloudProject
               && IsCacheLoadable == other.IsCacheLoadable
               && IsProjectUnsubscribable == other.IsProjectUnsubscribable;
    }
    /// <summary>
    /// Checks run in a fixed order. A cloud project that is valid and connected, not archived but
    /// suspended, yields Suspended. Invalid cloud data or no last connection yields Offline before
    /// any archive check.
    /// </summary>
    public string GetProjectTypeStr()
    {
        if (item == null)
        {
            return string.Empty;
        }
        if (IsCloudProject)
        {
            if (item.IsValidCloud && Web.LastConnected)
            {
                if (!item.CloudArchived)
                {
                    if (!item.CloudSuspended)
                    {
                        if (!item.Reference.IsLocalStorage)
                        {
                            return UserText.Cloud;
                        }
                        else
                        {
                            return UserText.SharedLocation;
                        }
                    }
                    else
                    {
                        return UserText.Suspended;
                    }
                }
                else
                {
                    return UserText.Archived;
                }
            }
            else
            {
                return UserText.Offline;
            }
        }
        return UserText.Local;
    }
}
