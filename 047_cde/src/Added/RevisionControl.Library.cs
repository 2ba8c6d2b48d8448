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
        => amazon.lib.RevisionControl.UpdateUserLicensesAsync(ctx);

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
}
