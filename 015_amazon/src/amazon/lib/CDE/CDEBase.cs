using LitJson;
using Newtonsoft.Json;
using Notifier.protocol;
using SQLite;
using Sentry;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using vim;
using AppOp = vim.AppOp;
using vim.AppOp;

namespace amazon.lib.CDE {
    public abstract class CDEBase {
        /// <summary>
        /// Per-provider settings. The Web.Methods values select the endpoints for token, login and
        /// project calls, the Marker.OP values select the project rights needed to attach or
        /// detach, and UseProjectUUID picks which project id GetProjectId sends.
        /// </summary>
        protected class Params {
            public string externalServiceName { get; set; }
            public string ProviderName { get; set; }
            public Web.Methods TokenInfoMethods { get; set; }
            public Web.Methods TokenRefreshMethod { get; set; }
            public Web.Methods LoginMethod { get; set; }
            public Web.Methods ProjectAttachMethod { get; set; }
            public Web.Methods ProjectDetachMethod { get; set; }
            public Web.Methods ProjectChangeShortcutsMethod { get; set; }
            public Marker.OP ProjectAttachRight { get; set; }
            public Marker.OP ProjectDetachRight { get; set; }
            public bool UseProjectUUID { get; set; }

            /// <summary>
            /// Sent as the Accept header by requestApi and RequestApiAsync; a provider that sets it
            /// to null or empty sends no Accept header.
            /// </summary>
            public string AcceptHeaderValue { get; set; } = "application/json;odata=verbose";
        }
        protected Params _params;
        protected abstract Params CreateParams();
        /// <summary>
        /// Created on first read and then reused; if CreateParams returns null, nothing is cached
        /// and it is called again on the next read.
        /// </summary>
        protected Params @params => _params ?? (_params = CreateParams());
        /// <summary>
        /// Parameter name under which CreateTokenParams sends the host to the token endpoints.
        /// </summary>
        public const string RESOURCE_IDENTIFIER = "resourceIdentifier";
        /// <summary>
        /// Maximum number of 429 retries within one requestApi or RequestApiAsync call, counted
        /// across all attempts of that call.
        /// </summary>
        internal const int RetryLimit = 5;
        /// <summary>
        /// Maximum number of 401 retries within one API call; each such retry forces a fresh token
        /// fetch.
        /// </summary>
        internal const int RefreshTokenRetryLimit = 2;

        /// <summary>
        /// Throws for a null settings object, a null service or provider name, or any required
        /// method or right left at none. TokenRefreshMethod is not checked because none there only
        /// turns the refresh path off in TryRefreshToken; UseProjectUUID and AcceptHeaderValue are
        /// not checked either.
        /// </summary>
        private void CheckSettings(Params settings) {
            if (settings == null) throw new ArgumentNullException("settings is null");
            if (settings.externalServiceName == null) throw new NotImplementedException("uninitialized externalServiceName");
            if (settings.ProviderName == null) throw new NotImplementedException("uninitialized ProviderName");
            if (settings.TokenInfoMethods == Web.Methods.none) throw new NotImplementedException("uninitialized TokenInfoMethods");
            if (settings.LoginMethod == Web.Methods.none) throw new NotImplementedException("uninitialized LoginMethod");
            if (settings.ProjectAttachMethod == Web.Methods.none) throw new NotImplementedException("uninitialized ProjectAttachMethod");
            if (settings.ProjectDetachMethod == Web.Methods.none) throw new NotImplementedException("uninitialized ProjectDetachMethod");
            if (settings.ProjectChangeShortcutsMethod == Web.Methods.none) throw new NotImplementedException("uninitialized ProjectChangeShortcutsMethod");
            if (settings.ProjectAttachRight == Marker.OP.none) throw new NotImplementedException("uninitialized ProjectAttachRight");
            if (settings.ProjectDetachRight == Marker.OP.none) throw new NotImplementedException("uninitialized ProjectDetachRight");
        }

        /// <summary>
        /// These three reflect the most recent setLogged or ResetAllLogins change only; with
        /// several hosts in UserLogins they describe whichever login was last added or removed.
        /// </summary>
        public bool IsLoggedIn { get; private set; }
        public event Action OnLoggedIn;
        public event Action OnLoggedOut;
        public string UserName { get; private set; }
        public string UserLogin { get; private set; }
        /// <summary>
        /// Exact, case-sensitive match against HostName; null or empty input returns false without
        /// searching.
        /// </summary>
        public bool IsLoggedInCompany(string hostName) {
            if (string.IsNullOrEmpty(hostName)) return false;
            return UserLogins.FindIndex(it => it.HostName == hostName) >= 0;
        }

        /// <summary>
        /// Returns the text before the first dot, e.g. "acme.example.com" gives "acme". A name with
        /// no dot, or whose first dot is at index 0, comes back unchanged; null or empty gives an
        /// empty string.
        /// </summary>
        public static string GetUrlCompanyName(string hostName) {
            if (string.IsNullOrEmpty(hostName)) return string.Empty;
            var idx = hostName.IndexOf('.');
            return idx <= 0 ? hostName : hostName.Substring(0, idx);
        }

        /// <summary>
        /// Returns the first entry with an equal HostName. On no match loginInfo is the default
        /// struct, whose string fields are all null.
        /// </summary>
        public bool FindLoginByHostname(string hostName, out LoginInfo loginInfo) {
            var idx = UserLogins.FindIndex(it => it.HostName == hostName);
            if (idx < 0) {
                loginInfo = default;
                return false;
            }
            loginInfo = UserLogins[idx];
            return true;
        }

        /// <summary>
        /// Kept in insertion order, so GetLastLoginHostName reports the most recently added host;
        /// setLogged keeps entries distinct under LoginInfo.Equals.
        /// </summary>
        public List<LoginInfo> UserLogins { get; private set; } = new List<LoginInfo>();
        /// <summary>
        /// One login to one host. Equality covers UserName, UserLogin and HostName only, so
        /// List.Contains and Remove in setLogged match an entry whatever its ResourceTitle or
        /// Status.
        /// </summary>
        public struct LoginInfo {
            public LoginInfo(string name, string login, string hostname, string title, ExternalServiceOperation.Status status) {
                // A null name is stored as "", so a login built with a null name equals one built
                // with an empty name.
                this.UserName = name ?? "";
                this.UserLogin = login;
                this.HostName = hostname;
                this.ResourceTitle = title;
                this.Status = status;
            }

            public string UserName { get; private set; }
            public string UserLogin { get; private set; }
            public string HostName { get; private set; }
            public string ResourceTitle { get; private set; }
            public ExternalServiceOperation.Status Status { get; private set; }
            /// <summary>
            /// Computed on each read from HostName through GetUrlCompanyName.
            /// </summary>
            public string CompanyName => GetUrlCompanyName(HostName);

            /// <summary>
            /// Mixes the same three fields Equals compares, starting from 17 and multiplying by 31;
            /// unchecked makes overflow wrap instead of throwing.
            /// </summary>
            public override int GetHashCode() {
                int hashcode = 17;
                unchecked {
                    hashcode = hashcode * 31 + UserName?.GetHashCode() ?? 0;
                    hashcode = hashcode * 31 + UserLogin?.GetHashCode() ?? 0;
                    hashcode = hashcode * 31 + HostName?.GetHashCode() ?? 0;
                }
                return hashcode;
            }

            /// <summary>
            /// Uses string ==, an ordinal, case-sensitive comparison, so hosts differing only in
            /// letter case are different logins.
            /// </summary>
            public bool Equals(LoginInfo other) {
                return other.UserName == UserName && other.UserLogin == UserLogin && other.HostName == HostName;
            }
            override public bool Equals(object obj) {
                if (obj is LoginInfo other) {
                    return Equals(other);
                }
                return false;
            }
            /// <summary>
            /// Gives text such as "user1 at 'acme' (acme.example.com)" for log lines.
            /// </summary>
            override public string ToString() {
                return $"{UserLogin ?? string.Empty} at '{CompanyName ?? string.Empty}' ({HostName})";
            }
        }
        /// <summary>
        /// Set by the RequestLoggedOut callback with the scheme removed; setLogged uses it when
        /// called without a hostname, so a later status report removes the login for that host.
        /// </summary>
        protected string lastLogoutHostName;
        public static bool loginToSite = true;

        /// <summary>
        /// Cached access token. requestToken and RequestTokenAsync return it without a server call
        /// when no previous token is given, and login changes or failed fetches clear it.
        /// </summary>
        private string Token { get; set; }
        /// <summary>
        /// Once true, SetToken ignores all later calls, requestApi sends the token as a cookie
        /// header instead of a bearer header, and the per-host login check is skipped.
        /// </summary>
        protected bool dbgTokenAsCookie { get; private set; }
        public static string ResourceIdentifier(string hostName) {
            return loginToSite ? $"https://{hostName}" : hostName;
        }

        /// <summary>
        /// Returns null when there are no logins, so callers such as RequestLoggedOut then pass a
        /// null host on.
        /// </summary>
        public string GetLastLoginHostName() {
            return UserLogins.Count > 0 ? UserLogins[UserLogins.Count - 1].HostName : null;
        }

        /// <summary>
        /// Both the token and the cookie mode are stored only while cookie mode is still off; after
        /// a call with asCookie true, neither can change through this method.
        /// </summary>
        public void SetToken(string token, bool asCookie = false) {
            //for debug
            if (dbgTokenAsCookie) return;

            Token = token;
            dbgTokenAsCookie = asCookie;
        }
        public static string ValidateHostname(string hostName) {
            if (hostName?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true) {
                hostName = hostName.Substring("https://".Length);
            }
            return hostName;
        }

        public static string EnsureHasSchema(string url) {
            if (string.IsNullOrEmpty(url)) return url;
            return !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? $"https://{url}"
                : url;
        }

        public static string HostNameFromResourceIdentifier(string resourceIdentifier) {
            string hostName = ValidateHostname(resourceIdentifier);
            return hostName;
        }

        /// <summary>
        /// Matches only the exact lowercase provider names; any other value, including null, gives
        /// null.
        /// </summary>
        public static CDEBase FindByName(string providerName) {
            switch (providerName) {
                case "sharepoint": return SharePoint.Instance;
                case "asite": return Asite.Instance;

                default: return null;
            }
        }

        /// <summary>
        /// Raises OnLoggedIn or OnLoggedOut to match the new state. Handler exceptions are logged
        /// and absorbed, so the Token reset after the handlers still runs whatever they do.
        /// </summary>
        private void UpdateLoginState(bool In, string name, string login) {
            IsLoggedIn = In;
            UserName = name;
            UserLogin = login;

            try {
                if (IsLoggedIn) {
                    if (OnLoggedIn != null) OnLoggedIn();
                } else {
                    if (OnLoggedOut != null) OnLoggedOut();
                }
            } catch (Exception ex) {
                Log.Write(ex.ToString());
            }

            Token = null;
        }
        /// <summary>
        /// Empties the login list and raises OnLoggedOut, with name and login set to null.
        /// </summary>
        internal void ResetAllLogins() {
            UserLogins.Clear();
            UpdateLoginState(false, null, null);
        }
        /// <summary>
        /// ACTIVE status adds the login and any other status removes it. If the list already
        /// matches the request, e.g. ACTIVE for a login already present, or a non-ACTIVE status for
        /// one absent, nothing changes and no event fires; only the absent case is logged. A null
        /// hostname falls back to lastLogoutHostName.
        /// </summary>
        internal void setLogged(ExternalServiceOperation.Status status, string name, string login, string hostname = null, string title = null) {
            var failure = status != ExternalServiceOperation.Status.ACTIVE;
            if (hostname == null) hostname = lastLogoutHostName;
            var loginInfo = new LoginInfo(name, login, hostname, title, status);

            // Contains uses LoginInfo.Equals, so the status and title of the stored entry do not
            // affect the lookup.
            var isAlreadyLoggedIn = UserLogins.Contains(loginInfo);
            if (isAlreadyLoggedIn == !failure) {
                if (failure) Log.Write($"login not found: '{loginInfo}'");
                return;
            }

            if (failure) UserLogins.Remove(loginInfo);
            else UserLogins.Add(loginInfo);

            UpdateLoginState(!failure, name, login);
            if (!dbgTokenAsCookie) Token = null;
        }

        /// <summary>
        /// Builds the inner address, then wraps it as the escaped next_path value of the user
        /// validation URL. prms must be name/value pairs: {"a","1","b","2"} appends "?a=1&amp;b=2",
        /// while an odd count throws ArgumentException. The values are not escaped one by one; the
        /// whole inner address is escaped once as a single value.
        /// </summary>
        public string LoggedInUrlWithParams(bool use_ws, params string[] prms) {
            var sb = new StringBuilder();
            if (use_ws) {
                // Default integration host. With the stage setting on, the host comes from the
                // current user's region API host with "api" replaced by "ws", and a fixed stage
                // host is used when no user region is known.
                string server_host = "ws.cloud.example";
                if (WebStorage.Client.settings.useStage) {
                    var currentUser = UserInfo.CurrentUser;
                    server_host = currentUser?.ServerRegion?.apiUrl?.host?.Replace("api", "ws");
                    if (server_host == null) {
                        var curServer = "london"; //! HardCode
                        server_host = WebStorage.Client.settings.useStage ? $"ws.{curServer}.cloud-stage.example" : $"ws.cloud.example";

                        Log.Write($"No current user info. Used '{server_host}'");
                    } else Log.Write($"LoggedInUrl: used '{server_host}'");
                } else Log.Write($"LoggedInUrl: used '{server_host}'");

                // The integration path ends with the provider name, so each provider gets its own
                // endpoint.
                var urlws = $"https://{server_host}/integration/" + @params.ProviderName;
                sb.Clear();
                sb.Append(urlws);
            } else {
                // Without the integration host, the inner address is the main domain plus the
                // provider's login method path.
                sb.Append(Web.EvvirelDomain).Append(Web.MakeMethodString(@params.LoginMethod, true));
            }
            if (prms != null && prms.Length > 0) {
                // Rejects an odd count, since every name needs a value.
                if (prms.Length % 2 != 0) throw new ArgumentException("Numbers of params must be odd");
                sb.Append("?");
                for (int i = 0; i < prms.Length; i += 2) {
                    if (i != 0) sb.Append("&");
                    sb.Append(prms[i] + "=" + prms[i + 1]);
                }
            }

            // The inner address travels as the next_path parameter, escaped once here.
            var url = Web.MakeRequestString(Web.Methods.userValidationUrl, true, null, "next_path", Uri.EscapeDataString(sb.ToString()));
            return url;
        }

        /// <summary>
        /// The base ignores hostName and always builds the non-integration address with no extra
        /// parameters.
        /// </summary>
        public virtual string LoggedInUrl(string hostName = null) {
            return LoggedInUrlWithParams(false, null);
        }

        /// <summary>
        /// Calls userRegionSetDefault first; answer then receives the login address on success or
        /// null on failure, always queued through MainThreadActions. A null answer means the
        /// request still runs but no result is delivered.
        /// </summary>
        public void RequestLoggedInUrl(Action<ResultInfo, String> answer) {
            Web.RequestTry(Web.Methods.userRegionSetDefault,
                (resInfo, data, CompletedSynchronously) => {
                    if (answer != null) {
                        MainThreadActions.Add(() => {
                            answer.Invoke(resInfo, resInfo.IsOk
                                ? Web.EvvirelDomain + Web.MakeMethodString(@params.LoginMethod, true)
                                : null);
                        });
                    }
                }
            );
        }
        /// <summary>
        /// Deletes the provider's external service connection. For providers that need a host, a
        /// missing hostName falls back to the last login's host. The host-based token parameters
        /// are added to the request, and on completion the host without its scheme is stored for
        /// setLogged. answer is called unconditionally, so it must not be null.
        /// </summary>
        public void RequestLoggedOut(Action<ResultInfo> answer, string hostName = null) {
            if (IsHostNameRequired && hostName == null) hostName = GetLastLoginHostName();

            MainThreadActions.Add(() => AccountManager.RequestExternalServiceConnectionDelete(@params.externalServiceName,
                    (resultInfo) => {
                        if (!string.IsNullOrEmpty(hostName)) {
                            if (hostName.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                                hostName = hostName.Substring("https://".Length);
                            }
                            this.lastLogoutHostName = hostName;
                            Log.Write("ExternalServiceConnectionDelete: '" + this.lastLogoutHostName + "'");
                        }
                        answer(resultInfo);
                    },
                    (prms) => {
                        // CreateTokenParams gives an empty array for providers without a host, so
                        // nothing is added to the delete request then.
                        var tokenInfo = CreateTokenParams(hostName);
                        if (tokenInfo != null && tokenInfo.Length > 0) prms.AddRange(tokenInfo);
                    }
                )
            );
        }

        /// <summary>
        /// Default false: checkLogin always passes and CreateTokenParams sends no resource
        /// identifier.
        /// </summary>
        public virtual bool IsHostNameRequired => false;
        /// <summary>
        /// When true, the resource identifier sent with token requests is the https address from
        /// ResourceIdentifier instead of the bare host.
        /// </summary>
        public virtual bool IsResourceIdentifierUrl => false;
        public virtual string GetCachedFilePath(Project.CDEsCache cdesCache, Project.CDELink link) => throw new NotImplementedException();

        /// <summary>
        /// Only host-based providers are checked: an empty host gives BadData and a host without a
        /// login gives LoggedOut. Other providers always get Ok here, even when not logged in.
        /// </summary>
        private ResultInfo checkLogin(string hostName) {
            if (IsHostNameRequired) {
                if (string.IsNullOrEmpty(hostName)) return new ResultInfo(Result.BadData, "No hostName");
                if (!IsLoggedInCompany(hostName)) return new ResultInfo(Result.LoggedOut, $"LoggedOut '{@params.externalServiceName}' at '{hostName}'");
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Clones the project's external links, or starts new ones for the current user's e-mail,
        /// then reads the "shortcuts" array from the response into Shortcut objects. A missing or
        /// null array passes null to setShortcutsFunc, which decides what that means. The project
        /// is notified of the change before resetToken runs.
        /// </summary>
        internal static void updateExternalLinks(Project prj, JsonData response, ExternalLinksData externalLinksData, Action<ProjectExternalLinks, List<ProjectExternalLinks.Shortcut>> setShortcutsFunc, Action resetToken) {
            //update shortcuts
            var externalLinks = ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
            if (externalLinks == null) externalLinks = new ProjectExternalLinks() { email = UserInfo.CurrentUserEMail };

            // The ?. makes a null response, as sent after detach, fall into the branch that passes
            // null shortcuts.
            if (response?.TryGetValue("shortcuts", out JsonData shortcuts) == true && shortcuts != null) {
                var shortcutsObj = JsonMapper.ToObject<List<ProjectExternalLinks.Shortcut>>(shortcuts.ToJson());
                setShortcutsFunc(externalLinks, shortcutsObj);
            } else {
                setShortcutsFunc(externalLinks, null);
            }

            prj.onExternalLinksChanged(externalLinks);
            resetToken();
        }

        /// <summary>
        /// Identifies the external company and project that an attach request links to.
        /// </summary>
        protected internal class ExternalLinksData {
            public string relatedId;
            public string externalCompanyId;
            public string externalCompanyName;
            public string externalProjectName;

            /// <summary>
            /// externalCompanyName is optional here; the other three fields must be non-null,
            /// though they may be empty.
            /// </summary>
            public bool IsValid => externalCompanyId != null && externalProjectName != null && relatedId != null;
            /// <summary>
            /// Appends name/value pairs in a fixed order and skips null or empty values, so the
            /// list always grows by whole pairs.
            /// </summary>
            public void StoreToParams(List<string> prms) {
                if (!string.IsNullOrEmpty(externalCompanyId)) { prms.Add("externalCompanyId"); prms.Add(externalCompanyId); }
                if (!string.IsNullOrEmpty(externalProjectName)) { prms.Add("externalProjectName"); prms.Add(externalProjectName); }
                if (!string.IsNullOrEmpty(externalCompanyName)) { prms.Add("externalCompanyName"); prms.Add(externalCompanyName); }
                if (!string.IsNullOrEmpty(relatedId)) { prms.Add("relatedId"); prms.Add(relatedId); }
            }
        }

        /// <summary>
        /// Subclass hook called after a successful attach, detach or shortcut change; detach passes
        /// null for both response and data, and shortcut changes pass null data.
        /// </summary>
        protected internal abstract void updateExternalLinks(Project prj, JsonData response, ExternalLinksData externalLinksData);

        /// <summary>
        /// Checks, in order, a usable cloud project, the attach right, valid link data and a
        /// resolvable project id; the first failure is answered and stops the flow. The request
        /// sends the project id, the link data pairs and the shortcut pairs. On success, the
        /// external links are updated before answer runs, both inside one queued action.
        /// </summary>
        protected void RequestAttachCurrentProject(ICollection<ProjectExternalLinks.Shortcut> shortcuts, Action<ResultInfo> answer, ExternalLinksData externalLinksData = null) {
            Action<ResultInfo> doAnswer = (_resInfo) => {
                    if (answer != null) answer(_resInfo);
                };

            MainThreadActions.Add(() => {
				var prj = UserInfo.Project;
                if (!IsProjectOk(prj, out var resultInfo)) {
                    doAnswer(resultInfo);
                    return;
                }
                if (!prj.IsEnable(@params.ProjectAttachRight, true)) {
                    doAnswer(new ResultInfo(Result.Forbidden));
                    return;
                }
                // Comparing with != true also rejects null link data.
                if (externalLinksData?.IsValid != true) {
                    doAnswer(new ResultInfo(Result.BadData));
                    return;
                }

                // With UseProjectUUID this is a cloud lookup that can fail; its ResultInfo is
                // passed to the caller unchanged.
                var (projectUUID, getProjectIdResultInfo) = GetProjectId(prj);
                if (getProjectIdResultInfo.IsOk == false) {
                    doAnswer(getProjectIdResultInfo);
                    return;
                }

                var prms = new List<string> { Web.PROJECT_ID_TAG, projectUUID };
                externalLinksData?.StoreToParams(prms);
                AddShortcutsToParams(shortcuts, prms);

                Web.RequestTry(@params.ProjectAttachMethod,
                   (resInfo, response, CompletedSynchronously) => {
                       MainThreadActions.Add(() => {
                           if (resInfo.IsOk) {
                               updateExternalLinks(prj, response, externalLinksData);
                           }
                           doAnswer(resInfo);
                       });
                   }, prms.ToArray()
                );
            });
        }

        /// <summary>
        /// Same checks as attach, using the detach right and needing no link data; only the project
        /// id is sent. On success the subclass hook gets null response and data so it can clear the
        /// links.
        /// </summary>
        public void RequestDetachCurrentProject(Action<ResultInfo> answer) {
            Action<ResultInfo> doAnswer = (_resInfo) => { if (answer != null) answer(_resInfo); };

			MainThreadActions.Add(() => {
				var prj = UserInfo.Project;
                if (!IsProjectOk(prj, out var resultInfo)) {
                    doAnswer(resultInfo);
                    return;
                }

                if (!prj.IsEnable(@params.ProjectDetachRight, true)) {
                    doAnswer(new ResultInfo(Result.Forbidden));
                    return;
                }

                var (projectUUID, getProjectIdResultInfo) = GetProjectId(prj);
                if (getProjectIdResultInfo.IsOk == false) {
                    doAnswer(getProjectIdResultInfo);
                    return;
                }

                Web.RequestTry(@params.ProjectDetachMethod,
                    ((resInfo, response, CompletedSynchronously) => {
                        MainThreadActions.Add(() => {
                            if (resInfo.IsOk) {
                                updateExternalLinks(prj, null, null);
                            }
                            doAnswer(resInfo);
                        });
                    }), Web.PROJECT_ID_TAG, projectUUID
                );
            });
        }

        /// <summary>
        /// With UseProjectUUID, returns the cloud project's uuid, or null when no project info came
        /// back, together with the lookup's result. Otherwise returns the project's bucket name,
        /// always with Ok.
        /// </summary>
        protected (string uuid, ResultInfo resultInfo) GetProjectId(Project prj) {
            if (@params.UseProjectUUID) {
                var resultInfo = RevisionControl.CloudProjectClient.GetProjectInfo(prj.GetProjectReference(), out var cloudProjectInfo);
                return (cloudProjectInfo?.uuid, resultInfo);
            } else {
                var projectBucketName = prj.GetProjectReference().BucketName;
                return (projectBucketName, ResultInfo.Ok);
            }
        }
        /// <summary>
        /// Flattens shortcuts into bracket-indexed pairs. Null entries are skipped without using an
        /// index, so [A, null, B] gives shortcuts[0][name], shortcuts[0][path_id],
        /// shortcuts[1][name] and shortcuts[1][path_id].
        /// </summary>
        private static void AddShortcutsToParams(ICollection<ProjectExternalLinks.Shortcut> shortcuts, List<string> prms) {
            if (shortcuts == null) return;

            int idx = 0;
            foreach (var shortcut in shortcuts) {
                if (shortcut != null) {
                    prms.Add($"shortcuts[{idx}][name]"); prms.Add(shortcut.name);
                    prms.Add($"shortcuts[{idx}][path_id]"); prms.Add(shortcut.path_id);
                    idx++;
                }
            }
        }
        /// <summary>
        /// Sends "action" set to op along with the project id and shortcut pairs. It checks the
        /// DEFAULT right rather than a Params right, and rejects a null or empty collection with
        /// "no shortcuts". A collection holding only nulls passes that check but sends no shortcut
        /// pairs.
        /// </summary>
        private void RequestChangeShortcutCurrentProject(ICollection<ProjectExternalLinks.Shortcut> shortcuts, string op, Action<ResultInfo> answer) {
            Action<ResultInfo> doAnswer = (_resInfo) => { if (answer != null) answer(_resInfo); };

            MainThreadActions.Add(() => {
                var prj = UserInfo.Project;
                if (!IsProjectOk(prj, out var resultInfo)) {
                    doAnswer(resultInfo);
                    return;
                }

                if (!prj.IsEnable(Marker.OP.DEFAULT, true)) {
                    doAnswer(new ResultInfo(Result.Forbidden));
                    return;
                }
                if (shortcuts == null || shortcuts.Count == 0) {
                    doAnswer(new ResultInfo(Result.BadData, "no shortcuts"));
                    return;
                }

                var (projectUUID, getProjectIdResultInfo) = GetProjectId(prj);
                if (getProjectIdResultInfo.IsOk == false) {
                    doAnswer(getProjectIdResultInfo);
                    return;
                }

                var prms = new List<string> {
                    Web.PROJECT_ID_TAG, projectUUID,
                    "action", op
                };
                AddShortcutsToParams(shortcuts, prms);

                Web.RequestTry(@params.ProjectChangeShortcutsMethod, (resInfo, response, CompletedSynchronously) => {
                    MainThreadActions.Add(() => {
                        if (resInfo.IsOk) {
                            // Link data is null here, so the subclass hook changes only the
                            // shortcuts taken from the response.
                            updateExternalLinks(prj, response, null);
                        }
                        doAnswer(resInfo);
                    });
                }, prms.ToArray());
            });
        }
        /// <summary>
        /// Adds shortcuts through the shared change flow with op "add".
        /// </summary>
        public void RequestAddShortcutCurrentProject(ICollection<ProjectExternalLinks.Shortcut> shortcut, Action<ResultInfo> answer) {
            RequestChangeShortcutCurrentProject(shortcut, "add", answer);
        }
        /// <summary>
        /// Bridges the callback flow to a Task: the task completes with whatever ResultInfo the
        /// flow's single answer call delivers.
        /// </summary>
        public Task<ResultInfo> RequestRemoveShortcutCurrentProjectAsync(ICollection<ProjectExternalLinks.Shortcut> shortcuts) {
            var result = new TaskCompletionSource<ResultInfo>();
            RequestRemoveShortcutCurrentProject(shortcuts, resInfo => result.SetResult(resInfo));
            return result.Task;
        }
        /// <summary>
        /// Removes shortcuts through the shared change flow with op "remove".
        /// </summary>
        public void RequestRemoveShortcutCurrentProject(ICollection<ProjectExternalLinks.Shortcut> shortcut, Action<ResultInfo> answer) {
            RequestChangeShortcutCurrentProject(shortcut, "remove", answer);
        }

        /// <summary>
        /// Refreshes only when the provider has a refresh endpoint and the token response holds an
        /// "expired" value that parses as a date later than the current UTC time. Otherwise, for
        /// example when "expired" is absent or does not parse, it clears Token and answers
        /// bad_token. requestToken calls it when the server returns the same token the caller just
        /// had rejected.
        /// </summary>
        protected void TryRefreshToken(
            string[] requestTokenParams,
            JsonData response,
            Action<ResultInfo, string, string> answer) {
            if (@params.TokenRefreshMethod != Web.Methods.none
                && response?.TryGetValue("expired", out string expiredValue) == true
                && DateTime.TryParse(expiredValue, out DateTime expiredDate)
                && expiredDate > DateTime.UtcNow) {
                //token is exist but not valid

                bool muteTokenErrorMessage = false;
                var args = new Web.SendRequestAsyncArgs(true) { muteErrorMessage = muteTokenErrorMessage };
                Web.RequestTry(@params.TokenRefreshMethod, args,
                    (resInfo, response, CompletedSynchronously) => {
                        if (resInfo.IsOk) {
                            // A missing field leaves its variable null, so answer may get a null
                            // token alongside an Ok result.
                            response.TryGetValue("token", out string upd_token);
                            response.TryGetValue("login", out string upd_login);
                            Token = upd_token;
                            answer(resInfo, upd_token, upd_login);
                        } else {
                            Log.Write($"Error refreshing token: {resInfo}");
                            Token = null;
                            answer(new ResultInfo(Result.bad_token, "token invalid"), null, null);
                        }
                    }, requestTokenParams);
            } else {
                Token = null;
                answer(new ResultInfo(Result.bad_token, "token invalid"), null, null);
            }
        }

        /// <summary>
        /// Same decision as TryRefreshToken, awaited. On a failed refresh the result is disposed
        /// and control falls through to the shared bad_token return. It opens its own
        /// "RequestTokenRefresh" context, not one linked to the caller's context.
        /// </summary>
        protected async Task<(ResultInfo resInfo, string upd_token, string upd_login)>
        TryRefreshTokenAsync(
            string[] requestTokenParams,
            System.Text.Json.JsonElement response) {
            if (@params.TokenRefreshMethod != Web.Methods.none
                && response.TryGetValue("expired", out string expiredValue)
                && DateTime.TryParse(expiredValue, out DateTime expiredDate)
                && expiredDate > DateTime.UtcNow) {
                //token is exist but not valid

                bool muteTokenErrorMessage = false;
                var args = new Web.SendRequestAsyncArgs(true) { muteErrorMessage = muteTokenErrorMessage };

                var ctx = AppOp.ResourceGuard.App.NewContext("RequestTokenRefresh");
                // ConfigureAwait(false) means the rest of the method, including the Token update,
                // may run off the calling thread.
                var (resInfo, result) = await Web.RequestTryAsync(ctx, @params.TokenRefreshMethod, args, requestTokenParams).ConfigureAwait(false);
                if (resInfo.IsOk) {
                    result.Data.TryGetValue("token", out string upd_token);
                    result.Data.TryGetValue("login", out string upd_login);
                    Token = upd_token;
                    return (resInfo, upd_token, upd_login);
                } else {
                    Log.Write($"Error refreshing token: {resInfo}");
                    result?.Dispose();
                }
            }
            Token = null;
            return (new ResultInfo(Result.bad_token, "token invalid"), null, null);
        }
        /// <summary>
        /// Always fetches in normal mode and drops the login value from the answer.
        /// </summary>
        protected void requestToken(string[] requestTokenParams, string prev_token, Action<ResultInfo, string> answer) {
            requestToken(requestTokenParams, prev_token, (ri, token, tokenLogin) => answer(ri, token), false);
        }
        /// <summary>
        /// Without onlyCheck and without prev_token, a cached Token is returned at once with a null
        /// login. A non-empty prev_token forces a server fetch. onlyCheck always fetches, mutes
        /// error messages and keeps Token on failure, although a successful fetch still replaces
        /// Token.
        /// </summary>
        protected void requestToken(string[] requestTokenParams, string prev_token, Action<ResultInfo, string, string> answer, bool onlyCheck = false) {
            string token = null, tokenLogin = null;
            if (!onlyCheck) {
                token = Token;
                if (!string.IsNullOrEmpty(prev_token)) token = null;//try reget from server
            }
            if (token != null) {
                //try get from cache
                answer(ResultInfo.Ok, token, null);
                return;
            }
            var additional = new Web.SendRequestAsyncArgs(true) { muteErrorMessage = onlyCheck };
            Web.RequestTry(@params.TokenInfoMethods, additional,
                (resInfo, response, CompletedSynchronously) => {
                    if (resInfo.IsOk) {
                        response.TryGetValue("token", out token);
                        response.TryGetValue("login", out tokenLogin);
                        // The server returned the token the caller says was rejected, so a refresh
                        // is tried; TryRefreshToken then delivers the answer, hence the early
                        // return.
                        if (string.Equals(token, prev_token)) {
                            TryRefreshToken(requestTokenParams, response, answer);
                            return;
                        } else {
                            Token = token;
                        }
                    } else {
                        if (!onlyCheck) Token = null;
                    }
                    answer(resInfo, token, tokenLogin);
                }, requestTokenParams);
        }
        /// <summary>
        /// Async counterpart of requestToken with the same cache, onlyCheck and prev_token rules.
        /// When parent_ctx is given, its cancellation token is linked with the new context's, so
        /// cancelling either cancels the fetch.
        /// </summary>
        protected async Task<(ResultInfo resInfo, string token, string tokenLogin)> RequestTokenAsync(string[] requestTokenParams, string prev_token, bool onlyCheck = false, Context? parent_ctx = null) {
            string token = null, tokenLogin = null;
            if (!onlyCheck) {
                token = Token;
                if (!string.IsNullOrEmpty(prev_token)) token = null;//try reget from server
            }
            if (token != null) {
                //try get from cache
                return (ResultInfo.Ok, token, null);
            }

            var additional = new Web.SendRequestAsyncArgs(true) { muteErrorMessage = onlyCheck };

            var ctx = AppOp.ResourceGuard.App.NewContext("RequestToken");
            // Disposed when the method exits, after the awaited request has finished using the
            // linked token.
            using var linked = parent_ctx.HasValue
                ? CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken, parent_ctx.Value.CancellationToken)
                : null;

            Web.ResultJson resultJson;
            ResultInfo resInfo;
            try {
                if (linked is not null)
                    ctx.CancellationToken = linked.Token;

                var (resInfo0, result) = await Web.RequestTryAsync(ctx, @params.TokenInfoMethods, additional, requestTokenParams).ConfigureAwait(false);

                resInfo = resInfo0;
                resultJson = result;
                if (resInfo.IsOk) {
                    resultJson.Data.TryGetValue("token", out token);
                    resultJson.Data.TryGetValue("login", out tokenLogin);
                    // The refresh reads resultJson.Data, so the result is disposed only after the
                    // refresh has returned.
                    if (string.Equals(token, prev_token)) {
                        var res = await TryRefreshTokenAsync(requestTokenParams, resultJson.Data).ConfigureAwait(false);

                        resultJson?.Dispose();
                        return res;
                    } else {
                        Token = token;
                    }
                } else {
                    if (!onlyCheck) Token = null;
                }
                // On a failed request the result may be null, hence ?. before Dispose.
                resultJson?.Dispose();
                return (resInfo, token, tokenLogin);
            } finally { }
        }

        /// <summary>
        /// Unlike IsProjectOk, a null project passes; only a disposed or local project is rejected,
        /// so API calls not tied to a project can pass null.
        /// </summary>
        protected static ResultInfo checkProjectNullOrValid(Project project) {
            if (project != null) {
                if (project.IsDisposed) {
                    return new ResultInfo(Result.BadData, "Project disposed");
                } else if (project.IsLocal) {
                    return new ResultInfo(Result.BadData, "Not cloud project");
                }
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Rejects null, disposed and local projects in that order, each with BadData and a reason.
        /// </summary>
        internal static bool IsProjectOk(Project project, out ResultInfo resultInfo) {
            if (project == null) {
                resultInfo = new ResultInfo(Result.BadData, "Project == null");
                return false;
            } else if (project.IsDisposed) {
                resultInfo = new ResultInfo(Result.BadData, "Project disposed");
                return false;
            } else if (project.IsLocal) {
                resultInfo = new ResultInfo(Result.BadData, "Not cloud project");
                return false;
            }
            resultInfo = ResultInfo.Ok;
            return true;
        }
        public static bool IsProjectOk(Project project) {
            return IsProjectOk(project, out var _);
        }

        protected string[] CreateTokenParams(string hostName) {
            if (IsHostNameRequired && !string.IsNullOrEmpty(hostName)) return new string[] { RESOURCE_IDENTIFIER, IsResourceIdentifierUrl ? ResourceIdentifier(hostName) : hostName };
            return new string[0];
        }
        /// <summary>
        /// Checks run in order: project null or valid, last connection state, scheme removal from
        /// the host (logged), then the login check unless cookie mode is on. Each attempt gets a
        /// token, rechecks the project, builds headers, lets makeArgs fill in the request and sends
        /// it. answer receives the body on success or null with an error result.
        /// </summary>
        protected void requestApi(string hostName, Project project, Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs, Action<ResultInfo, string> answer) {
            ResultInfo resInfo = checkProjectNullOrValid(project);
            if (!resInfo.IsOk) {
                answer(resInfo, null);
                return;
            }
            if (!Web.LastConnected) {
                answer(new ResultInfo(Result.ebadConnection), null);
                return;
            }
            if (hostName?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true) {
                Log.Write("Expected hostName w/o schema");
                hostName = hostName.Substring("https://".Length);
            }

            if (!dbgTokenAsCookie) {
                ResultInfo infoLogin = checkLogin(hostName);
                if (!infoLogin.IsOk) {
                    answer(infoLogin, null);
                    return;
                }
            }
            var requestTokenParams = CreateTokenParams(hostName);
            // In this callback version the 429 counter is shared by every retry of one call. 401
            // retries are limited too, as in RequestApiAsync.
            int retryCounter = 0, refreshTokenRetryCounter = 0;
            // Declared null first so the lambda can call itself for retries.
            Action<string> request = null;
            request = (prev_token) => {
                // prev_token is null on the first attempt and after 429, so a cached token is
                // reused; after a 401 the rejected token is passed so a fresh one is fetched.
                requestToken(requestTokenParams, prev_token, (resInfo, token) => {
                    if (!resInfo.IsOk) {
                        answer(resInfo, null);
                        return;
                    }
                    if (project != null && project.IsDisposed) {
                        answer(new ResultInfo(Result.False, "Project disposed"), null);
                        return;
                    }
                    // Fresh metadata on each attempt, so headers from a previous try do not pile
                    // up.
                    var args = new Web.SendRequestAsyncArgs() { metadata = new NameValueCollection() };
                    if (dbgTokenAsCookie) {
                        args.metadata.Add("cookie", token);
                    } else {
                        args.metadata.Add("Authorization", $"Bearer {token}");
                    }
                    // makeArgs gets args with the auth header already set and must return args
                    // whose metadata is non-null, because the Accept header is added afterwards.
                    args = makeArgs(args);
                    if (!string.IsNullOrEmpty(@params.AcceptHeaderValue)) {
                        args.metadata.Add("Accept", @params.AcceptHeaderValue);
                    }

                    // A body without a declared type is sent as JSON.
                    if (args.contentString != null && args.contentType == null) args.contentType = "application/json";

                    var sw = Stopwatch.StartNew();
                    Web.SendRequestInvoke(args, (ex, wrap, asSync) => {
                        var elapsed = sw.ElapsedMilliseconds;
                        // The project may have been disposed while the request was in flight, so
                        // the response is dropped then.
                        if (project != null && project.IsDisposed) {
                            answer(new ResultInfo(Result.False, "Project disposed"), null);
                            return;
                        }
                        if (ex != null) {
                            // The post-increment allows retries while the counter is 0 and 1, so a
                            // call makes at most three sends for repeated 401s before the error is
                            // reported.
                            if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.Unauthorized
                                && refreshTokenRetryCounter++ < RefreshTokenRetryLimit) {
                                Log.Write($"{@params.externalServiceName}.ReTry : {args.requestString} {elapsed}ms");
                                request(token);
                            } else if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == (HttpStatusCode)429
                                && retryCounter++ < RetryLimit) {
                                var seconds = Web.GetRetryTimeout(retryCounter).TotalSeconds;
                                Log.Write($"{@params.externalServiceName}.ReTry (429) : {args.requestString} after {seconds}s");
                                MainThreadActions.Add(seconds, () => request(null));
                            } else if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.NotModified) {
                                Log.Write($"{@params.externalServiceName}.NotModified : {args.requestString} {elapsed}ms");
                                answer(new ResultInfo(Result.NotModified), null);
                            } else {
                                // Other failures are converted by ProcessAsyncExceptionInfo;
                                // logging honors the mute flag set by makeArgs.
                                var resInfoError = RevisionControl.ProcessAsyncExceptionInfo(ex);
                                if (!args.muteErrorMessage) Log.Write($"{@params.externalServiceName}.Error : {args.requestString} {resInfoError} {elapsed}ms");
                                answer(resInfoError, null);
                            }
                        } else {
                            // An HTML body on success is reported as Result.False with the HTML as
                            // its info, so callers expecting data do not receive it as a body.
                            if (wrap.ResponseType == "text/html") {
                                answer(new ResultInfo(Result.False, wrap.Response), null);
                            } else answer(ResultInfo.Ok, wrap.Response);
                        }
                    });
                });
            };
            // First attempt; the retry counters above are shared by every attempt of this call.
            request(null);
        }
        /// <summary>
        /// Awaitable version of requestApi with the same checks, headers and retry limits. ctx is
        /// only passed to RequestTokenAsync for cancellation linking; the send itself does not take
        /// it.
        /// </summary>
        protected async Task<(ResultInfo resInfo, string wrapResponse)>
        RequestApiAsync(
            string hostName,
            Project project,
            Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs,
            Context? ctx = null) {

            ResultInfo resInfo = checkProjectNullOrValid(project);
            if (!resInfo.IsOk) {
                return (resInfo, null);
            }
            if (!Web.LastConnected) {
                return (new ResultInfo(Result.ebadConnection), null);
            }
            // ?? false treats a null host as not having a scheme.
            if (hostName?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ?? false) {
                Log.Write("Expected hostName w/o schema");
                hostName = hostName.Substring("https://".Length);
            }

            if (!dbgTokenAsCookie) {
                ResultInfo infoLogin = checkLogin(hostName);
                if (!infoLogin.IsOk) {
                    return (infoLogin, null);
                }
            }
            var requestTokenParams = CreateTokenParams(hostName);
            int retryCounter = 0, refreshTokenRetryCounter = 0;
            // Local function so retries can recurse while sharing the two counters captured from
            // the enclosing method.
            async Task<(ResultInfo, string)> request(string prev_token) {
                var (resInfo, token, _) = await RequestTokenAsync(requestTokenParams, prev_token, false, ctx).ConfigureAwait(false);
                if (!resInfo.IsOk) {
                    return (resInfo, null);
                }
                if (project != null && project.IsDisposed) {
                    return (new ResultInfo(Result.False, "Project disposed"), null);
                }
                var args = new Web.SendRequestAsyncArgs() { metadata = new NameValueCollection() };
                if (dbgTokenAsCookie) {
                    args.metadata.Add("cookie", token);
                } else {
                    args.metadata.Add("Authorization", $"Bearer {token}");
                }
                args = makeArgs(args);
                if (!string.IsNullOrEmpty(@params.AcceptHeaderValue)) {
                    args.metadata.Add("Accept", @params.AcceptHeaderValue);
                }
                if (args.contentString != null && args.contentType == null) args.contentType = "application/json";

                var sw = Stopwatch.StartNew();
                var (ex, wrap) = await Web.SendRequestInvokeAsync(args).ConfigureAwait(false);
                {
                    var elapsed = sw.ElapsedMilliseconds;
                    if (project != null && project.IsDisposed) {
                        return (new ResultInfo(Result.False, "Project disposed"), null);
                    }
                    if (ex != null) {
                        if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.Unauthorized
                            && refreshTokenRetryCounter++ < RefreshTokenRetryLimit)
                        {
                            Log.Write($"{@params.externalServiceName}.ReTry : {args.requestString} {elapsed}ms");
                            // Retries with the rejected token, forcing a fresh token fetch.
                            return await request(token).ConfigureAwait(false);
                        } else if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == (HttpStatusCode)429) {
                            if (retryCounter++ < RetryLimit) {
                                var seconds = Web.GetRetryTimeout(retryCounter).TotalSeconds;
                                Log.Write($"{@params.externalServiceName}.ReTry (429) : {args.requestString} after {seconds}s");
                                // Waits with Task.Delay here instead of queuing through
                                // MainThreadActions as the callback version does.
                                await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
                                return await request(null).ConfigureAwait(false);
                            }
                        } else if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.NotModified) {
                            Log.Write($"{@params.externalServiceName}.NotModified : {args.requestString} {elapsed}ms");
                            return (new ResultInfo(Result.NotModified), null);
                        }
                        // Reached for all failures not handled above, including 429 after the
                        // retry limit.
                        var resInfoError = RevisionControl.ProcessAsyncExceptionInfo(ex);
                        if (!args.muteErrorMessage) Log.Write($"{@params.externalServiceName}.Error : {args.requestString} {resInfoError} {elapsed}ms");
                        return (resInfoError, null);
                    } else {
                        if (wrap.ResponseType == "text/html") {
                            return (new ResultInfo(Result.False, wrap.Response), null);
                        }
                        return (ResultInfo.Ok, wrap.Response);
                    }
                }
            };
            return await request(null).ConfigureAwait(false);
        }

        /// <summary>
        /// True only for a lost connection, cancel, forbidden or logged out; any other result,
        /// timeout included, gives false.
        /// </summary>
        public static bool useCache(ResultInfo resInfo) {
            return (resInfo.res == Result.ebadConnection
                || resInfo.res == Result.Cancel
                || resInfo.res == Result.Forbidden
                || resInfo.res == Result.LoggedOut);
        }

        /// <summary>
        /// The base throws; each provider that supports downloads overrides it.
        /// </summary>
        public virtual void RequestLinkDownload(Project project, Marker.CDELink link, Action<Project, ResultInfo, string/*cache_path*/, string /*final_url*/, IVersionInfo, Project.CDEsCache.FileExt> answer, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.cde, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The base throws; providers override it to download their MAO files.
        /// </summary>
        public virtual Task<ResultInfo> DownloadFilesMAOAsync(Context ctx, IProgressReporter pr, Project project) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Inside one commit transaction of the project's cache, each folder and file id is looked
        /// up in its table, then the row's mao flag is set and updated, or a new row is inserted.
        /// An invalid project does nothing. updateRec runs for new folder rows only, but for every
        /// file row, new or existing, and gets the raw id's ToString.
        /// </summary>
        public static void SetMAO<TFolder, TFile, TId>(
            Project project,
            IEnumerable<TId> folders,
            IEnumerable<TId> files,
            bool value,
            Func<TId, string> folderIdCustomizer = null,
            Func<TId, string> fileIdCustomizer = null,
            Action<TFolder, TFile, string> updateRec = null)
            where TFolder : Project.CDEsCache.boxFolderInfo, new()
            where TFile : Project.CDEsCache.boxFileInfo, new()
        {
            if (!IsProjectOk(project)) return;

            var cdesCache = project.cdesCache;
            cdesCache.try_transaction_commit(dbc => {
                if (folders != null) {
                    foreach (var folder in folders) {
                        // The customizer's result is used when it is non-null; otherwise the id's
                        // ToString is the key.
                        var folderId = folderIdCustomizer?.Invoke(folder) ?? folder.ToString();
                        TFolder row = dbc.Table<TFolder>().Where(row => row.folder_id == folderId).FirstOrDefault();
                        if (row != null) {
                            row.mao = value;
                            dbc.Update(row);
                        } else {
                            row = new TFolder {
                                folder_id = folderId,
                                mao = value,
                            };
                            // Folder rows pass the default TFile, so updateRec must allow a null
                            // file.
                            updateRec?.Invoke(row, default, folder.ToString());
                            dbc.Insert(row);
                        }
                    }
                }
                if (files != null) {
                    foreach (var file in files) {
                        var fileId = fileIdCustomizer?.Invoke(file) ?? file.ToString();
                        TFile row = dbc.Table<TFile>().Where(row => row.file_id == fileId).FirstOrDefault();
                        if (row != null) {
                            row.mao = value;
                            updateRec?.Invoke(default, row, file.ToString());
                            dbc.Update(row);
                        } else {
                            row = new TFile {
                                file_id = fileId,
                                mao = value,
                            };
                            updateRec?.Invoke(default, row, file.ToString());
                            dbc.Insert(row);
                        }
                    }
                }
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Reads inside a rollback transaction, so nothing is written. The folder id goes through
        /// the same kind of customizer as SetMAO; an invalid project or missing row gives false.
        /// </summary>
        internal static bool IsFolderMAO<TFolder>(Project project, string folder_id, Func<string, string> folderIdCustomizer = null)
            where TFolder : Project.CDEsCache.boxFolderInfo, new()
        {
            bool mao = false;
            if (IsProjectOk(project)) {
                var cdesCache = project.cdesCache;
                cdesCache.try_transaction_rollback(dbc => {
                    var id = folderIdCustomizer?.Invoke(folder_id) ?? folder_id;

                    var f = dbc.Table<TFolder>().Where(row => row.folder_id == id).FirstOrDefault();
                    if (f != null) {
                        mao = (bool)f.mao;
                    }
                    return ResultInfo.Ok;
                });
            }
            return mao;
        }
        /// <summary>
        /// Same lookup as IsFolderMAO but without a customizer, so file_id must already be in the
        /// form stored in the table.
        /// </summary>
        internal static bool IsFileMAO<TFile>(Project project, string file_id)
            where TFile : Project.CDEsCache.boxFileInfo, new()
        {
            bool mao = false;
            if (IsProjectOk(project)) {
                var cdesCache = project.cdesCache;
                cdesCache.try_transaction_rollback(dbc => {
                    var f = dbc.Table<TFile>().Where(row => row.file_id == file_id).FirstOrDefault();
                    if (f != null) {
                        mao = (bool)f.mao;
                    }
                    return ResultInfo.Ok;
                });
            }
            return mao;
        }

        /// <summary>
        /// True for forbidden, changed current project and timeout results.
        /// </summary>
        protected static bool IsSkipCleanMAO(ResultInfo resInfo) {
            return resInfo.res == Result.Forbidden || resInfo.res == Result.cur_project_changed || resInfo.res == Result.timeout;
        }

        /// <summary>
        /// File id "123" with version "4" gives "123_4".
        /// </summary>
        public static string GetCachedFileName(string file_id, string file_version_id) => file_id + "_" + file_version_id;

        /// <summary>
        /// The same separator GetCachedFileName joins with.
        /// </summary>
        protected const string FileSeparator = "_";

        /// <summary>
        /// Version details that RequestLinkDownload hands to its answer.
        /// </summary>
        public interface IVersionInfo {
            int ID { get; }
            string VersionLabel { get; }
            string Url { get; }
            User User { get; }
        }

        /// <summary>
        /// Getter-only virtual properties that return null in this base; subclasses override them
        /// with real values.
        /// </summary>
        public class User {
            public virtual string type { get; }
            public virtual string id { get; }
            public virtual string name { get; }
            public virtual string login { get; }
        }

        /// <summary>
        /// Only a name is needed, which GetCachedMaoFilesSuitableForFts uses to filter by
        /// extension.
        /// </summary>
        public interface ICDEItem {
            string name { get; set; }
        }

        /// <summary>
        /// Collects the file ids of the project's sheets that have a body and come from this
        /// provider, shortening asite ids with GetShortId so they match cache rows. It then loads
        /// all cached file rows in a rollback transaction and deserializes each row with a body and
        /// a matching id, using BodyDeserializer or Json.NET. An invalid project gives null.
        /// </summary>
        internal IReadOnlyList<TFile> GetCachedMaoFilesSuitableForFts<TFile, TFileInfo>(
            Project project,
            Func<string, TFile> BodyDeserializer = null)
            where TFile : CDEBase.ICDEItem where TFileInfo : Project.CDEsCache.ICDEFileInfo, new() {
            if (!IsProjectOk(project)) return null;

            var docsMaoFilesInfo = new HashSet<string>();
            var maoSheets = project.GetListSheets(true);
            foreach (var sheet in maoSheets) {
                if (sheet.Body != null && sheet.CdeProvider == @params.ProviderName) {
                    docsMaoFilesInfo.Add(sheet.CdeProvider == "asite" ? ralveto.CDE.Asite.GetShortId(sheet.CdeFileId) : sheet.CdeFileId);
                }
            }

            var cdesCache = project.cdesCache;
            var maoFilesItems = new List<TFile>();
            List<TFileInfo> boxFileInfos = null;
            cdesCache.try_transaction_rollback(dbc => {
                boxFileInfos = dbc.Table<TFileInfo>().ToList();
                return ResultInfo.Ok;
            });

            // EndsWith without a comparison argument is case-sensitive, so a name ending in ".PDF"
            // is left out.
            bool IsSuitableCdeFile(TFile file) =>
                file.name.EndsWith(".pdf") || file.name.EndsWith(".dwfx");

            // Null here means the transaction callback did not run, so an empty list is returned
            // instead of null.
            if (boxFileInfos == null) return Array.Empty<TFile>();

            foreach (var boxFileInfo in boxFileInfos) {
                // Rows with an empty body are skipped, since there is nothing to deserialize.
                if (!string.IsNullOrEmpty(boxFileInfo.body) && docsMaoFilesInfo.Contains(boxFileInfo.file_id)) {
                    TFile file;
                    if (BodyDeserializer != null) {
                        file = BodyDeserializer(boxFileInfo.body);
                    } else {
                        file = JsonConvert.DeserializeObject<TFile>(boxFileInfo.body);
                    }
                    if (IsSuitableCdeFile(file)) maoFilesItems.Add(file);
                }
            }

            return maoFilesItems;
        }
    }
}
