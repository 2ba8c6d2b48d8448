/*
 * Maps a project's cloud status and storage type to what the gallery shows: semantic colours,
 * localized titles and tooltips, sprites and a download-for-field alert. Every mapper falls back
 * to a neutral value (clear colour, empty string or null) for a null or unlisted value. The alert
 * combines the status with the last date the cache was complete, where DateTime.MinValue means it
 * never was.
 */
using System;
using ui7;
using ui7.styles;
using UnityEngine;

public static class ProjectItemViewHelper
{
    /// <summary>
    /// The is-pattern is false for null, so a null status gets Color.clear, as do CacheIsEmpty,
    /// CacheIsSynchronized and any other status not listed.
    /// </summary>
    public static Color GetCloudStatusColor(aux.ProjectItemHelperShared.CloudStatusEnum? status)
    {
        if (status is aux.ProjectItemHelperShared.CloudStatusEnum.CacheIsOutdated)
        {
            return SemanticHelper.GetColorOrNone("fill/success-solid/default");
        }

        if (status is aux.ProjectItemHelperShared.CloudStatusEnum.Offline)
        {
            return SemanticHelper.GetColorOrNone("fill/magic-solid/default");
        }

        if (status is aux.ProjectItemHelperShared.CloudStatusEnum.Archived)
        {
            return SemanticHelper.GetColorOrNone("fill/secondary-solid/default");
        }
        
        return Color.clear;
    }

    /// <summary>
    /// The checks exclude each other, so their order differs from GetCloudStatusColor without
    /// effect; unlisted statuses get an empty string.
    /// </summary>
    public static string GetCloudStatusTitle(aux.ProjectItemHelperShared.CloudStatusEnum? status)
    {
        if (status is aux.ProjectItemHelperShared.CloudStatusEnum.Archived)
        {
            return "Full.ProjectGallery.GridItem.CloudStatus.Archived.Title".LocalizeString();
        }

        if (status is aux.ProjectItemHelperShared.CloudStatusEnum.Offline)
        {
            return "Full.ProjectGallery.GridItem.CloudStatus.Offline.Title".LocalizeString();
        }

        if (status is aux.ProjectItemHelperShared.CloudStatusEnum.CacheIsOutdated)
        {
            return "Full.ProjectGallery.GridItem.CloudStatus.UpdateAvailable.Title".LocalizeString();
        }

        return string.Empty;
    }

    /// <summary>
    /// == on a nullable enum is false for null, so null and unlisted types return a null sprite
    /// that callers must allow for.
    /// </summary>
    public static Sprite GetStorageTypeSprite(aux.ProjectItemHelperShared.StorageTypeEnum? type)
    {
        if (type == aux.ProjectItemHelperShared.StorageTypeEnum.Cloud)
        {
            return SerializedDataHolder.Instance.ProjectGallery_CloudStorageSprite;
        }
        
        if (type == aux.ProjectItemHelperShared.StorageTypeEnum.Shared)
        {
            return SerializedDataHolder.Instance.ProjectGallery_SharedStorageSprite;
        }
        
        if (type == aux.ProjectItemHelperShared.StorageTypeEnum.Local)
        {
            return SerializedDataHolder.Instance.ProjectGallery_LocalStorageSprite;
        }
        
        return null;
    }
    
    /// <summary>
    /// Same fallback as the title: an empty string for null or unlisted types.
    /// </summary>
    public static string GetStorageTypeTooltip(aux.ProjectItemHelperShared.StorageTypeEnum? type)
    {
        if (type == aux.ProjectItemHelperShared.StorageTypeEnum.Cloud)
        {
            return "Full.ProjectGallery.GridItem.StorageType.Cloud.Tooltip".LocalizeString();
        }
        
        if (type == aux.ProjectItemHelperShared.StorageTypeEnum.Shared)
        {
            return "Full.ProjectGallery.GridItem.StorageType.Shared.Tooltip".LocalizeString();
        }
        
        if (type == aux.ProjectItemHelperShared.StorageTypeEnum.Local)
        {
            return "Full.ProjectGallery.GridItem.StorageType.Local.Tooltip".LocalizeString();
        }
        
        return string.Empty;
    }
    
    /// <summary>
    /// A MinValue date gives the Info "cache is empty" alert for every listed status. Otherwise
    /// CacheIsEmpty gives no alert; Archived and CacheIsSynchronized give Success when the date is
    /// on or after today's local midnight and Warning before it; CacheIsOutdated always gives
    /// Warning. A null or unlisted status gives no alert.
    /// </summary>
    public static (ui7.AlertStyle style, string message)? GetFieldAlertForProject(aux.ProjectItemHelperShared.CloudStatusEnum? status, DateTime lastCacheCompletenessDate)
    {
        switch (status)
        {
            case aux.ProjectItemHelperShared.CloudStatusEnum.CacheIsEmpty:
                // A cache that completed at some point but now reports empty gets no alert.
                if (lastCacheCompletenessDate == DateTime.MinValue)
                {
                    return (
                        AlertStyle.Info,
                        "ProjectInfo.DownloadForFieldAlert.CacheIsEmpty.Message"
                            .LocalizeString());
                }

                return null;
            case aux.ProjectItemHelperShared.CloudStatusEnum.Archived:
                if (lastCacheCompletenessDate == DateTime.MinValue)
                {
                    return (
                        AlertStyle.Info,
                        "ProjectInfo.DownloadForFieldAlert.CacheIsEmpty.Message"
                            .LocalizeString());
                }

                // DateTime.Today is local midnight: a date of today 08:00 gives Success, yesterday
                // 23:59 gives Warning. string.Format fills the localized template with the
                // formatted date.
                if (lastCacheCompletenessDate >= DateTime.Today)
                {
                    return (
                        AlertStyle.Success,
                        string.Format(
                            "ProjectInfo.DownloadForFieldAlert.CacheIsSynchronized.Message".LocalizeString(),
                            aux.ProjectItemHelperShared.FormatDate(lastCacheCompletenessDate)));
                }

                return (
                    AlertStyle.Warning,
                    string.Format(
                        "ProjectInfo.DownloadForFieldAlert.CacheIsOutdated.Message".LocalizeString(),
                        aux.ProjectItemHelperShared.FormatDate(lastCacheCompletenessDate)));
            // Same rules as Archived.
            case aux.ProjectItemHelperShared.CloudStatusEnum.CacheIsSynchronized:
                if (lastCacheCompletenessDate == DateTime.MinValue)
                {
                    return (
                        AlertStyle.Info,
                        "ProjectInfo.DownloadForFieldAlert.CacheIsEmpty.Message"
                            .LocalizeString());
                }
                
                if (lastCacheCompletenessDate >= DateTime.Today)
                {
                    return (
                        AlertStyle.Success,
                        string.Format(
                            "ProjectInfo.DownloadForFieldAlert.CacheIsSynchronized.Message".LocalizeString(), 
                            aux.ProjectItemHelperShared.FormatDate(lastCacheCompletenessDate)));
                }
                
                return (
                    AlertStyle.Warning,
                    string.Format(
                        "ProjectInfo.DownloadForFieldAlert.CacheIsOutdated.Message".LocalizeString(), 
                        aux.ProjectItemHelperShared.FormatDate(lastCacheCompletenessDate)));
            // An outdated cache never gets Success, however recent the date.
            case aux.ProjectItemHelperShared.CloudStatusEnum.CacheIsOutdated:
                if (lastCacheCompletenessDate == DateTime.MinValue)
                {
                    return (
                        AlertStyle.Info,
                        "ProjectInfo.DownloadForFieldAlert.CacheIsEmpty.Message"
                            .LocalizeString());
                }
                
                return (
                    AlertStyle.Warning,
                    string.Format(
                        "ProjectInfo.DownloadForFieldAlert.CacheIsOutdated.Message".LocalizeString(), 
                        aux.ProjectItemHelperShared.FormatDate(lastCacheCompletenessDate)));
        }

        // Reached for a null status and for statuses with no case here, such as Offline.
        return null;
    }
}
