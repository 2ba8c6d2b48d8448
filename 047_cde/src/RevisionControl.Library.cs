// The library's RevisionControl members that the viewer's global-namespace code calls through the
// name RevisionControl (this app-side wrapper shadows amazon.lib.RevisionControl there): they pass
// straight on to the library.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using vim.AppOp;

public static partial class RevisionControl
{
    public static ResultInfo ProcessAsyncExceptionInfo(Exception exception)
        => amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(exception);

    public static ResultInfo ProcessAsyncExceptionInfo(Exception exception, IWebRequestWrap wrap)
        => amazon.lib.RevisionControl.ProcessAsyncExceptionInfo(exception, wrap);

    public static Result ProcessAsyncException(Exception exception)
        => amazon.lib.RevisionControl.ProcessAsyncException(exception);

    public static bool IsSPCoreAvalable()
        => amazon.lib.RevisionControl.IsSPCoreAvalable();

    public static event Action OnCurrentUserLogin
    {
        add => amazon.lib.RevisionControl.OnCurrentUserLogin += value;
        remove => amazon.lib.RevisionControl.OnCurrentUserLogin -= value;
    }

    public static event Action OnCurrentUserLoginTemporary
    {
        add => amazon.lib.RevisionControl.OnCurrentUserLoginTemporary += value;
        remove => amazon.lib.RevisionControl.OnCurrentUserLoginTemporary -= value;
    }

    public static event Action<bool> OnCurrentUserLogout
    {
        add => amazon.lib.RevisionControl.OnCurrentUserLogout += value;
        remove => amazon.lib.RevisionControl.OnCurrentUserLogout -= value;
    }

    public static event Action<amazon.lib.RevisionControl.UserDataInfo> OnCurrentUserDataChanged
    {
        add => amazon.lib.RevisionControl.OnCurrentUserDataChanged += value;
        remove => amazon.lib.RevisionControl.OnCurrentUserDataChanged -= value;
    }

    public static Action<ralveto.Project> OnProjectPropsChanged
    {
        get => amazon.lib.RevisionControl.OnProjectPropsChanged;
        set => amazon.lib.RevisionControl.OnProjectPropsChanged = value;
    }

    public static Task<ResultInfo> UpdateUserLicensesAsync(Context ctx)
        => amazon.lib.RevisionControl.UpdateUserLicenses(ctx); // the copy that fills the user's licences (UserInfo.GetLicenses), which the viewer's licence checks read

    public static Task<ResultInfo> RequestSessionDeleteAsync(Context ctx, string deviceID)
        => amazon.lib.RevisionControl.RequestSessionDeleteAsync(ctx, deviceID);

    public static ResultInfo SendStats(string value, int timeoutMs = 0)
        => amazon.lib.RevisionControl.SendStats(value, timeoutMs);

    public static Task<ResultInfo> RequestAllContentAsync(Context ctx, IProgressReporter pr, ralveto.Project prj, bool excludeScene = false)
        => amazon.lib.RevisionControl.RequestAllContentAsync(ctx, pr, prj, excludeScene);

    public static Task<(ResultInfo, string)> RequestContentAsync(Context ctx, IProgressReporter pr, ralveto.Project.IContent content, ralveto.Project.ContentSubtype subtype)
        => amazon.lib.RevisionControl.RequestContentAsync(ctx, pr, content, subtype);

    public static Task<ResultInfo> RequestContentAsync(Context ctx, IProgressReporter pr, List<ralveto.Project.IContent> contents, ralveto.Project.ContentSubtype subtype)
        => amazon.lib.RevisionControl.RequestContentAsync(ctx, pr, contents, subtype);

    public static Task<(ResultInfo, string)> RequestContentByIndexAsync(Context ctx, IProgressReporter pr, ralveto.Project.IContent content, int indx)
        => amazon.lib.RevisionControl.RequestContentByIndexAsync(ctx, pr, content, indx);

    public static Task<ResultInfo> RequestSheetsMetaAsync(Context ctx, IProgressReporter pr, ralveto.Project prj, IEnumerable<ralveto.Project.IDocument> sheets)
        => amazon.lib.RevisionControl.RequestSheetsMetaAsync(ctx, pr, prj, sheets);

    public static Task<ResultInfo> RequestHeadSceneAsync(Context ctx, IProgressReporter pr, ralveto.Project prj)
        => amazon.lib.RevisionControl.RequestHeadSceneAsync(ctx, pr, prj);

    public static void Request_ProjectTeam(ralveto.ProjectReference projectReference, bool IsFullTeam, Action<ResultInfo, ralveto.ProjectReference, List<ralveto.Project.TeamUser>> answer)
        => amazon.lib.RevisionControl.Request_ProjectTeam(projectReference, IsFullTeam, answer);

    public static bool DeleteCaches(ralveto.ProjectReference projectReference)
        => amazon.lib.RevisionControl.DeleteCaches(projectReference);

    public static Task<(ResultInfo, List<vim.LinkPreset>)> GetLinkPresetsAsync(Context ctx, string prj_uuid)
        => amazon.lib.RevisionControl.GetLinkPresetsAsync(ctx, prj_uuid);

    public static amazon.lib.RevisionControl.ICloudProjectClient CloudProjectClient
        => amazon.lib.RevisionControl.CloudProjectClient;

    public static void TryUpdateProjectProps(ralveto.Project project, ClouderProjectInfo info)
        => amazon.lib.RevisionControl.TryUpdateProjectProps(project, info);

    public static Task<(ResultInfo, amazon.lib.RevisionControl.Sessions)> RequestSessionsAsync(Context ctx)
        => amazon.lib.RevisionControl.CurrentSessions(ctx);

    public static Task<ResultInfo> RequestLoginFinishAsync(Context ctx)
        => amazon.lib.RevisionControl.RequestLoginFinishAsync(ctx);

    public static Task<ResultInfo> Request2faResendAsync(Context ctx, string key)
        => amazon.lib.RevisionControl.Request2faResendAsync(ctx, key);

    public static Task<ResultInfo> SetRegularIssuesCreationDisabledAsync(Context ctx, ralveto.Project project, bool disabled)
        => amazon.lib.RevisionControl.RequestProjectChangeRegularIssuesCreationDisabledAsync(ctx, project, disabled);

    public static Task<ResultInfo> LicenseUpdateAsync(Context ctx, int licenseId)
        => amazon.lib.RevisionControl.LicenseUpdateAsync(ctx, licenseId);

    public static void Request_ProjectTeamRoleInvite(ralveto.ProjectReference projectReference, IList<string> emails, int role_id, Action<ResultInfo, amazon.lib.RevisionControl.ProjectTeamRoleInviteResult> answer)
        => amazon.lib.RevisionControl.Request_ProjectTeamRoleInvite(projectReference, emails, role_id, answer);

    public static void Request_ProjectTeamRoleEdit(ralveto.ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
        => amazon.lib.RevisionControl.Request_ProjectTeamRoleEdit(projectReference, uid, role_id, answer);

    public static void Request_ProjectTeamRoleDelete(ralveto.ProjectReference projectReference, string uid, Action<ResultInfo> answer)
        => amazon.lib.RevisionControl.Request_ProjectTeamRoleDelete(projectReference, uid, answer);

    public static void Request_ProjectChangeOwner(ralveto.ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
        => amazon.lib.RevisionControl.Request_ProjectChangeOwner(projectReference, uid, role_id, answer);

    public static (ResultInfo, bool) RightChangesCheck(ralveto.Project project)
        => amazon.lib.RevisionControl.RightChangesCheck(project);

    public static Task<ResultInfo> RightChangesRollbackAsync(Context ctx, ralveto.Project project)
        => amazon.lib.RevisionControl.RightChangesRollbackAsync(ctx, project);

    public static Task<ResultInfo> ExportToEXEAsync(Context ctx, IProgressReporter pr, ralveto.ProjectReference projectReference, string zipPath, bool forOSX)
        => amazon.lib.RevisionControl.ExportToEXEAsync(ctx, pr, projectReference, zipPath, forOSX);

    public static Task<ResultInfo> RequestSceneAsync(Context ctx, IProgressReporter pr, ralveto.Project prj, List<ralveto.Project.CadPart> selectedCadParts, bool textures_hires)
        => amazon.lib.RevisionControl.RequestSceneAsync(ctx, pr, prj, selectedCadParts, textures_hires);

    public static void OpProjectListProjectCreated(ralveto.Project project)
        => amazon.lib.RevisionControl.OpProjectListProjectCreated(project);

    public static ResultInfo Try(Func<ResultInfo> func, string methodId = null, int numAttemps = -1)
        => amazon.lib.RevisionControl.Try(func, methodId, numAttemps);

    public static Task<(ResultInfo, string)> RequestSsoLicenseInitAsync(Context ctx, vim.UserInfo.License? license)
        => amazon.lib.RevisionControl.RequestSsoLicenseInitAsync(ctx, license);

    public static Task<(ResultInfo, string)> RequestSsoInitAsync(Context ctx, vim.ServerNode region)
        => amazon.lib.RevisionControl.RequestSsoInitAsync(ctx, region);

    public static Task<ResultInfo> RequestSsoLicenseCheckAsync(Context ctx)
        => amazon.lib.RevisionControl.RequestSsoLicenseCheckAsync(ctx);

    public static Task<ResultInfo> RequestSsoCheckAsync(Context ctx)
        => amazon.lib.RevisionControl.RequestSsoCheckAsync(ctx);

    public static Result StatsSessionStart()
        => amazon.lib.v2.RevisionControl.StatsSessionStart();

    public static ResultInfo ProjectEditTitle(ralveto.Project project, string new_title)
        => amazon.lib.RevisionControl.ProjectEditTitle(project, new_title);

    public static ResultInfo EditThumbnail(System.IO.MemoryStream screenshotStream, string contentType, ralveto.Project project)
        => amazon.lib.RevisionControl.EditThumbnail(screenshotStream, contentType, project);

    public static Task<ResultInfo> RemoveProjectAsync(Context ctx, ralveto.ProjectReference reference)
        => amazon.lib.RevisionControl.RemoveProjectAsync(ctx, reference);

    public static amazon.lib.RevisionControl.ClearCacheResults ClearCaches(ralveto.ProjectReference projectReference, ClearCacheOptions options)
        => amazon.lib.RevisionControl.ClearCaches(projectReference, options);

    public static ralveto.Project OpenProject(ralveto.ProjectReference projectRef, bool readOnly = false)
        => amazon.lib.RevisionControl.OpenProject(projectRef, readOnly);

    // The project's search sets and appearance sets download their storages one by one; a storage
    // that fails is skipped, tried again or ends the download as the reporter's skip question is
    // answered (a reporter that asks nothing ends it), and cancelling the context cancels it.
    public static Task<ResultInfo> MarkerAPI_SearchSets_DownloadAllStoragesAsync(Context ctx, IProgressReporter pr)
        => vim.Marker.api.SearchSets.DownloadAllStoragesAsync(askSkip(pr), cancelWith(ctx));

    public static Task<ResultInfo> MarkerAPI_AppearSets_DownloadAllStoragesAsync(Context ctx, IProgressReporter pr)
        => vim.Marker.api.AppearSets.DownloadAllStoragesAsync(askSkip(pr), cancelWith(ctx));

    static Action<vim.MarkerAPI, ResultInfo, Action<bool?>> askSkip(IProgressReporter pr)
        => async (api, resInfo, answer) =>
        {
            var skip = pr is vim.MarkerAPI.ISkipContentProgressReporter asker
                ? await asker.RequestSkipContentAsync(api, resInfo)
                : SkipEnum.Cancel;
            answer(skip == SkipEnum.Skip ? true : skip == SkipEnum.Retry ? null : false);
        };

    static ralveto.ProgressAsyncInterface cancelWith(Context ctx)
    {
        var progress = new ralveto.ProgressAsync(null, false);
        ctx.CancellationToken.Register(progress.CancelRequest);
        return progress;
    }

    public static Task<ResultInfo> Request2faAsync(Context ctx, string login, vim.ServerNode region, bool rememberMe, string key, string code, string method)
        => amazon.lib.RevisionControl.Login2fa(login, region, rememberMe, key, code, method, ctx);

    public static Task<(ResultInfo, string)> Request2faOneTimeAsync(Context ctx, string login, char[] password, string method)
        => amazon.lib.RevisionControl.Login2faOneTime(login, ctx, password, method);

    public static Task<(ResultInfo result, ralveto.ProjectReference)> DublicateProjectAsync(Context ctx, IProgressReporter pr, ralveto.ProjectReference srcRef, int revision, bool exportIssues, string newTitle, amazon.lib.RevisionControl.ITaskSheetsUnlinkFromCDE taskSheetsUnlinkFromCDE)
        => amazon.lib.RevisionControl.TaskDublicate(srcRef, taskSheetsUnlinkFromCDE, exportIssues, ctx, pr, newTitle, revision);
}
