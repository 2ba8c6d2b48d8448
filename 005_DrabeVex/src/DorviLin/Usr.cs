/*
 * Persists and restores the cloud sign-in state in the current user's registry key named by
 * subKeyDefault. Each login or logout method runs a RevisionControl call through Op.App, then
 * updates login and region and calls save, which writes the remember flag, login, email, region
 * JSON and ticket from the shared UserInfo state. Restore reverses this: readRegistry loads login
 * and region, and the stored ticket is handed to RevisionControl.CreateTicket. Text values are
 * stored as zero-terminated UTF-8 binary values, and the remember flag as a DWord.
 */
using System;
using System.Text;
using Microsoft.Win32;
using amazon.lib;
using ralveto.Utility;
using Op = vim.AppOp.Exec;
using vim;

namespace DorviLin
{    
    public class Usr
    {
        public const string subKeyDefault = @"Software\Daltalia\Beldelin";

        public const string keyCloudLastLogin = "cloud.last.login_h3620003901";
        public const string keyCloudLastEmail = "cloud.last.email_h3637004914";
        public const string keyCloudLastRegion = "cloud.last.region_h3391946374";
        public const string keyCloudLastTicket = "cloud.last.ticket.v.4.0_h2572516742";
        public const string keyRememberMe = "cloud.remember.me_h1233859995";
        public const string keySharedLocationPath = "NewProjectSharedLocationPathKey_h2087429506";

        public bool rememberMe { get; set; }

        public string login {get; private set;}
        public ServerNode region { get; private set; }
        
        public static string subKey
        {
            get
            {
                return Usr.subKeyDefault;
            }
        }


        /// <summary>
        /// Returns the result, the region, and a method and key taken from the server response. If
        /// the call throws, the handler maps the exception through ProcessAsyncExceptionInfo and
        /// returns the caller's region with null method and key. The login is lowercased before it
        /// is sent. Region is stored and saved only when the result is Ok.
        /// </summary>
        public async System.Threading.Tasks.Task<(ResultInfo, ServerNode, string, string)> RequestLogin2faAsync(string _login, string pwd, ServerNode _region)
        {
            // An existing session short-circuits without contacting the server, echoing the region
            // that was passed in.
            if (UserInfo.IsLogin)
                return (ResultInfo.Ok, _region, null, null);

            login = _login.ToLowerInvariant();
            rememberMe = true;

            var (res, reg, method, key) = await Op.App("RequestLogin2fa", ctx => RevisionControl.LoginCommonAsync(ctx, login, pwd.ToCharArray(), _region, rememberMy: true),
                    ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), _region, null, null));

            if (res.IsOk)
            {
                region = reg;
                save();
            }

            return (res, reg, method, key);
        }

        /// <summary>
        /// Completes a two-step login with the user's code, the key and the method. The region is
        /// stored and saved only when the result is Ok.
        /// </summary>
        public async System.Threading.Tasks.Task<ResultInfo> Request2faAsync(string _login, ServerNode _region, string key, string code, string method)
        {
            if (UserInfo.IsLogin)
                return ResultInfo.Ok;
                
            login = _login.ToLowerInvariant();
            rememberMe = true;

            ResultInfo res = await Op.App("RequestLogin2fa", ctx => RevisionControl.Login2fa(login, _region, true, key, code, method, ctx),
                    RevisionControl.ProcessAsyncExceptionInfo);

            if (res.IsOk) {
                region = _region;
                save();
            }

            return res;
        }

        /// <summary>
        /// With no current ticket there is nothing to end, so Ok is returned at once.
        /// </summary>
        public async System.Threading.Tasks.Task<ResultInfo>  RequestLogoutAsync()
        {
            if (UserInfo.CurrentUser?.Ticket == null)
                return ResultInfo.Ok;

            ResultInfo res = await Op.App(nameof(RevisionControl.RequestLogoutAsync), RevisionControl.RequestLogoutAsync,
                RevisionControl.ProcessAsyncExceptionInfo);

            // Unlike the login methods, save also runs on failed results; only a user cancel skips
            // it.
            if (!res.IsUserCancel)
                save();

            return res;
        }

        /// <summary>
        /// On any outcome except a user cancel, the email becomes the stored login as given,
        /// without the lowercasing that the password logins apply.
        /// </summary>
        public async System.Threading.Tasks.Task<ResultInfo> SsoLogedinAsync(ServerNode reg, string email, ITicket ticket)
        {
            ResultInfo res = await Op.App(nameof(RevisionControl.SsoLogedinAsync),
                ctx => RevisionControl.SsoLogedinAsync(reg, email, ticket), RevisionControl.ProcessAsyncExceptionInfo);

            if (!res.IsUserCancel) {
                this.login = email;
                this.region = reg;
                this.rememberMe = true;
                save();
            }

            return res;
        }

        public async System.Threading.Tasks.Task<ResultInfo> RequestLoginFinishAsync()
        {
            if (UserInfo.IsLogin)
                return ResultInfo.Ok;

            // Without a temporary login there is nothing to finish, so a FileNotFound result is
            // returned.
            if (!UserInfo.IsLoginTemporaty)
                return new ResultInfo(Result.FileNotFound);

            ResultInfo res = await Op.App(nameof(RequestLoginFinishAsync), RevisionControl.RequestLoginFinishAsync,
                RevisionControl.ProcessAsyncExceptionInfo);

            if (!res.IsUserCancel)
            {
                region = UserInfo.CurrentUser.ServerRegion;
                save();
            }
            return res;
        }

        public bool readRegistry()
        {
            // The stored flag is read, but rememberMe is set to true whatever it holds.
            getRegistryValue(keyRememberMe);
            rememberMe = true;

            byte[] p = getRegistryValue(keyCloudLastLogin) as byte[];
            if (p != null)
                login = getUtf8String(p);

            byte[] r = getRegistryValue(keyCloudLastRegion) as byte[];
            // A region value that fails JSON parsing is ignored, and region keeps its previous
            // value. This method returns true on every path.
            if (r != null)
            {
                string p2 = getUtf8String(r);
                try
                {
                    this.region = LitJson.JsonMapper.ToObject<ServerNode>(p2);
                }
                catch (Exception)
                { }
            }

            return true;
        }

        /// <summary>
        /// Returns whether a session exists once the stored ticket has been applied. Returns false
        /// without touching the registry when Web.IsNotDorviLin is set.
        /// </summary>
        public bool Restore()
        {
            if (UserInfo.IsLogin)
                return true;

            if (Web.IsNotDorviLin)
                return false;

            if (!readRegistry())
                return false;

            byte[] p = getRegistryValue(keyCloudLastTicket) as byte[];
            ResultInfo ri = default;
            if (p != null)
            {
                string v = getUtf8String(p);

                RevisionControl.CreateTicket(v, false, login, region, out ri, true);
                // A rejected ticket triggers save, which rewrites every stored value from the
                // current UserInfo state.
                if (ri.res == Result.UserTicketIsInvalid)
                    save();
            }

            return UserInfo.IsLogin;
        }

        /// <summary>
        /// Runs Restore on a thread-pool thread and reports the result through answer, so the
        /// callback does not run on the caller's thread. An exception is logged and reported as
        /// false.
        /// </summary>
        public void RequestRestore(Action<bool> answer)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_state =>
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

        public void save()
        {            
            if (Web.IsNotDorviLin)
                return;

            setRegistryValue(keyRememberMe, rememberMe ? 1 : 0);
            // With remember-me off, only the login and the ticket are deleted. The stored email
            // and region are left in place.
            if (rememberMe) {
                if (!string.IsNullOrEmpty(login))
                    setRegistryValue(keyCloudLastLogin, login);
                else
                    deleteRegistryValue(keyCloudLastLogin);

                string email = UserInfo.CurrentUserEMail;
                if (!string.IsNullOrEmpty(email))
                    setRegistryValue(keyCloudLastEmail, email);
                else
                    deleteRegistryValue(keyCloudLastEmail);

                if (region != null)
                {
                    string v = LitJson.JsonMapper.ToJson(region);
                    setRegistryValue(keyCloudLastRegion, v);
                }
                else
                    deleteRegistryValue(keyCloudLastRegion);

                var ticket = UserInfo.CurrentTicket;
                // A ticket is persisted only if it has a value, is not temporary, and the current
                // user exists and is not pending. Otherwise any stored ticket is removed.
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
        /// Returns null when the subkey is missing or reading throws. Callers cast the result with
        /// as byte[], so a DWord value such as the remember flag comes back as null.
        /// </summary>
        public static object getRegistryValue(string keyName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Usr.subKey))
                {
                    if (key != null)
                        return key.GetValue(keyName);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return null;
        }

        public static object getRegistryValue(string _subKey, string keyName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_subKey))
                {
                    if (key != null)
                        return key.GetValue(keyName);
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            return null;
        }

        /// <summary>
        /// This is the reverse of getUtf8Bytes: StrHelper.TrimZeroEnd is applied to the decoded
        /// text to deal with the terminator that getUtf8Bytes appends.
        /// </summary>
        public static string getUtf8String(byte[] buf)
        {
            string res = Encoding.UTF8.GetString(buf);
            if (string.IsNullOrEmpty(res))
                return res;
            return StrHelper.TrimZeroEnd(res);
        }

        /// <summary>
        /// Appends a single zero byte. For example, "ab" becomes the three bytes 0x61 0x62 0x00.
        /// </summary>
        public static byte[] getUtf8Bytes(string buf)
        {
            byte[] bts = Encoding.UTF8.GetBytes(buf);
            byte[] res = new byte[bts.Length + 1];
            Array.Copy(bts, res, bts.Length);
            res[res.Length - 1] = 0;
            return res;
        }

        public static void setRegistryValue(string valueName, string value)
        {
            try
            {
                // OpenSubKey returns null for a subkey that does not exist and does not create it,
                // so in that case nothing is written and nothing is logged.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, writable: true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, getUtf8Bytes(value), RegistryValueKind.Binary);
                    }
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
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, writable: true))
                {
                    if (key != null)
                    {
                        key.SetValue(valueName, value, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        static void deleteRegistryValue(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, writable: true))
                {
                    if (key != null)
                    {
                        // DeleteValue throws when the value does not exist. The catch below logs
                        // that and continues, so deleting an absent value is harmless to callers.
                        key.DeleteValue(valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
