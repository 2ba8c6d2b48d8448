/*
 * Holds the signed-in user's login name, server region and remember-me flag, and stores them with
 * the current ticket in the current user's registry under subKey. Each login or logout method runs
 * a revision-control call through Exec.App, updates the fields when the outcome calls for it, then
 * calls save. Restore reads the stored values back and recreates the ticket; RequestRestore does
 * the same on a thread-pool thread. Strings are stored as UTF-8 binary values with a trailing zero
 * byte, which getUtf8String strips again when reading.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Threading.Tasks;
using amazon.lib;
using LitJson;
using ralveto.Utility;
using vim;
using vim.AppOp;

namespace DorviLin;

public class Usr
{
    public bool rememberMe { get; set; }
    public string login { get; private set; }
    public ServerNode region { get; private set; }

    public const string subKeyDefault = @"Software\Daltalia\Beldelin";
    public const string keyCloudLastLogin = "cloud.last.login_h3620003901";
    public const string keyCloudLastEmail = "cloud.last.email_h3637004914";
    public const string keyCloudLastRegion = "cloud.last.region_h3391946374";
    public const string keyCloudLastTicket = "cloud.last.ticket.v.4.0_h2572516742";
    public const string keyRememberMe = "cloud.remember.me_h1233859995";
    public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";

    public static string subKey => subKeyDefault;


    /// <summary>
    /// An existing login short-circuits with Ok and the given region. The login is lowercased
    /// before use. An exception is mapped to a tuple holding the error info, the given region and
    /// two nulls. On success the region comes from the result, not from the argument.
    /// </summary>
    public async Task<(ResultInfo,ServerNode,string,string)> RequestLogin2faAsync(string _login, string pwd, ServerNode _region)
    {
        if (UserInfo.IsLogin)
            return (ResultInfo.Ok, _region, null, null);
        login = _login.ToLowerInvariant();
        rememberMe = true;
        // wait
        var requestInfo = await Exec.App("RequestLogin2fa",
            ctx => RevisionControl.LoginCommonAsync(ctx, login, pwd.ToCharArray(), _region, rememberMy:true),
            ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), _region, null, null));
        if (requestInfo.Item1.IsOk)
        {
            region = requestInfo.Item2;
            save();
        }
        return requestInfo;
    }

    /// <summary>
    /// Finishes the second factor; on success the region passed in is kept and saved.
    /// </summary>
    public async Task<ResultInfo> Request2faAsync(string _login, ServerNode _region, string key, string code, string method)
    {
        if (UserInfo.IsLogin)
            return ResultInfo.Ok;
        login = _login.ToLowerInvariant();
        rememberMe = true;
        // wait
        var res = await Exec.App("RequestLogin2fa",
            ctx => RevisionControl.Login2fa(login, _region, true, key, code, method, ctx),
            RevisionControl.ProcessAsyncExceptionInfo);
        if (res.IsOk)
        {
            region = _region;
            save();
        }
        return res;
    }

    /// <summary>
    /// Without a ticket there is nothing to log out, so Ok is returned with no call. Otherwise
    /// every outcome except a user cancel is saved, so the registry reflects the state after the
    /// call.
    /// </summary>
    public async Task<ResultInfo> RequestLogoutAsync()
    {
        if (UserInfo.CurrentUser?.Ticket == null)
            return ResultInfo.Ok;

        // wait
        var res = await Exec.App(nameof(RequestLogoutAsync),
            RevisionControl.RequestLogoutAsync, RevisionControl.ProcessAsyncExceptionInfo);
        // remember user only on some errors
        if (!res.IsUserCancel)
            save();
        return res;
    }

    /// <summary>
    /// Every outcome except a user cancel stores the email as the login and saves, even when the
    /// result is an error.
    /// </summary>
    public async Task<ResultInfo> SsoLogedinAsync(ServerNode reg, string email, ITicket ticket)
    {
        // wait
        var res = await Exec.App(nameof(SsoLogedinAsync),
            (ctx) => RevisionControl.SsoLogedinAsync(reg, email, ticket), RevisionControl.ProcessAsyncExceptionInfo);
        if (!res.IsUserCancel)
        {
            login = email;
            region = reg;
            rememberMe = true;
            save();
        }
        return res;
    }

    /// <summary>
    /// Works only from a temporary login; without one it returns NotLoggedIn. The region is then
    /// read from the current user.
    /// </summary>
    public async Task<ResultInfo> RequestLoginFinishAsync()
    {
        if (UserInfo.IsLogin)
            return ResultInfo.Ok;
        if (!UserInfo.IsLoginTemporaty)
            return new (Result.NotLoggedIn);
        // wait
        var res = await Exec.App(nameof(RequestLoginFinishAsync), RevisionControl.RequestLoginFinishAsync,
            RevisionControl.ProcessAsyncExceptionInfo);
        if (!res.IsUserCancel)
        {
            region = UserInfo.CurrentUser.ServerRegion;
            save();
        }
        return res;
    }

    /// <summary>
    /// rememberMe is set to true here. A region that fails to parse as JSON is skipped, which keeps
    /// the previous value. The method always returns true.
    /// </summary>
    public bool readRegistry()
    {
        getRegistryValue(keyRememberMe);
        rememberMe = true;
        var loginBuf = (getRegistryValue(keyCloudLastLogin) as byte[]);
        if (loginBuf != null)
        {
            login = getUtf8String(loginBuf);
        }
        var regionBuf = (getRegistryValue(keyCloudLastRegion) as byte[]);
        if (regionBuf != null)
        {
            var rs = getUtf8String(regionBuf);
            try
            {
                region = JsonMapper.ToObject<ServerNode>(rs);
            }
            catch
            {
                // ignored
            }
        }
        return true;
    }

    /// <summary>
    /// An existing login or Web.IsNotDorviLin returns before the registry is read. A stored ticket
    /// is recreated with check enabled; if it comes back as UserTicketIsInvalid, save rewrites the
    /// stored values from the current state.
    /// </summary>
    public bool Restore()
    {
        if (UserInfo.IsLogin) return true;

        if (Web.IsNotDorviLin) return false;

        if (!readRegistry())
            return false;
        var ticketBuf = (getRegistryValue(keyCloudLastTicket) as byte[]);
        if (ticketBuf != null)
        {
            RevisionControl.CreateTicket(getUtf8String(ticketBuf), ticketTemporary: false, login, region, out var result, check: true);
            if (result.res == Result.UserTicketIsInvalid)
                save();
        }
        return UserInfo.IsLogin;
    }
    /// <summary>
    /// answer is called on a thread-pool thread, and an exception is logged and reported as false.
    /// </summary>
    public void RequestRestore(Action<bool> answer)
    {
        ThreadPool.QueueUserWorkItem(_state =>
        {
            try
            {
                answer(Restore());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                answer(false);
            }
        });
    }
    /// <summary>
    /// rememberMe is written as a DWORD, 1 or 0. When it is set, each value is written if present
    /// and deleted if empty. The ticket is kept only if it is non-empty and not temporary and the
    /// current user exists and is not pending. When rememberMe is off, only the login and ticket
    /// are deleted; the email and region stay.
    /// </summary>
    public void save()
    {
        if (Web.IsNotDorviLin) return;
        setRegistryValue(keyRememberMe, rememberMe ? 1 : 0);
        if (rememberMe)
        {
            if (!string.IsNullOrEmpty(login))
            {
                setRegistryValue(keyCloudLastLogin, login);
            }
            else
                deleteRegistryValue(keyCloudLastLogin);
            var mail = UserInfo.CurrentUserEMail;
            if (!string.IsNullOrEmpty(mail))
            {
                setRegistryValue(keyCloudLastEmail, mail);
            }
            else
                deleteRegistryValue(keyCloudLastEmail);

            if (region != null)
            {
                var str = JsonMapper.ToJson(region);
                setRegistryValue(keyCloudLastRegion, str);
            }
            else
                deleteRegistryValue(keyCloudLastRegion);

            var ticket = UserInfo.CurrentTicket;
            if (ticket != null && !string.IsNullOrEmpty(ticket.Value) && !ticket.Temporary && UserInfo.CurrentUser != null && !UserInfo.CurrentUser.pending)
            {
                setRegistryValue(keyCloudLastTicket, ticket.Value);
            }
            else
                deleteRegistryValue(keyCloudLastTicket);
        }
        else
        {
            deleteRegistryValue(keyCloudLastLogin);
            deleteRegistryValue(keyCloudLastTicket);
        }
    }
    /// <summary>
    /// Returns null when the subkey or value is absent; any exception is logged and also gives
    /// null.
    /// </summary>
    public static object getRegistryValue(string keyName)
    {
        try
        {
            using (var subKey = Registry.CurrentUser.OpenSubKey(DorviLin.Usr.subKey))
            {
                return subKey?.GetValue(keyName);
            }
        }
        catch(Exception ex)
        {
            Log.Write(ex);
        }
        return null;
    }
    public static object getRegistryValue(string _subKey, string keyName)
    {
        try
        {
            using (var subKey = Registry.CurrentUser.OpenSubKey(_subKey))
            {
                return subKey?.GetValue(keyName);
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
        return null;
    }

    /// <summary>
    /// Example: the bytes 61 62 00 decode to "ab" plus a trailing NUL. Non-empty results go through
    /// TrimZeroEnd, which matches the zero byte that getUtf8Bytes appends.
    /// </summary>
    public static string getUtf8String(byte[] buf)
    {
        string r = Encoding.UTF8.GetString(buf);
        if (string.IsNullOrEmpty(r))
            return r;
        return r.TrimZeroEnd();
    }
    /// <summary>
    /// Example: "ab" becomes the three bytes 61 62 00, the UTF-8 bytes followed by one zero byte.
    /// </summary>
    public static byte[] getUtf8Bytes(string buf)
    {
        byte[] bufUtf = Encoding.UTF8.GetBytes(buf);
        byte[] res = new byte[bufUtf.Length + 1];
        Array.Copy(bufUtf, res, bufUtf.Length);
        res[res.Length - 1] = 0;
        return res;
    }
    /// <summary>
    /// The subkey is opened for writing; if it does not exist, OpenSubKey returns null and nothing
    /// is written.
    /// </summary>
    public static void setRegistryValue(string valueName, string value)
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(DorviLin.Usr.subKey, true))
            {
                key?.SetValue(valueName, getUtf8Bytes(value), RegistryValueKind.Binary);
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
    }
    static void setRegistryValue(string valueName, int value)
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(DorviLin.Usr.subKey, true))
            {
                key?.SetValue(valueName, value, RegistryValueKind.DWord);
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
    }
    /// <summary>
    /// DeleteValue throws when the value is missing, and that exception is caught and logged like
    /// any other.
    /// </summary>
    static void deleteRegistryValue(string valueName)
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(DorviLin.Usr.subKey, true))
            {
                key?.DeleteValue(valueName);
            }
        }
        catch (Exception ex)
        {
            Log.Write(ex);
        }
    }
}
