/*
 * Extension and static helpers that derive display data and state from a ProjectItem, and that run
 * project actions against it. The read-only queries combine the item's IsCloud, IsValidCloud and
 * IsValidCache flags, its archive and suspend flags, and its cloud and cache revisions. These
 * queries give storage type, cloud status, dates, owner, license and capability checks. The async
 * actions ClearCacheAsync, DeleteAsync and UnsubscribeAsync share one order: validate the item,
 * reset the loaded project if it has the same Id, then call RevisionControl. Selected link presets
 * are stored per project in WorkingFolderDB as Guids, converted from strings through id2Guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using static amazon.lib.RevisionControl;
using FTS;
using UnityEngine;
using ralveto;
using vim;
using static MarkersHelperShared;
using Exec = vim.AppOp.Exec;

namespace aux
{
    public static class ProjectItemHelperShared
    {
        /// <summary>
        /// Returned by RequestCacheSizeAsync when the size request fails; -1 cannot be a real byte
        /// count.
        /// </summary>
        public const long INVALID_CACHE_SIZE = -1;
        /// <summary>
        /// Shared marks a cloud project whose reference reports local storage; see
        /// GetStorageTypeForProject.
        /// </summary>
        public enum StorageTypeEnum { Cloud, Shared, Local };
        public enum CloudStatusEnum { CacheIsEmpty, CacheIsSynchronized, CacheIsOutdated, Archived, Offline };
        
        /// <summary>
        /// The cache path is the reference file path with its extension cut off, e.g. a path ending
        /// in name.ext gives the same path ending in name; a path without extension is returned
        /// unchanged. Items that are neither a cloud item with a cache nor a detached one get an
        /// empty string.
        /// </summary>
        public static string GetCloudProjectCachePath(this ProjectItem item)
        {
            if (!((item.IsCloud && item.HasCache) || item.HadBeenDetached)) return string.Empty;

            var extension = Path.HasExtension(item.Reference.FilePath) ? Path.GetExtension(item.Reference.FilePath) : string.Empty;
            if (string.IsNullOrEmpty(extension)) return item.Reference.FilePath;

            return item.Reference.FilePath.Substring(0, item.Reference.FilePath.Length - extension.Length);
        }

        /// <summary>
        /// Runs the cache size query through Exec.App; the last argument turns a failure into
        /// INVALID_CACHE_SIZE, so callers check for -1 rather than catching.
        /// </summary>
        public static Task<long> RequestCacheSizeAsync(this ProjectReference reference, CancellationToken token)
        {
            return Exec.App(token, $"RequestDataSizeAsync", context => context.ProjectCacheSizeAsync(reference), ex => INVALID_CACHE_SIZE);
        }

        /// <summary>
        /// Bridges the callback-based image download to a Task through a TaskCompletionSource: the
        /// download callback sets the result, and the token registration cancels it, which the
        /// catch turns into null. A null item or an empty small preview link returns null at once,
        /// without a download.
        /// </summary>
        public static async Task<Texture> RequestPreviewAsync(this ProjectItem item, CancellationToken token)
        {
            var previewUrl = item?.SmallPreviewLink;
            if (string.IsNullOrEmpty(previewUrl))
            {
                return null;
            }

            var previewWaiter = new TaskCompletionSource<Texture>();

            // The Id is captured now and compared inside the callback with the item's Id at that
            // time; if the same item object now carries another project, the downloaded texture is
            // dropped.
            var cachedProjectId = item.Id;
            var cachedItem = item;

            // request image asynchronously
            ProjectHelperShared.RequestToDownloadImage(previewUrl, true, FilterMode.Point, previewTexture =>
            {
                // When this check fails, TrySetResult is never called and the await finishes only
                // through cancellation, so a token that is never cancelled leaves the task
                // waiting.
                if (!token.IsCancellationRequested && cachedProjectId == cachedItem.Id)
                {
                    // if there is a result, return it
                    previewWaiter.TrySetResult(previewTexture);
                }
                
            });

            // if the token wile cancelled, emulate downloader's cancelation behaviour
            using var registration = token.Register(() =>
            {
                //https://docs.microsoft.com/en-us/dotnet/api/system.threading.tasks.taskcompletionsource-1.setcanceled?view=net-6.0#remarks
                previewWaiter.TrySetCanceled();
            });

            // Both TrySet calls do nothing once the task has completed, so a late download or a
            // late cancellation cannot throw; the registration is released when the method exits.
            try
            {
                // wait for the tesk result
                var texture = await previewWaiter.Task;

                return texture;
            }
            catch (TaskCanceledException)
            {
                // no preview
                return null;
            }
        }

        /// <summary>
        /// A null item gives null and a non-cloud item gives Local. A cloud item gives Shared when
        /// its reference reports local storage, and Cloud otherwise, including when Reference is
        /// null.
        /// </summary>
        public static StorageTypeEnum? GetStorageTypeForProject(this ProjectItem item)
        {
            var type = item == null ? null as StorageTypeEnum? :
                item.IsCloud ? (item.Reference?.IsLocalStorage ?? false ? StorageTypeEnum.Shared : StorageTypeEnum.Cloud) :
                StorageTypeEnum.Local;
            return type;
        }

        /// <summary>
        /// The order of checks sets priority: an unreachable cloud reports Offline before archive
        /// state is read, and both archived and suspended projects report Archived before the cache
        /// is looked at. Non-cloud and null items give null.
        /// </summary>
        public static CloudStatusEnum? GetCloudStatusForProject(this ProjectItem item)
        {
           
            if (item is { IsCloud: true })
            {
                if (!item.IsValidCloud) return CloudStatusEnum.Offline;

                if (item.CloudArchived) return CloudStatusEnum.Archived;
                if (item.CloudSuspended) return CloudStatusEnum.Archived;
                if (!item.IsValidCache) return CloudStatusEnum.CacheIsEmpty;

                // Example: cloud revision 12 and cache revision 11 give CacheIsOutdated; equal
                // revisions give CacheIsSynchronized.
                if (item.CloudRevizion != item.CacheRevizion) return CloudStatusEnum.CacheIsOutdated;
                if (item.CloudRevizion == item.CacheRevizion) return CloudStatusEnum.CacheIsSynchronized;
            }

            return null;
        }


        /// <summary>
        /// Cloud items prefer the cache's last DB update, then the cloud modification time. They
        /// give null when archived, when suspended, or when neither source is valid. Local items
        /// use CacheModified.
        /// </summary>
        public static DateTime? GetProjectLastModificationDate(this ProjectItem item)
        {
            if (item != null)
            {
                if (item.IsCloud)
                {
                    if (item.CloudArchived) return null;
                    if (item.CloudSuspended) return null;

                    return item.IsValidCache ? item.CacheLastUpdateDB :
                        item.IsValidCloud ? item.CloudModified :
                        null as DateTime?;
                }

                return item.CacheModified;
            }

            return null;
        }

            
        /// <summary>
        /// Only a cloud item with a valid cache has a sync date; local projects and null items give
        /// null.
        /// </summary>
        public static DateTime? GetLastProjectCacheSynchronizationDate(ProjectItem item)
        {
            var date = (item != null && item.IsCloud && item.IsValidCache) ? item.CacheLastUpdateDB as DateTime?: null;
            return date;
        }

        /// <summary>
        /// Cloud items take the cloud creation time and local ones the cache creation time; a null
        /// item gives null.
        /// </summary>
        public static DateTime? GetProjectCreationDate(this ProjectItem item)
        {
            var date = item != null
                ? item.IsCloud
                    ? item.CloudCreated as DateTime?
                    : item.CacheCreated
                : null;
            return date;
        }

        /// <summary>
        /// Local projects are attributed to the current user. A cloud project without an owner name
        /// gives an empty string, so null here only means a null item.
        /// </summary>
        public static string GetProjectOwner(this ProjectItem item)
        {
            var owner = item != null
                ? item.IsCloud
                    ? item.CloudOwnerFullName ?? string.Empty
                    : UserInfo.CurrentUser.FullName
                : null;
            return owner;
        }

        /// <summary>
        /// Only cloud items carry a license id; for all others the title is null.
        /// </summary>
        public static string GetProjectLicenseTitle(this ProjectItem item)
        {
            var title = item != null && item.IsCloud
                ? licenses.LicensesHelper.LicenseName(item.CloudLicenseId)
                : null;
            return title;
        }

        /// <summary>
        /// Uses the same revision comparison as CacheIsOutdated in GetCloudStatusForProject, but
        /// without the archive and suspend checks, so an archived project with differing revisions
        /// still gives true.
        /// </summary>
        public static bool IsUpdateAvailable(ProjectItem project)
        {
            return project != null && project.IsCloud && 
                   project.IsValidCloud && project.IsValidCache &&
                   project.CloudRevizion != project.CacheRevizion;
        }

        /// <summary>
        /// Compares the loaded project with this item's Id through ProjectHelperShared.Match.
        /// </summary>
        public static bool IsProjectLoaded(this ProjectItem project)
        {
            return ProjectHelperShared.Match(LoadedProject.Instance, project.Id, true);
        }

        /// <summary>
        /// Unsubscribing applies to reachable cloud projects whose access is anything other than
        /// LocalContent; CanArchiveProject covers the LocalContent case.
        /// </summary>
        public static bool CanUnsubscribeFromProject(this ProjectItem project)
        {
            return project != null && 
                   project.IsCloud &&
                   (project.CloudAccess != ProjectAccess.LocalContent) &&
                   project.IsValidCloud;
        }

        /// <summary>
        /// Archiving needs all of the following: LocalContent access, archiving enabled, a
        /// reachable cloud, a project neither suspended nor archived, and no launched blocker as
        /// checked by CanDeleteLocalData.
        /// </summary>
        public static bool CanArchiveProject(this ProjectItem project)
        {
            return project != null &&
                   project.IsCloud &&
                   (project.CloudAccess == ProjectAccess.LocalContent) && project.CloudEnableArchive &&
                   !project.CloudSuspended &&
                   !project.CloudArchived &&
                   project.IsValidCloud &&
                   CanDeleteLocalData(project);
        }

        /// <summary>
        /// Only a reachable cloud is needed; an existing or valid cache is not.
        /// </summary>
        public static bool IsCacheLoadable(ProjectItem project)
        {
            return project != null && project.IsCloud && project.IsValidCloud;
        }

        /// <summary>
        /// Needs a cloud item with a cache present; whether that cache is valid is not checked.
        /// </summary>
        public static bool CanClearCache(this ProjectItem project)
        {
            return project != null && project.IsCloud && project.HasCache;
        }

        /// <summary>
        /// A null project gives a null blocker state and therefore false. Otherwise the result is
        /// true only when ProjectInfoHelperShared reports no blocker launched for the reference.
        /// </summary>
        public static bool CanDeleteLocalData(this ProjectItem project)
        {
            var hasBlockers = project is null ? null : (bool?)ProjectInfoHelperShared.IsBlockerLaunched(project.Reference);
            return hasBlockers.HasValue && hasBlockers.GetValueOrDefault() == false;
        }

        /// <summary>
        /// True only for a non-null item whose caches viewer branch is flagged as changed.
        /// </summary>
        public static bool HasLocalChanges(ProjectItem item)
        {
            return item is {IsCachesViewerBranchChanged: true};
        }
        
        /// <summary>
        /// Builds one localized line, ending in a newline, per failed part of a cache clear:
        /// delete, metadata, content, offline settings, then the marker parts. Several parts share
        /// the label Model, issues, documents. An empty string means every part succeeded, which
        /// ClearCacheAsync uses to decide between Ok and Failed.
        /// </summary>
        public static string ClearCacheResultToString(this ClearCacheResults results)
        {
            string error_message = string.Empty;
            if (!results.Delete.IsOk)
            {
                error_message += 
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("All"),
                        results.Delete.GetReason(string.Empty));
            }
            if (!results.ClearDB.IsOk)
            {
                error_message +=
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("Cached metadata"),
                        results.ClearDB.GetReason(string.Empty));
            }
            if (!results.ClearContent.IsOk)
            {
                error_message += 
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("Model, issues, documents"),
                        results.ClearContent.GetReason(string.Empty));
            }

            if (!results.ClearCDEsDB.IsOk)
            {
                error_message +=
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("Offline availability settings"),
                        results.ClearCDEsDB.GetReason(string.Empty));
            }

            if (!results.ClearCDEsContent.IsOk)
            {
                error_message +=
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("Model, issues, documents"),
                        results.ClearCDEsContent.GetReason(string.Empty));
            }

            if (!results.ClearMarkerssDB.IsOk)
            {
                 error_message +=
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("Model, issues, documents"),
                        results.ClearMarkerssDB.GetReason(string.Empty));
            }

            if (!results.ClearMarkesContent.IsOk)
            {
                 error_message +=
                    string.Format(UserText.GetLocalizedString("Failed to delete \"{0}\": {1}\n"),
                        UserText.GetLocalizedString("Model, issues, documents"),
                        results.ClearMarkesContent.GetReason(string.Empty));
            }
            return error_message;
        }

        public static string FormatDate(this DateTime dateTime) => FormatDate((DateTime?)dateTime);

        /// <summary>
        /// DateTime.MinValue counts as no date and, like null, gives an empty string; other values
        /// go to MarkersHelperShared.GetDateStringNoLocalConvert.
        /// </summary>
        public static string FormatDate(DateTime? dateTime)
        {
            return dateTime is not null ?
                (dateTime.Value == DateTime.MinValue ? string.Empty : MarkersHelperShared.GetDateStringNoLocalConvert(dateTime.Value, true, false)) :
                string.Empty;
        }
        
        /// <summary>
        /// Null or empty ids map to Guid.Empty; any other string goes through the Guid constructor,
        /// which throws FormatException when the text is not a Guid.
        /// </summary>
        static Guid id2Guid(this string id) => string.IsNullOrEmpty(id) ? Guid.Empty : new Guid(id);
        
        /// <summary>
        /// Read errors are handled in ReadSelectedPresetId, but a FormatException from converting
        /// the stored text reaches the caller.
        /// </summary>
        public static Guid ReadSelectedPresetGuid(string projectUUID)
        {
            return ReadSelectedPresetId(projectUUID).id2Guid();
        }
        
        /// <summary>
        /// An empty project id gives an empty string without touching WorkingFolderDB. Any
        /// exception from the read is logged and also gives an empty string, so an error looks the
        /// same as having no preset.
        /// </summary>
        public static string ReadSelectedPresetId(string projectUUID)
        {
            try
            {
                return !string.IsNullOrEmpty(projectUUID) ? 
                    WorkingFolderDB.ReadFullCacheLinkPreset(projectUUID):
                    string.Empty;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns false for an empty project id or when an exception is thrown, e.g. a presetId
        /// that is not a Guid. A write with a non-Ok result is only logged, and true is still
        /// returned. An empty presetId is stored as Guid.Empty.
        /// </summary>
        public static bool WriteSelectedPresetId(string projectUUID, string presetId)
        {
            try
            {
                if (string.IsNullOrEmpty(projectUUID))
                {
                    return false;
                }
                
                var presetGuid = presetId.id2Guid();
                
                var result = WorkingFolderDB.WriteFullCacheLinkPreset(projectUUID, presetGuid);
                if(!result.IsOk)
                {
                    Debug.LogError($"error occured while saving link preset: {result}");
                }
                return true;
                
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// If this project is the loaded one, it is reset first, then RevisionControl clears the
        /// requested caches. Any failures are shown together in one error box, which is awaited
        /// before Failed is returned.
        /// </summary>
        public static async Task<ResultInfo> ClearCacheAsync(this ProjectItem projectItem, ClearCacheOptions options)
        {
            if (projectItem == null)
            {
                return new ResultInfo(Result.InvalidArgument, null, null);
            }

            var loadedProject = LoadedProject.Instance;
            var loadedProjectId = loadedProject == null ? null : ProjectHelperShared.Id(loadedProject);
            if (loadedProjectId == projectItem.Id)
            {
                await LoadedProject.ResetIfLoaded();
            }

            var results = amazon.lib.RevisionControl.ClearCaches(projectItem.Reference, options);
            var errorMessage = results.ClearCacheResultToString();
            if (!string.IsNullOrEmpty(errorMessage))
            {
                await SingletonShared<IMessageBoxAsync>.Instance.ShowError(errorMessage, UserText.OK);
            }

            return string.IsNullOrEmpty(errorMessage) ? ResultInfo.Ok : new ResultInfo(Result.Failed, null, null);
        }

        /// <summary>
        /// Cloud projects are removed by RemoveProjectAsync run through Exec.App, with
        /// RevisionControl.ProcessAsyncExceptionInfo given for failures. Local projects are deleted
        /// by a cache clear with Delete set, and only the Delete part's result is returned. Unlike
        /// ClearCacheAsync, errors are returned to the caller and not shown.
        /// </summary>
        public static async Task<ResultInfo> DeleteAsync(this ProjectItem projectItem)
        {
            // A null item and an item with an empty Id are both rejected as InvalidArgument.
            if (string.IsNullOrEmpty(projectItem?.Id))
            {
                return new ResultInfo(Result.InvalidArgument, null, null);
            }

            var loadedProject = LoadedProject.Instance;
            var loadedProjectId = loadedProject == null ? null : ProjectHelperShared.Id(loadedProject);
            if (loadedProjectId == projectItem.Id)
            {
                await LoadedProject.ResetIfLoaded();
            }

            ResultInfo result;
            if (projectItem.IsCloud)
            {
                result = await Exec.App<ResultInfo>("RemoveProject",
                    ctx => amazon.lib.RevisionControl.RemoveProjectAsync(ctx, projectItem.Reference),
                    amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);
            }
            else
            {
                result = amazon.lib.RevisionControl.ClearCaches(projectItem.Reference, new ClearCacheOptions { Delete = true }).Delete;
            }

            return result;
        }

        /// <summary>
        /// Same validation and loaded-project reset as DeleteAsync, then the result of
        /// RevisionControl.UnsubscribeProjectAsync is returned as is.
        /// </summary>
        public static async Task<ResultInfo> UnsubscribeAsync(this ProjectItem projectItem)
        {
            if (string.IsNullOrEmpty(projectItem?.Id))
            {
                return new ResultInfo(Result.InvalidArgument, null, null);
            }

            var loadedProject = LoadedProject.Instance;
            var loadedProjectId = loadedProject == null ? null : ProjectHelperShared.Id(loadedProject);
            if (loadedProjectId == projectItem.Id)
            {
                await LoadedProject.ResetIfLoaded();
            }

            return await RevisionControl.UnsubscribeProjectAsync(projectItem.Reference);
        }
    }
}
