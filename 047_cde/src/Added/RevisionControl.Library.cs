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
}
