/*
 * Wraps the revision-control library with app-level operations: ticket restore, login and logout,
 * cache paths, revision download size and project unsubscribe. Most async calls run through
 * Exec.App with a handler that turns an exception into a result. LogoutWithSyncQuestionAsync is
 * the full sign-out sequence: ask about unsaved changes, upload them if chosen, reset the loaded
 * project, then call LogoutAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using aux;
using amazon.lib;
using vim;
using vim.AppOp;
using UnityEngine;

public static partial class RevisionControl
{
    /// <summary>
    /// Success is judged by whether a current ticket exists after CreateTicket, not by resInfo.
    /// </summary>
    public static bool RestoreTicket(string value, string email, ServerNode region, out ResultInfo resInfo)
    {
        amazon.lib.RevisionControl.CreateTicket(value, false, email, region, out resInfo, true);
        return UserInfo.CurrentTicket != null;
    }

    /// <summary>
    /// True when there is no ticket or the ticket is temporary.
    /// </summary>
    public static bool NeedAuthorization
        => UserInfo.CurrentTicket?.Temporary ?? true;

    public static void Initialize()
    {
        LogAfterAppStarts.Log("Initialize revision control...");
        amazon.lib.RevisionControl.BuildNumber = RevisionHolder.revisionN;
        amazon.lib.RevisionControl.BuildHash = RevisionHolder.revisionHash;
        Procore.TaskDownloadFilesMAO.GettingInfoMsg = UserText.GettingFileInfoMsg;
        Procore.TaskDownloadFilesMAO.TimeoutForMessage = 15 * 1000;
    }
    /// <summary>
    /// An exception becomes a failed result with a null region and empty forge path and token; a
    /// null password is passed on as null.
    /// </summary>
    public static Task<(ResultInfo res, ServerNode region, string forge_path, string forge_token)> LoginAsync(string login, string password, ServerNode region)
    {
        return Exec.App("Login operation",
            context => amazon.lib.RevisionControl.LoginCommonAsync(context, login, password?.ToCharArray(), region, true),
            ex => (amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(ex), null, string.Empty, string.Empty));
    }

    public static async Task<ResultInfo> LogoutAsync()
    {
        ResultInfo res = await Exec.App("Logout operation",  amazon.lib.RevisionControl.RequestLogoutAsync, amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);

        if (!res.IsOk)
        {
            Trace.Error(string.Format(aux.UserText.logoutError, res.info));
            Debug.LogError($"Can't logout!\n{res}");
        }
        else
        {
            Debug.Log("Logout successful!");
        }

        return res;
    }
    public static async Task<Result> LogoutWithSyncQuestionAsync()
    {
        try
        {
            // Cancel stops before anything changes, Save uploads first, and any other answer goes
            // straight to the reset and logout.
            @async.UserDecisionEnum result = await ProjectOpener.Instance.IsSaveProjectChanges();
            if (result == @async.UserDecisionEnum.Cancel)
                return Result.UserCancel;

            if (result == @async.UserDecisionEnum.Save)
            {
                string text = string.Format(UserText.UploadingChangesFor, LoadedProject.Instance.Title);
                // If the progress screen cannot be opened, the logout is abandoned with Fail.
                if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(text, ""))
                    return Result.Fail;
                
                ResultInfo sync_result = (await ProjectOpener.Instance.SyncLoadedOp(true, true)).Item2;

                // Checked after the sync so that a cancelled upload does not go on to logout.
                if (ResourceGuard.App.Token.IsCancellationRequested)
                    return Result.UserCancel;
                
                SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
                // A failed upload stops the logout and returns the upload's result.
                if (!sync_result.IsOk)
                    return sync_result.res;
            }
            
            if(ResourceGuard.App.Token.IsCancellationRequested)
                return Result.UserCancel;
            
            // The loaded project is reset before the server logout.
            await LoadedProject.ResetIfLoaded();
            ResultInfo logout_result = await LogoutAsync();
            return logout_result.res;
        }
        catch(Exception ex)
        {
            // Any exception in the sequence is logged and reported as Fail.
            Debug.LogException(ex);
            return Result.Fail;
        }
    }
    


    /// <summary>
    /// For id "abc" this gives &lt;cache&gt;/abc.vimproj; it is empty when no cache path is set.
    /// </summary>
    public static string ProjectCachePath(string projectId)
    {
        string cache_path = Singleton<AppEntryPointBase>.Instance.CachePath;
        if (!string.IsNullOrEmpty(cache_path))
            return Path.Combine(cache_path, projectId + ".vimproj");
        return string.Empty;
    }
    public static async Task<(ResultInfo res, float sizeMB)> GetRevisionDiffSizeMBAsync(vim.AppOp.Context ctx, string prj_uuid, int currentRevisionNumber)
    {
        List<string> sceneUxternalUuids = null;
        (ResultInfo res, LinkPreset load_option) = await ProjectHelperShared.RequestSelectedLoadLinksAsync(ctx, prj_uuid);
        if (res.IsUserCancel) return (res, -1);
        if (res.IsOk && load_option != null)
            sceneUxternalUuids = load_option.GetLinksExternalUuids();

        long size;
        (res, size) = await amazon.lib.RevisionControl.GetRevisionDiffSizeAsync(ctx, prj_uuid, currentRevisionNumber, sceneUxternalUuids);
        if (res.IsUserCancel) return (res, -1);
        // Bytes to megabytes: 5,242,880 bytes gives 5.0. A user cancel at either step returns -1
        // instead.
        float sizeMB = size / (1024f * 1024f);
        return (res, sizeMB);
    }

    public static Task<ResultInfo> UnsubscribeProjectAsync(ralveto.ProjectReference projectRef)
    {
        return Exec.App("UnsubscribeProject", async (vim.AppOp.Context ctx) =>
        {
            // Local caches are deleted only after the server unsubscribe succeeds.
            ResultInfo res = await amazon.lib.RevisionControl.UnsubscribeProjectAsync(ctx, projectRef.BucketName);
            if (res.IsOk)
                amazon.lib.RevisionControl.DeleteCaches(projectRef);
            return res;
        }, amazon.lib.RevisionControl.ProcessAsyncExceptionInfo);
    }
}
