/*
 * Links the current project to Procore and mirrors Procore documents into the project's local
 * cache. Static request methods put their work on the main-thread queue, check login and project
 * rights, then call either server-side Web methods or the Procore REST API with a bearer token,
 * and report through callbacks. Folder and file descriptions are stored as JSON bodies in the
 * project's SQLite cache, keyed by company, project and item id, and are read back when the
 * network, login or access fails. Downloaded versions live in a cache subfolder. Per-folder and
 * per-file MAO flags choose what TaskDownloadFilesMAO fetches in bulk, and GC deletes cached rows
 * and files that nothing still needs.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;

using ralveto;
using vim;
using LitJson;
using AppOp = vim.AppOp;

namespace amazon.lib
{
    /// <summary>
    /// All state is static, so every caller shares it: login status, user name, the bearer token,
    /// and the lazily resolved base URL and API version.
    /// </summary>
    public class Procore
    {
        /// <summary>
        /// The same string is used as the link provider name, as the cache subfolder for downloaded
        /// files, as the service id when the connection is deleted, and as the provider in
        /// ProcoreInstance's parameters.
        /// </summary>
        public const string ExternalServiceName = "procore";

        public static readonly long? ProjectRootFolderId = null;

        private static string _URL;
        /// <summary>
        /// Bearer token shared by every API call. requestToken fills it. setLogged and the attach,
        /// change and detach callbacks set it to null, so the next call fetches a new token.
        /// </summary>
        private static string Token;
        /// <summary>
        /// Base address for every REST URL built in this class. Each URL is this value followed
        /// directly by ApiVersion, so the value keeps its trailing slash.
        /// </summary>
        public static string URL
        {
            get
            {
                if (_URL == null)
                {
                    // The settings mode is read only on the first access. The chosen address is
                    // then cached for the process lifetime, so a later mode change has no effect.
                    var mode = ralveto.Utils.GlobalConfig.GetSettingsMode();
                    switch (mode)
                    {
                        case ralveto.Utils.GlobalConfig.Mode.Sandbox:
                            _URL = "https://sandbox.procore.com/";
                            break;
                        default:
                            _URL = "https://api.procore.com/";
                            break;
                    }
                }
                return _URL;
            }
        }

        private static string _apiVer;
        /// <summary>
        /// Path segment placed between URL and the resource name, for example URL + ApiVersion +
        /// "/files/5". It is taken from settings once, and a null or empty setting falls back to
        /// the v1.0 REST path.
        /// </summary>
        private static string ApiVersion
        {
            get
            {
                if (_apiVer == null)
                {
                    _apiVer = ralveto.Utils.GlobalConfig.SettingsInstance.ProcoreApiVer;
                    if ((_apiVer == null) || (_apiVer.Length == 0))
                        _apiVer = "rest/v1.0";
                }
                return _apiVer;
            }
        }

        /// <summary>
        /// Changed only through setLogged. checkLogin reads it to gate the company, project and
        /// REST requests.
        /// </summary>
        public static bool IsLoggedIn { get; private set; }

        public static event Action OnLoggedIn;
        public static event Action OnLoggedOut;

        public static string UserName { get; set; }
        public static string UserLogin { get; set; }

        /// <summary>
        /// Records a login-state change and raises the matching event. Name and login are stored
        /// only when the state actually flips.
        /// </summary>
        internal static void setLogged(bool In, string name, string login)
        {
            // If the state is the same, the method returns before anything changes. Events
            // therefore fire once per change, and a repeated call neither overwrites UserName and
            // UserLogin nor clears the token.
            if (IsLoggedIn == In)
                return;

            IsLoggedIn = In;
            UserName = name;
            UserLogin = login;
            // Exceptions thrown by event handlers are logged and swallowed, so the token reset
            // below still runs whatever a subscriber does.
            try
            {
                if (IsLoggedIn)
                {
                    if (OnLoggedIn != null)
                        OnLoggedIn();
                }
                else
                {
                    if (OnLoggedOut != null)
                        OnLoggedOut();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }

            // A token from before the state change is dropped, so requestToken has to ask the
            // server again on the next API call.
            Token = null;
        }

        public static string LoggedInUrl()
        {
            // Delegates to the CDEBase-derived singleton, which holds the generic login logic for
            // external services.
            return ProcoreInstance.Instance.LoggedInUrl();
        }

        /// <summary>
        /// Does not touch IsLoggedIn. It asks the account manager, on the main thread, to delete
        /// the stored Procore connection and passes that result to answer.
        /// </summary>
        public static void RequestLoggedOut(Action<ResultInfo> answer)
        {
            MainThreadActions.Add(() => {
                amazon.lib.AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer);
            });
        }

        /// <summary>
        /// Gate used before every Procore call. It returns Ok only while setLogged has marked the
        /// session as logged in.
        /// </summary>
        private static ResultInfo checkLogin()
        {
            if (IsLoggedIn)
                return ResultInfo.Ok;
            return new ResultInfo(Result.NotLoggedIn, "LoggedOut Procore");
        }

        /// <summary>
        /// Company entry from the companies response. The JSON constructor leaves Id at 0 and Name
        /// at null when the object is null or a field cannot be read, and callers pass such a value
        /// on unchanged.
        /// </summary>
        public struct Company
        {
            public long Id { get; private set; }
            public string Name { get; private set; }
            public Company(long id, string name) { Id = id; Name = name; }
            public Company(LitJson.JsonData json)
            {
                Id = 0;
                Name = null;
                if (json != null)
                {
                    long l;
                    string s = null;
                    if (json.TryGetValue("id", out l))
                        Id = l;
                    if (json.TryGetValue("name", out s))
                        Name = s;
                }
            }
        }

        /// <summary>
        /// Lists the user's companies. The login check and the result handling both run on the main
        /// thread. When not logged in, answer gets the NotLoggedIn result and an empty list, and no
        /// request is sent.
        /// </summary>
        public static void RequestCompanies(Action<ResultInfo, List<Company>> answer)
        {
            MainThreadActions.Add(() => {
                ResultInfo resInfocheckLogin = checkLogin();
                if(!resInfocheckLogin.IsOk)
                {
                    answer?.Invoke(resInfocheckLogin, new List<Company>());
                    return;
                }
                Web.Methods method = Web.Methods.procoreCompanies;
                Web.RequestTry(method, (ResultInfo resInfo, LitJson.JsonData response, bool CompletedSynchronously) => {
                    // The Web callback may arrive on any thread, so the parsing and the answer are
                    // posted back to the main thread. A null answer skips the work, but the
                    // request is still sent.
                    if (answer != null)
                        MainThreadActions.Add(() => {
                            var result = new List<Company>();
                            LitJson.JsonData json = null;
                            // resInfo.IsOk is tested first, so the response is read only on
                            // success. A failure, or a response without an "entities" array,
                            // yields an empty list together with the original resInfo.
                            if (resInfo.IsOk && response.TryGetValue("entities", out json) && json.IsArray)
                            {
                                foreach (var item in json)
                                {
                                    result.Add(new Company(item as LitJson.JsonData));
                                }
                            }
                            answer(resInfo, result);
                        });
                });
            });

        }

        /// <summary>
        /// Same shape and parsing rules as Company. Id 0 means the id field was missing or
        /// unreadable.
        /// </summary>
        public struct Project
        {
            public long Id { get; private set; }
            public string Name { get; private set; }

            public Project(long id, string name) { Id = id; Name = name; }
            public Project(LitJson.JsonData json)
            {
                Id = 0;
                Name = null;
                if (json != null)
                {
                    long l;
                    string s = null;
                    if (json.TryGetValue("id", out l))
                        Id = l;
                    if (json.TryGetValue("name", out s))
                        Name = s;
                }
            }

        }
        /// <summary>
        /// Lists the projects of one company, with optional paging. page is validated only when
        /// given. Without it, elementsPerPage is ignored and no paging arguments are sent.
        /// </summary>
        public static void RequestProjects(Company company, Action<ResultInfo, List<Project>> answer, int? page = null, int elementsPerPage = 0)
        {

            MainThreadActions.Add(() => {

                ResultInfo resInfocheckLogin = checkLogin();
                if (!resInfocheckLogin.IsOk)
                {
                    answer?.Invoke(resInfocheckLogin, new List<Project>());
                    return;
                }

                // Web arguments are a flat name/value list. Example: company 12, page 2, 50 per
                // page gives PROJECT_ID_TAG, "12", "page", "2", "perPage", "50".
                List<string> args = new List<string>() { Web.PROJECT_ID_TAG, company.Id.ToString() };
                if (page != null)
                {
                    // Page 0 is accepted, a negative page is rejected, and any page also needs a
                    // positive page size. Both errors answer with BadArgument and an empty list,
                    // without a request.
                    if (page < 0)
                    {
                        answer?.Invoke(new ResultInfo(Result.BadArgument, "page must not be negative"), new List<Project>());
                        return;
                    }

                    if (elementsPerPage <= 0)
                    {
                        answer?.Invoke(new ResultInfo(Result.BadArgument, "elementsPerPage must be positive"), new List<Project>());
                        return;
                    }

                    args.AddPairs(("page", page.Value.ToString()), ("perPage", elementsPerPage.ToString()));
                }

                Web.Methods method = Web.Methods.procoreProjects;
                Web.RequestTry(method, (ResultInfo resInfo, LitJson.JsonData response, bool CompletedSynchronously) => {
                    if (answer != null)
                        MainThreadActions.Add(() => {
                            var result = new List<Project>();
                            LitJson.JsonData json = null;
                            // A failure, or a body without an "entities" array, gives an empty
                            // list. The caller must check resInfo to tell that apart from a
                            // company with no projects.
                            if (resInfo.IsOk && response.TryGetValue("entities", out json) && json.IsArray)
                            {
                                foreach (var item in json)
                                {
                                    result.Add(new Project(item as LitJson.JsonData));
                                }
                            }
                            answer(resInfo, result);
                        });
                }, args.ToArray());
            });
        }

        /// <summary>
        /// Which Procore features a project link enables. Attach and change turn it into two 0/1
        /// connection settings.
        /// </summary>
        public enum EnableConnectionsEnum
        {
            CoordinationIssues,
            Documents,
            CoordinationIssuesAndDocuments
        }

        /// <summary>
        /// Links the currently open cloud project to a Procore company and project on the server.
        /// On success it writes the new Procore entry into the project's external links.
        /// </summary>
        public static void RequestAttachCurrentProjectToProcore(Company company, Project project, EnableConnectionsEnum enableConnectionsEnum, Action<ResultInfo> answer)
        {
            bool enableCoordinationIssues = true;
            bool enableDocuments = true;

            // Both flags start true and each single-feature value clears the other.
            // CoordinationIssuesAndDocuments, or any other value, keeps both enabled.
            switch (enableConnectionsEnum)
            {
                case EnableConnectionsEnum.CoordinationIssues:
                    enableDocuments = false;
                    break;
                case EnableConnectionsEnum.Documents:
                    enableCoordinationIssues = false;
                    break;
            }

            // Wraps answer so that a null callback is tolerated everywhere below.
            Action<ResultInfo> doAnswer = (ResultInfo _resInfo) =>
            {
                if (answer != null)
                    answer(_resInfo);
            };

            MainThreadActions.Add(() => {
                ralveto.Project prj = UserInfo.Project;
                // Local projects, the lack of a project, and users without the link-use right get
                // NotAccess, and no request is sent.
                if ((prj == null) || prj.IsLocal || !prj.IsEnable(Marker.OP.ExternalGeneralResourcesLinksUse))
                {
                    doAnswer(new ResultInfo(Result.NotAccess));
                    return;
                }

                Web.Methods method = Web.Methods.projectAttachProcore;
                Web.RequestTry(method, (ResultInfo resInfo, LitJson.JsonData response, bool CompletedSynchronously) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (resInfo.IsOk)
                        {
                            // The links are cloned and then handed to onExternalLinksChanged
                            // whole, so the project's current object is not edited in place. A
                            // project with no links yet gets a fresh set carrying the current
                            // user's email.
                            var prj_links = ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                            if (prj_links == null)
                            {
                                prj_links = new ProjectExternalLinks
                                {
                                    email = UserInfo.CurrentUserEMail
                                };
                            }
                            var procore = new ProjectExternalLinks.Procore
                            {
                                relatedId = project.Id,
                                externalCompanyName = company.Name,
                                externalCompanyId = company.Id,
                                externalProjectName = project.Name,
                                externalConnectionSettings = new ProjectExternalLinks.Procore.ConnectionSettings
                                {
                                    procore_coordination_issues = enableCoordinationIssues ? 1 : 0,
                                    procore_documents = enableDocuments ? 1 : 0
                                }
                            };
                            prj_links.procore = procore;
                            prj.onExternalLinksChanged(prj_links);
                        }
                        // The token is dropped after every attach reply, successful or not, before
                        // answer runs.
                        Token = null;
                        doAnswer(resInfo);
                    });
                }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName, "relatedId", project.Id.ToString(), "externalCompanyId", company.Id.ToString(), "externalCompanyName", company.Name,
                   "externalProjectName", project.Name,
                   "externalConnectionSettings[procore_coordination_issues]", enableCoordinationIssues ? "1" : "0",
                   "externalConnectionSettings[procore_documents]", enableDocuments ? "1" : "0");
            });
        }

        /// <summary>
        /// Changes only the enabled features of the existing link on the server. Company and
        /// project stay as they were.
        /// </summary>
        public static void RequestChangeCurrentProjectToProcore(EnableConnectionsEnum enableConnectionsEnum, Action<ResultInfo> answer)
        {
            bool enableCoordinationIssues = true;
            bool enableDocuments = true;

            switch (enableConnectionsEnum)
            {
                case EnableConnectionsEnum.CoordinationIssues:
                    enableDocuments = false;
                    break;
                case EnableConnectionsEnum.Documents:
                    enableCoordinationIssues = false;
                    break;
            }

            Action<ResultInfo> doAnswer = (ResultInfo _resInfo) =>
            {
                if (answer != null)
                    answer(_resInfo);
            };

            MainThreadActions.Add(() => {
                ralveto.Project prj = UserInfo.Project;
                if ((prj == null) || prj.IsLocal || !prj.IsEnable(Marker.OP.ExternalGeneralResourcesLinksUpdate))
                {
                    doAnswer(new ResultInfo(Result.NotAccess));
                    return;
                }

                Web.Methods method = Web.Methods.projectChangeProcore;
                Web.RequestTry(method, (ResultInfo resInfo, LitJson.JsonData response, bool CompletedSynchronously) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (resInfo.IsOk)
                        {
                            var prj_links = ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                            // Locally only the connection settings are replaced. If the project
                            // has no Procore entry, the server reply is still passed on, but
                            // nothing local changes.
                            if ((prj_links != null) && (prj_links.procore != null))
                            {
                                prj_links.procore.externalConnectionSettings = new ProjectExternalLinks.Procore.ConnectionSettings
                                {
                                    procore_coordination_issues = enableCoordinationIssues ? 1 : 0,
                                    procore_documents = enableDocuments ? 1 : 0
                                };
                                prj.onExternalLinksChanged(prj_links);
                            }
                        }
                        Token = null;
                        doAnswer(resInfo);
                    });
                }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
                   "externalConnectionSettings[procore_coordination_issues]", enableCoordinationIssues ? "1" : "0",
                   "externalConnectionSettings[procore_documents]", enableDocuments ? "1" : "0");
            });
        }

        /// <summary>
        /// Removes the Procore link of the current project. It needs the link-delete right, and on
        /// success it sets the local Procore entry to null.
        /// </summary>
        public static void RequestDetachCurrentProjectToProcore(Action<ResultInfo> answer)
        {
            Action<ResultInfo> doAnswer = (ResultInfo _resInfo) =>
            {
                if (answer != null)
                    answer(_resInfo);
            };

            MainThreadActions.Add(() => {
                ralveto.Project prj = UserInfo.Project;
                if ((prj == null) || prj.IsLocal || !prj.IsEnable(Marker.OP.ExternalGeneralResourcesLinksDelete))
                {
                    doAnswer(new ResultInfo(Result.NotAccess));
                    return;
                }

                Web.Methods method = Web.Methods.projectDetachProcore;
                Web.RequestTry(method, (ResultInfo resInfo, LitJson.JsonData response, bool CompletedSynchronously) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (resInfo.IsOk)
                        {
                            // Like attach, this starts from a clone, or from a new link set with
                            // the user's email, so that other providers' links survive the change.
                            var prj_links = ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                            if (prj_links == null)
                            {
                                prj_links = new ProjectExternalLinks
                                {
                                    email = UserInfo.CurrentUserEMail
                                };
                            }
                            prj_links.procore = null;
                            prj.onExternalLinksChanged(prj_links);
                        }
                        Token = null;
                        doAnswer(resInfo);
                    });
                }, Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName);
            });
        }

        /// <summary>
        /// Checks login, a cloud project with a Procore relatedId, and a cached token, in that
        /// order. The first failing check decides the result: NotLoggedIn, NotAccess, or
        /// BadResponse when the token is missing.
        /// </summary>
        private static ResultInfo checkDocuments()
        {
            ResultInfo resInfo = checkLogin();
            if (!resInfo.IsOk)
                return resInfo;
            ralveto.Project prj = UserInfo.Project;
            if ((prj == null) || prj.IsLocal)
                return new ResultInfo(Result.NotAccess);
            var links = prj.Params.ExternalLinks;
            if ((links == null) || (links.procore == null) || (links.procore.relatedId == 0))
                return new ResultInfo(Result.NotAccess);
            if (string.IsNullOrEmpty(Token))
                return new ResultInfo(Result.BadResponse);
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Supplies a bearer token. The cached one is used when available; otherwise, or when
        /// prev_token is given, a fresh one is fetched through the server's token-information
        /// method. The result is passed on to answer.
        /// </summary>
        private static void requestToken(string prev_token, Action<ResultInfo, string> answer)
        {
            string token = Token;
            // A non-empty prev_token means that token was just rejected with 401, so the cache is
            // bypassed even if Token still holds it.
            if (!string.IsNullOrEmpty(prev_token))
                token = null;
            if (token != null)
            {
                answer(ResultInfo.Ok, token);
                return;
            }

            Web.RequestTry(Web.Methods.procoreTokenInformation, (ResultInfo resInfo, LitJson.JsonData response, bool CompletedSynchronously) =>
            {
                if (resInfo.IsOk)
                {
                    response.TryGetValue("token", out token);
                    // If the server returns the same token that just failed, refreshing has not
                    // helped. NotAuthorized is reported, and the retry loop in requestApi stops.
                    if (string.Equals(token, prev_token))
                    {
                        Token = null;
                        answer(new ResultInfo(Result.NotAuthorized, "token invalid"), null);
                        return;
                    }
                    Token = token;
                }
                else
                {
                    // On a failed token request the cache is cleared and the failing resInfo is
                    // passed on together with the token variable.
                    Token = null;
                }
                answer(resInfo, token);
            });
        }

        /// <summary>
        /// Fills company and project ids from the project's Procore link unless both were given and
        /// both are nonzero. If either one is missing, both are overwritten from the link.
        /// NotAccess means the link is missing or one of its ids is 0.
        /// </summary>
        private static ResultInfo checkCompanyAndProject(ralveto.Project project, ref long? company_id, ref long? project_id)
        {
            if ((company_id != null) && (project_id != null) && (company_id != 0) && (project_id != 0))
                return ResultInfo.Ok;

            var links = project.Params.ExternalLinks;
            if ((links == null) || (links.procore == null) || (links.procore.relatedId == 0) || (links.procore.externalCompanyId == 0))
                return new ResultInfo(Result.NotAccess, "Not exist procore link");

            company_id = links.procore.externalCompanyId;
            project_id = links.procore.relatedId;
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Shared path for REST GETs. It validates the project, resolves the ids, requires a
        /// connection and a login, then sends the request with the token and hands the raw response
        /// text to answer. company_id and project_id come back resolved through ref, so callers'
        /// closures see the link's ids.
        /// </summary>
        private static void requestApi(ralveto.Project project, ref long? company_id, ref long? project_id, Func<long?, string> makeUrl, Action<ResultInfo, string> answer)
        {
            if ((project == null) || project.IsLocal)
            {
                answer(new ResultInfo(Result.BadArgument, "Not cloud project"), null);
                return;
            }
            if (project.IsDisposed)
            {
                answer(new ResultInfo(Result.BadArgument, "Project disposed"), null);
                return;
            }
            ResultInfo resInfoLink = checkCompanyAndProject(project, ref company_id, ref project_id);
            if (!resInfoLink.IsOk)
            {
                answer(resInfoLink, null);
                return;
            }
            // LastConnected reflects the last known connection state. Offline callers get
            // NotConnected at once, which useCache treats as a reason to read the cache.
            if (!Web.LastConnected)
            {
                answer(new ResultInfo(Result.NotConnected), null);
                return;
            }
            ResultInfo resInfoLogin = checkLogin();
            if (!resInfoLogin.IsOk)
            {
                answer(resInfoLogin, null);
                return;
            }

            // makeUrl receives the resolved Procore project id, so callers that passed null ids
            // still get a full URL.
            string url = makeUrl(project_id);
            // A ref parameter cannot be captured by a lambda, so the company id is copied into a
            // local for the request closure.
            long? _company_id = company_id;
            Action<string> request = null;
            // Sends one request and, on a 401 reply, calls itself once more with the token that
            // failed. requestToken then fetches a fresh token, and if the server hands back the
            // same one it reports NotAuthorized, which ends the retry loop; the retries are
            // limited too, as in CDEBase.
            int refreshTokenRetryCounter = 0;
            request = (string prev_token) =>
            {
                requestToken(prev_token, (ResultInfo resInfo, string token) =>
                {
                    if (!resInfo.IsOk)
                    {
                        answer(resInfo, null);
                        return;
                    }
                    // The project can be disposed while a token is being fetched. Here and after
                    // the reply the callback stops with BadResponse, without sending or parsing
                    // anything.
                    if (project.IsDisposed)
                    {
                        answer(new ResultInfo(Result.BadResponse, "Project disposed"), null);
                        return;
                    }

                    var args = new Web.SendRequestAsyncArgs
                    {
                        requestString = url,
                        metadata = new NameValueCollection()
                    };
                    // The company header is added only when the id is not 0.
                    args.metadata.Add("Authorization", $"Bearer {token}");
                    if (_company_id != 0)
                        args.metadata.Add("Procore-Company-Id", _company_id.ToString());

                    // Elapsed time is used only in the retry and error log lines.
                    var sw = Stopwatch.StartNew();
                    Web.SendRequestInvoke(args, (Exception ex, IWebRequestWrap wrap, bool asSync) =>
                    {
                        long elapsed = sw.ElapsedMilliseconds;
                        if (project.IsDisposed)
                        {
                            answer(new ResultInfo(Result.BadResponse, "Project disposed"), null);
                            return;
                        }
                        if (ex != null)
                        {
                            // The counter belongs to this one requestApi call. The post-increment
                            // comparison allows up to RefreshTokenRetryLimit retries after the
                            // first 401, each one passing the failed token so that requestToken
                            // refetches.
                            if ((wrap.Error == WebRequestWrapErrorEnum.WebException) && (wrap.ResponseStatusCode == HttpStatusCode.Unauthorized)
                                && refreshTokenRetryCounter++ < CDE.CDEBase.RefreshTokenRetryLimit)
                            {
                                Log.Write("Procore.ReTry : {0} {1}ms", url, elapsed);
                                request(token);
                                return;
                            }
                            // Exceptions are turned into a ResultInfo. For a non-200 reply the
                            // body is logged, and a parsed Procore error message, when present,
                            // replaces both info and user_info.
                            ResultInfo resInfoEx = RevisionControl.ProcessAsyncExceptionInfo(ex);
                            Log.Write("Procore.Error : {0} {1} {2}ms", url, string.IsNullOrEmpty(resInfoEx.info) ? resInfoEx.res.ToString() : resInfoEx.info, elapsed);
                            if (wrap.ResponseStatusCode != HttpStatusCode.OK)
                            {
                                Log.Write("  responce: " + wrap.Response);
                                string error = parseErrorResponse(wrap.Response);
                                if (!string.IsNullOrEmpty(error))
                                    resInfoEx.info = resInfoEx.user_info = error;
                            }
                            answer(resInfoEx, null);
                            return;
                        }
                        // On success the raw body is returned unparsed. Each caller deserializes
                        // it into its own type.
                        answer(ResultInfo.Ok, wrap.Response);
                    });
                });
            };
            request(null);
        }

        /// <summary>
        /// True only for a live cloud project. The cache code checks this before touching
        /// project.cdesCache.
        /// </summary>
        private static bool isProjectOk(ralveto.Project project)
        {
            return (project != null) && !project.IsDisposed && !project.IsLocal;
        }

        /// <summary>
        /// Failures that mean "cannot reach or use Procore right now" rather than "bad data":
        /// offline, timeout, no access, not logged in. For these the cached copy is returned
        /// instead of nothing.
        /// </summary>
        private static bool useCache(ResultInfo resInfo)
        {
            return (resInfo.res == Result.NotConnected) || (resInfo.res == Result.Timeout) || (resInfo.res == Result.NotAccess) || (resInfo.res == Result.NotLoggedIn);
        }

        /// <summary>
        /// JSON shapes for Newtonsoft. Public fields and properties are both serialized, so the
        /// cache bodies carry every member shown here.
        /// </summary>
        public class Usr
        {
            public long? id;
            public string login;
            public string name;
        }
        public class ProstoreFile
        {
            public long? id;
            public string name;
            public string url;
            public string filename;
        }

        /// <summary>
        /// One stored version of a file. file_id links it back to its File, and url is the download
        /// address passed to DownloadFileTry.
        /// </summary>
        public class FileVersion
        {
            public long? file_id { get; set; }
            public long? id { get; set; }
            public string created_at;
            public Usr created_by;
            public string notes { get; set; }
            public string url { get; set; }
            public long? size { get; set; }
            public ProstoreFile prostore_file;
            public long? number { get; set; }

            /// <summary>
            /// Returns DateTime.MinValue when created_at is missing or not parseable, because
            /// TryParse leaves its out value at default on failure.
            /// </summary>
            public DateTime CreatedAt
            {
                get
                {
                    var tm = DateTime.MinValue;
                    DateTime.TryParse(created_at, CultureInfo.InvariantCulture, DateTimeStyles.None, out tm);
                    return tm;
                }
            }
        }

        /// <summary>
        /// File description as returned by the files endpoint, and as cached in the procoreFileInfo
        /// rows.
        /// </summary>
        public class File
        {
            public long? id { get; set; }
            public string name { get; set; }
            public long? parent_id { get; set; }
            public long? size { get; set; }
            public string updated_at;
            public string created_at;
            public string description { get; set; }
            public string name_with_path { get; set; }
            public bool? is_tracked { get; set; }
            public string checked_out_until;
            public Usr checked_out_by;
            public List<FileVersion> file_versions;
            public long? legacy_id { get; set; }
            public bool? is_deleted { get; set; }

            /// <summary>
            /// Unlike FileVersion.CreatedAt, these return null when the text is missing or not
            /// parseable.
            /// </summary>
            public DateTime? UpdatedAt
            {
                get
                {
                    var tm = DateTime.MinValue;
                    if (DateTime.TryParse(updated_at, CultureInfo.InvariantCulture, DateTimeStyles.None, out tm))
                        return tm;
                    return null;
                }
            }

            public DateTime? CreatedAt
            {
                get
                {
                    var tm = DateTime.MinValue;
                    if (DateTime.TryParse(created_at, CultureInfo.InvariantCulture, DateTimeStyles.None, out tm))
                        return tm;
                    return null;
                }
            }
            public DateTime? CheckedOutUntil
            {
                get
                {
                    var tm = DateTime.MinValue;
                    if (DateTime.TryParse(checked_out_until, CultureInfo.InvariantCulture, DateTimeStyles.None, out tm))
                        return tm;
                    return null;
                }
            }

            /// <summary>
            /// Picks the version with the highest number, treating a null number as 0. On ties the
            /// earlier entry wins. Example: numbers 2, 5, 5, null select the first 5. It returns
            /// null when there are no versions.
            /// </summary>
            public FileVersion LastVersion
            {
                get
                {
                    FileVersion res = null;
                    if (file_versions != null)
                    {
                        foreach (var ver in file_versions)
                        {
                            if ((res != null) && ((ver.number ?? 0) <= (res.number ?? 0)))
                                continue;
                            res = ver;
                        }
                    }
                    return res;
                }
            }

            /// <summary>
            /// First version whose id matches, or null when there are no versions or none match.
            /// </summary>
            public FileVersion FindVersion(long versionId)
            {
                if (file_versions == null)
                    return null;
                return file_versions.Find((ver) =>
                {
                    return ver.id == versionId;
                });
            }
        }

        /// <summary>
        /// Folder description. folders and files hold the direct children as returned by the folder
        /// endpoint, and GC and the MAO code walk the tree through them.
        /// </summary>
        public class Folder
        {
            public long? id { get; set; }
            public string name { get; set; }
            public long? parent_id { get; set; }
            public bool? is_tracked { get; set; }
            public string name_with_path { get; set; }
            public string updated_at;
            public bool? read_only { get; set; }
            public bool? is_deleted { get; set; }
            public bool? is_recycle_bin { get; set; }
            public bool? has_children { get; set; }

            public List<Folder> folders;
            public List<File> files;

            public DateTime? UpdatedAt
            {
                get
                {
                    var tm = DateTime.MinValue;
                    if (DateTime.TryParse(updated_at, CultureInfo.InvariantCulture, DateTimeStyles.None, out tm))
                        return tm;
                    return null;
                }
            }
        }

        /// <summary>
        /// Resolves company and project from the project's link. A null folder_id means the root
        /// folder.
        /// </summary>
        public static void RequestFolderInfo(ralveto.Project project, long? folder_id, Action<ralveto.Project, ResultInfo, Folder> answer, bool answerToMainThread = true)
        {
            RequestFolderInfo(project, null, null, folder_id, answer, answerToMainThread);
        }

        /// <summary>
        /// Fetches a folder and keeps the cache in step. Success writes the body under the returned
        /// folder id. A cache-worthy failure answers with the cached body instead. A null answer
        /// makes the call do nothing at all.
        /// </summary>
        public static void RequestFolderInfo(ralveto.Project project, long? company_id, long? project_id, long? folder_id, Action<ralveto.Project, ResultInfo, Folder> answer, bool answerToMainThread = true)
        {
            if (answer == null)
                return;
            // Runs after requestApi, which has already filled company_id and project_id through
            // ref. The cache keys therefore use the link's ids, or 0 when they could not be
            // resolved.
            Action<ResultInfo, Folder> doAnswer = (ResultInfo _resInfo, Folder _folder) =>
            {
                if (isProjectOk(project))
                {
                    var c_id = company_id ?? 0;
                    var p_id = project_id ?? 0;

                    if (_resInfo.IsOk)
                    {
                        var cdesCache = project.cdesCache;
                        cdesCache.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            // The root folder has two rows. One is keyed by its real id, and one
                            // is keyed 0 for "requested without id", so offline lookups of the
                            // root work before its id is known.
                            var body = Newtonsoft.Json.JsonConvert.SerializeObject(_folder);
                            long _id = _folder.id ?? 0;
                            var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                            if (fi != null)
                            {
                                fi.body = body;
                                fi.updated_at = DateTime.UtcNow;
                                dbc.Update(fi);
                            }
                            else
                            {
                                fi = new ralveto.Project.CDEsCache.procoreFolderInfo { company_id = c_id, project_id = p_id, folder_id = _id, body = body, updated_at = DateTime.UtcNow };
                                // A newly seen real root row takes over the MAO flag already set
                                // on the 0 row, so marking the root before its id was known is not
                                // lost.
                                if ((folder_id == null) && (_folder.id != null))
                                {
                                    var fi_0 = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == 0).FirstOrDefault();
                                    if (fi_0 != null)
                                        fi.mao = fi_0.mao;
                                }
                                dbc.Insert(fi);
                            }
                            // The 0 row is refreshed with the same body on every successful root
                            // fetch. IsFolderMAO and the offline path both read it to find the
                            // real root id.
                            if ((folder_id == null) && (_folder.id != null))
                            {
                                var fi_0 = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == 0).FirstOrDefault();
                                if (fi_0 != null)
                                {
                                    fi_0.body = body;
                                    fi_0.updated_at = DateTime.UtcNow;
                                    dbc.Update(fi_0);
                                }
                                else
                                {
                                    fi_0 = new ralveto.Project.CDEsCache.procoreFolderInfo { company_id = c_id, project_id = p_id, folder_id = 0, body = body, updated_at = DateTime.UtcNow };
                                    dbc.Insert(fi_0);
                                }
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    else if (useCache(_resInfo))
                    {
                        // The read is done inside a transaction that is rolled back. Nothing is
                        // written, and a missing row leaves _folder null while the failing resInfo
                        // is still passed on.
                        var cdesCache = project.cdesCache;
                        cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            long _id = folder_id ?? 0;
                            var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                            if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                            {
                                _folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                                // For the root, the 0 row gives the real id, and the row under
                                // that id, when it has a body, replaces it.
                                if (folder_id == null)
                                {
                                    _id = _folder.id ?? 0;
                                    fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                                    if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                        _folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                                }
                            }

                            return ResultInfo.Ok;
                        });
                    }
                }

                // With answerToMainThread false the answer runs on whatever thread delivered the
                // reply. The Task wrappers below use that form.
                if (answerToMainThread)
                {
                    MainThreadActions.Add(() =>
                    {
                        answer(project, _resInfo, _folder);
                    });
                }
                else
                {
                    answer(project, _resInfo, _folder);
                }
            };

            // Example: folder_id 42 and Procore project 7 give folders/42?project_id=7 after URL
            // and ApiVersion. A null folder_id requests folders?project_id=7, which the cache
            // treats as the root.
            requestApi(project, ref company_id, ref project_id,
                (long? prj_id) => { return folder_id != null ? ($"{URL}{ApiVersion}/folders/{folder_id}?project_id={prj_id}") : ($"{URL}{ApiVersion}/folders?project_id={prj_id}"); },
                (ResultInfo resInfo, string response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            // A parse failure is reported as BadResponse. That result is not in
                            // useCache's list, so it falls back to nothing.
                            Folder folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(response);
                            doAnswer(resInfo, folder);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Procore.RequestFolderInfo.Error: {0} parse response: {1}", ex.Message, response);
                            doAnswer(new ResultInfo(Result.BadResponse, "Procore.RequestFolderInfo.Error parse response", ex), null);
                        }
                    }
                    else
                        doAnswer(resInfo, null);
                });
        }

        public static void RequestFolderRootInfo(ralveto.Project project, Action<ralveto.Project, ResultInfo, Folder> answer, bool answerToMainThread = true)
        {
            RequestFolderInfo(project, null, answer, answerToMainThread);
        }

        public static void RequestFileInfo(ralveto.Project project, long? file_id, Action<ralveto.Project, ResultInfo, File> answer, bool answerToMainThread = true)
        {
            RequestFileInfo(project, null, null, file_id, answer, answerToMainThread);
        }

        /// <summary>
        /// Same cache pattern as RequestFolderInfo, with one row per file id in procoreFileInfo and
        /// no root special case.
        /// </summary>
        public static void RequestFileInfo(ralveto.Project project, long? company_id, long? project_id, long? file_id, Action<ralveto.Project, ResultInfo, File> answer, bool answerToMainThread = true)
        {
            if (answer == null)
                return;
            Action<ResultInfo, File> doAnswer = (ResultInfo _resInfo, File _file) =>
            {
                if (isProjectOk(project))
                {
                    var c_id = company_id ?? 0;
                    var p_id = project_id ?? 0;

                    if (_resInfo.IsOk)
                    {
                        var cdesCache = project.cdesCache;
                        cdesCache.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            var body = Newtonsoft.Json.JsonConvert.SerializeObject(_file);
                            long _id = _file.id ?? 0;
                            var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.file_id == _id).FirstOrDefault();
                            if (fi != null)
                            {
                                fi.body = body;
                                fi.updated_at = DateTime.UtcNow;
                                dbc.Update(fi);
                            }
                            else
                            {
                                fi = new ralveto.Project.CDEsCache.procoreFileInfo { company_id = c_id, project_id = p_id, file_id = _id, body = body, updated_at = DateTime.UtcNow };
                                dbc.Insert(fi);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    else if (useCache(_resInfo))
                    {
                        var cdesCache = project.cdesCache;
                        cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            // Offline lookup by the requested id, with 0 for null. A missing row
                            // or empty body leaves _file null.
                            long _id = file_id ?? 0;
                            var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.file_id == _id).FirstOrDefault();
                            if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                _file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body);

                            return ResultInfo.Ok;
                        });
                    }
                }

                if (answerToMainThread)
                {
                    MainThreadActions.Add(() =>
                    {
                        answer(project, _resInfo, _file);
                    });
                }
                else
                {
                    answer(project, _resInfo, _file);
                }
            };

            requestApi(project, ref company_id, ref project_id,
                (long? prj_id) => {
                    // Example: file 88 in project 7 gives files/88?project_id=7.
                    return ($"{URL}{ApiVersion}/files/{file_id}?project_id={prj_id}");
                    },
                (ResultInfo resInfo, string response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            File file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(response);
                            doAnswer(resInfo, file);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Procore.RequestFileInfo.Error: {0} parse response: {1}", ex.Message, response);
                            doAnswer(new ResultInfo(Result.BadResponse, "Procore.RequestFileInfo.Error parse response", ex), null);
                        }
                    }
                    else
                        doAnswer(resInfo, null);
                });
        }

        /// <summary>
        /// Ids resolved from the project's link. See the main overload.
        /// </summary>
        public static void RequestFileDownload(ralveto.Project project, FileVersion version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestFileDownload(project, null, null, version, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Downloads one file version into the cache folder, or reuses the copy already there. On
        /// success it stamps the open or sync time on the cached file row. Answers are posted to
        /// the main thread unless answerToMainThread is false.
        /// </summary>
        public static void RequestFileDownload(ralveto.Project project, long? company_id, long? project_id, FileVersion version, Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            // Ids are resolved at once because both the cache file name and the row lookup in
            // doAnswer depend on them. If the link is missing they stay 0.
            checkCompanyAndProject(project, ref company_id, ref project_id);
            long c_id = company_id ?? 0;
            long p_id = project_id ?? 0;
            Action<ResultInfo, string, bool> doAnswer = (ResultInfo _resInfo, string _path, bool fromCache) =>
            {
                ralveto.Project.CDEsCache.FileExt fileExt = null;
                // Time stamps and FileExt are produced only on success, and only when the cached
                // file info still names this version as the latest.
                if (isProjectOk(project) && _resInfo.IsOk)
                {
                    var cdesCache = project.cdesCache;
                    cdesCache.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        long _id = version.file_id ?? 0;
                        var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.file_id == _id).FirstOrDefault();
                        if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                        {
                            var file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body);
                            var lv = file.LastVersion;
                            // An older version keeps no open or sync time and gets no FileExt, so
                            // only the current version counts as recently used in GC.
                            if (lv.number == version.number)
                            {
                                // OPEN and SHEET record an open time, and SYNC a sync time. GC
                                // compares these against the cleaning settings.
                                switch (src)
                                {
                                    case ralveto.Project.CDELink.FileDownloadSrc.SHEET:
                                    case ralveto.Project.CDELink.FileDownloadSrc.OPEN:
                                        fi.opened_at = DateTime.UtcNow;
                                        break;
                                    case ralveto.Project.CDELink.FileDownloadSrc.SYNC:
                                        fi.synced_at = DateTime.UtcNow;
                                        break;
                                }
                                dbc.Update(fi);

                                // The stored times are re-tagged as UTC kind before they reach the
                                // caller.
                                fileExt = new ralveto.Project.CDEsCache.FileExt { mao = fi.mao, updated_at = new DateTime(fi.updated_at.Ticks, DateTimeKind.Utc), synced_at = new DateTime(fi.synced_at.Ticks, DateTimeKind.Utc), opened_at = new DateTime(fi.opened_at.Ticks, DateTimeKind.Utc) };
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() =>
                        {
                            answer(project, _resInfo, _path, fileExt);
                        });
                    }
                    else
                    {
                        answer(project, _resInfo, _path, fileExt);
                    }
                }
            };

            if ((project == null) || project.IsLocal)
            {
                doAnswer.Invoke(new ResultInfo(Result.BadArgument, "Not cloud project"), null, false);
                return;
            }
            if (project.IsDisposed)
            {
                doAnswer.Invoke(new ResultInfo(Result.BadArgument, "Project disposed"), null, false);
                return;
            }
            if (version == null)
            {
                doAnswer.Invoke(new ResultInfo(Result.BadArgument, "Procore.RequestFileDownload.version == null"), null, false);
                return;
            }

            var cache = project.cdesCache;
            // Cache file name company_project_file_version. Example: 12_7_88_301. GC parses
            // exactly these four numeric parts back out.
            string original_name = $"{c_id}_{p_id}_{version.file_id}_{version.id}";
            string dir_path = Path.Combine(cache.Folder, ExternalServiceName);
            string download_path = Path.Combine(dir_path, original_name);
            try
            {
                // When the directory already exists and the file is there, no token or network is
                // used at all. A newly created directory cannot hold the file yet.
                if (!Directory.Exists(dir_path))
                {
                    Directory.CreateDirectory(dir_path);
                }
                else if (System.IO.File.Exists(download_path))
                {
                    doAnswer(ResultInfo.Ok, download_path, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Directory errors are converted like network exceptions and reported without
                // trying the download.
                ResultInfo resInfoEx = RevisionControl.ProcessAsyncExceptionInfo(ex);
                doAnswer(resInfoEx, null, false);
                return;
            }

            // Offline with no cached copy yields NotConnected and a null path.
            if (!Web.LastConnected)
            {
                doAnswer(new ResultInfo(Result.NotConnected), null, true);
                return;
            }

            requestToken(null, (ResultInfo resInfo, string token) =>
            {
                if (resInfo.IsOk)
                {
                    // Builds the request arguments. Every argument is passed through except the
                    // timeout, which is set to 0.
                    Func<bool, Web.SendRequestAsyncArgs> DownloadFileTry_metadata = (bool addBearer) =>
                    {
                        var sendArgs = Web.DownloadFileTryArgs();
                        sendArgs.metadata = new NameValueCollection();
                        if (addBearer)
                            sendArgs.metadata.Add("Authorization", $"Bearer {token}");
                        sendArgs.timeout = 0;
                        sendArgs.progress = progress;
                        sendArgs.numAttemps = numAttemps;
                        sendArgs.priority = priority;

                        return sendArgs;
                    };

                    var args = DownloadFileTry_metadata(true);   //There token added to metadata
                    args.requestString = version.url;
                    // A cached copy with the expected name is written to download_path. The path
                    // is reported only on success.
                    Web.DownloadFileTry(args, download_path, (ResultInfo dresInfo, NameValueCollection metadata, bool sync) =>
                    {
                        doAnswer.Invoke(dresInfo, dresInfo.IsOk ? download_path : null, false);
                    }, (uri) =>
                    {
                        // The bearer header goes only to hosts under the Procore domain. Requests
                        // built for any other host carry no token.
                        bool addBearer = uri.Host.EndsWith(".procore.com");
                        var sendArgs = DownloadFileTry_metadata(addBearer);
                        return sendArgs;
                    });
                }
                else
                {
                    doAnswer(resInfo, null, false);
                }
            });
        }

        /// <summary>
        /// Download by file id and optional version id, with ids taken from the project's link.
        /// </summary>
        public static void RequestFileDownload(ralveto.Project project, long? file_id, long? version_id, Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestFileDownload(project, null, null, file_id, version_id, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Looks up the file description, online or from cache, picks a version, then downloads it.
        /// The inner calls answer on the calling thread, and only this method's doAnswer moves to
        /// the main thread, so answer is posted at most once.
        /// </summary>
        public static void RequestFileDownload(ralveto.Project project, long? company_id, long? project_id, long? file_id, long? version_id, Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            Action<ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> doAnswer = (ResultInfo resInfo, string path, File file, FileVersion file_version, ralveto.Project.CDEsCache.FileExt fileExt) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() =>
                        {
                            answer(project, resInfo, path, file, file_version, fileExt);
                        });
                    }
                    else
                    {
                        answer(project, resInfo, path, file, file_version, fileExt);
                    }
                }
            };

            RequestFileInfo(project, company_id, project_id, file_id, (ralveto.Project prj, ResultInfo resInfo, File file) => {
                if (!resInfo.IsOk)
                {
                    // A cache-worthy failure with a cached description carries on from the cached
                    // copy. Any other failure ends with nulls.
                    if ((file == null) || !useCache(resInfo))
                    {
                        doAnswer(resInfo, null, null, null, null);
                        return;
                    }
                }
                // A version id that is not in the description gives null and ends in BadResponse.
                // Without an id the latest version is used.
                FileVersion file_version = null;
                if (version_id != null)
                    file_version = file.FindVersion(version_id.Value);
                else
                    file_version = file.LastVersion;

                if (file_version == null)
                {
                    string msg = $"File '{file.id ?? 0}': description not contain versions info";
                    doAnswer(new ResultInfo(Result.BadResponse, msg), null, null, null, null);
                    return;
                }

                // A negative max_size disables the limit. A known size above it ends with Ok and a
                // null path, meaning nothing was downloaded; an unknown size downloads anyway.
                // Example: max_size 1000 and size 2048 skip the download.
                if (max_size >= 0)
                {
                    if ((file_version.size != null) && (file_version.size > max_size))
                    {
                        doAnswer(ResultInfo.Ok, null, null, null, null);
                        return;
                    }
                }

                RequestFileDownload(project, company_id, project_id, file_version, (ralveto.Project _prj, ResultInfo _resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) => {
                    // A download that succeeds from offline data keeps the earlier failure result,
                    // so callers can tell the description came from cache.
                    if (_resInfo.IsOk && !resInfo.IsOk)
                        _resInfo = resInfo;
                    doAnswer(_resInfo, path, file, file_version, fileExt);
                }, src, false, timeout, progress, numAttemps, priority);

            }, false);
        }

        /// <summary>
        /// Downloads the file a marker link points to. The link must name this provider and a
        /// numeric file id; company, project and version are optional.
        /// </summary>
        public static void RequestLinkDownload(ralveto.Project project, Marker.CDELink link, Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> doAnswer = (ralveto.Project _project, ResultInfo resInfo, string path, File file, FileVersion file_version, ralveto.Project.CDEsCache.FileExt fileExt) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() =>
                        {
                            answer(project, resInfo, path, file, file_version, fileExt);
                        });
                    }
                    else
                    {
                        answer(project, resInfo, path, file, file_version, fileExt);
                    }
                }
            };

            if (!string.Equals(link.Provider, ExternalServiceName))
            {
                string msg = $"Link provider '{link.Provider}' != '{ExternalServiceName}'";
                doAnswer(project, new ResultInfo(Result.BadArgument, msg), null, null, null, null);
                return;
            }

            long? file_id = null;
            long file_id_value = 0;
            // A missing or non-numeric file id ends with BadArgument before any lookup.
            if (string.IsNullOrEmpty(link.FileId) || !long.TryParse(link.FileId, out file_id_value))
            {
                string msg = $"Bad format file id: '{link.FileId}'";
                doAnswer(project, new ResultInfo(Result.BadArgument, msg), null, null, null, null);
                return;
            }
            file_id = file_id_value;

            long? company_id = null;
            long? project_id = null;
            // Company and project are used only if both parse. Otherwise both stay null and the
            // project's own link decides.
            if ((link != null) && (link.CompanyId != null) && long.TryParse(link.CompanyId, out var company_id_value) &&
                (link.ProjectId != null) && long.TryParse(link.ProjectId, out var project_id_value))
            {
                company_id = company_id_value;
                project_id = project_id_value;
            }

            long? version_id = null;
            // An unparseable version id is only logged, and the download then falls back to the
            // latest version.
            if (!string.IsNullOrEmpty(link.VersionId))
            {
                if (long.TryParse(link.VersionId, out long version_id_value))
                    version_id = version_id_value;
                else
                    Log.Write($"Procore.RequestLinkDownload : error parsing version_id : ({link.VersionId})");
            }

            // The inner call answers on the calling thread, and this method's doAnswer applies
            // answerToMainThread once.
            RequestFileDownload(project, company_id, project_id, file_id, version_id, doAnswer, src, false, timeout, progress, numAttemps, priority, max_size);
        }

        /// <summary>
        /// Sets or clears the MAO flag on the listed cached folder and file rows. Rows that do not
        /// exist are created with just the key and the flag. A null id stands for the root folder's
        /// 0 row.
        /// </summary>
        public static void SetMAO(ralveto.Project project, List<long?> folders, List<long?> files, bool value)
        {
            if (!isProjectOk(project))
                return;
            var cdesCache = project.cdesCache;
            long? companyId = null;
            long? projectId = null;
            checkCompanyAndProject(project, ref companyId, ref projectId);
            long c_id = companyId ?? 0;
            long p_id = projectId ?? 0;
            cdesCache.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
            {
                if (folders != null)
                    foreach (var id in folders)
                    {
                        long _id = id ?? 0;
                        var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                        if (fi != null)
                        {
                            fi.mao = value;
                            dbc.Update(fi);

                            // For the root, the flag is also copied to the row under the real root
                            // id named in the 0 row's body. That row is created with the same body
                            // if it is missing, matching the two-row layout RequestFolderInfo
                            // writes.
                            if ((id == null) && (fi.body != null))
                            {
                                var root_body = fi.body;
                                var fold = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(root_body);
                                if (fold.id != null)
                                {
                                    _id = fold.id.Value;
                                    fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                                    if (fi != null)
                                    {
                                        fi.mao = value;
                                        dbc.Update(fi);
                                    }
                                    else
                                    {
                                        fi = new ralveto.Project.CDEsCache.procoreFolderInfo { company_id = c_id, project_id = p_id, folder_id = _id, mao = value, body = root_body };
                                        dbc.Insert(fi);
                                    }
                                }
                            }
                        }
                        else
                        {
                            fi = new ralveto.Project.CDEsCache.procoreFolderInfo { company_id = c_id, project_id = p_id, folder_id = _id, mao = value };
                            dbc.Insert(fi);
                        }
                    }

                if (files != null)
                    foreach (var id in files)
                    {
                        long _id = id ?? 0;
                        var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.file_id == _id).FirstOrDefault();
                        if (fi != null)
                        {
                            fi.mao = value;
                            dbc.Update(fi);
                        }
                        else
                        {
                            fi = new ralveto.Project.CDEsCache.procoreFileInfo { company_id = c_id, project_id = p_id, file_id = _id, mao = value };
                            dbc.Insert(fi);
                        }
                    }

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Reads a folder's MAO flag from the cache. It is false for a non-cloud or disposed
        /// project and for an unknown folder.
        /// </summary>
        public static bool IsFolderMAO(ralveto.Project project, long? folder_id)
        {
            bool mao = false;
            if (isProjectOk(project))
            {
                var cdesCache = project.cdesCache;
                long? companyId = null;
                long? projectId = null;
                checkCompanyAndProject(project, ref companyId, ref projectId);
                long c_id = companyId ?? 0;
                long p_id = projectId ?? 0;
                cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    long _id = folder_id ?? 0;
                    var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                    if (fi != null)
                    {
                        mao = fi.mao;
                        // For the root, the 0 row is read first. The row under the real id, when
                        // present, overrides it, since RequestFolderInfo and SetMAO keep both
                        // rows.
                        if ((folder_id == null) && (fi.body != null))
                        {
                            var fold = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                            if (fold.id != null)
                            {
                                _id = fold.id.Value;
                                fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                                if (fi != null)
                                    mao = fi.mao;
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
            }
            return mao;
        }

        /// <summary>
        /// Reads a file's MAO flag. A missing row or an unusable project gives false.
        /// </summary>
        public static bool IsFileMAO(ralveto.Project project, long? file_id)
        {
            bool mao = false;
            if (isProjectOk(project))
            {
                var cdesCache = project.cdesCache;
                long? companyId = null;
                long? projectId = null;
                checkCompanyAndProject(project, ref companyId, ref projectId);
                long c_id = companyId ?? 0;
                long p_id = projectId ?? 0;
                cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    long _id = file_id ?? 0;
                    var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.file_id == _id).FirstOrDefault();
                    if (fi != null)
                    {
                        mao = fi.mao;
                    }
                    return ResultInfo.Ok;
                });
            }
            return mao;
        }

        /// <summary>
        /// Task-based entry point for the bulk MAO download used by app operations. Progress goes
        /// through a bridge that is disposed when the run ends.
        /// </summary>
        public static Task<ResultInfo> DownloadFilesMAOAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, ralveto.Project project)
        {
            Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> requestSkip = null;
            // Skip prompts are offered only if the reporter implements the skip interface. Without
            // it requestSkip stays null, and any fetch failure ends the run.
            if (pr is ISkipContentProgressReporter prs)
            {
                requestSkip = async (ralveto.Project prj, long? folder_id, long? file_id, File file, FileVersion file_version, ResultInfo resInfo, Action<bool?> answer) =>
                {
                    var skip = await prs.RequestSkipContentAsync(prj, folder_id, file_id, file, file_version, resInfo).ConfigureAwait(false);
                    answer(AppOp.ProgressReporter.ToBool(skip));
                };
            }

            var progress = new RevisionControl.ProgressAsyncBridge(ctx, pr);
            var tcs = new TaskCompletionSource<ResultInfo>();
            // The completion callback both disposes the bridge and completes the task.
            // RequestDownloadFilesMAO does nothing when its callback is null, so one is always
            // passed here.
            RequestDownloadFilesMAO(project, (ralveto.Project prj, ResultInfo resInfo) => 
            {
                progress.Dispose();
                tcs.SetResult(resInfo);
            }, requestSkip, progress);

            return tcs.Task;
        }

        /// <summary>
        /// Starts TaskDownloadFilesMAO on the thread pool and reports its final result through
        /// answer, which is not moved to the main thread.
        /// </summary>
        public static void RequestDownloadFilesMAO(ralveto.Project project, Action<ralveto.Project, ResultInfo> answer, Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> requestSkip = null, ProgressAsyncInterface progress = null)
        {
            if (answer == null)
                return;
            Task.Run(() =>
            {
                var task = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
                task.ContinueWith((Task<TaskDownloadFilesMAO.Res> t) =>
                {
                    try
                    {
                        // t.Result rethrows a fault as an exception. The catch logs it and answers
                        // with the converted error only for a faulted or cancelled task, so an
                        // exception thrown by answer itself is just logged.
                        var res = t.Result;
                        answer(res.project, res.resInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        if (t.IsFaulted || t.IsCanceled)
                            answer(project, RevisionControl.ProcessAsyncExceptionInfo(ex));
                    }
                });
            });
        }

        /// <summary>
        /// One downloaded file found on disk, with the four ids parsed from its name.
        /// </summary>
        private class GCItem
        {
            public FileInfo file;
            public long company_id;
            public long project_id;
            public long file_id;
            public long version_id;
        }

        /// <summary>
        /// Cleans the Procore part of the cache. It first drops folder rows whose cached parent
        /// chain no longer reaches the root and, when cleaning is enabled, old rows of other
        /// companies or projects. Then it deletes every downloaded file that no content link,
        /// marker link or MAO selection still uses and that fails the version, size or age rules.
        /// Survivors are returned with their last open time when the max temp size option is on.
        /// </summary>
        public static List<ralveto.Project.GCLastOpenFile> GC(ralveto.Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
        {
            List<ralveto.Project.GCLastOpenFile> res = new List<ralveto.Project.GCLastOpenFile>();
            try
            {
                var cdesCache = project.cdesCache;
                long? companyId = null;
                long? projectId = null;
                checkCompanyAndProject(project, ref companyId, ref projectId);
                long c_id = companyId ?? 0;
                long p_id = projectId ?? 0;
                cdesCache.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                {
                    Folder folder_root = null;
                    // Without a cached root body nothing can be checked, so the row pass is
                    // skipped. The file pass below still runs.
                    var root = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == 0).FirstOrDefault();
                    if ((root != null) && (root.body != null) && (root.body.Length > 0))
                        folder_root = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(root.body);
                    if (folder_root == null)
                        return new ResultInfo(Result.Quit);

                    // Only the key columns are read, covering every company and project in the
                    // table.
                    var db = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT f.company_id AS company_id, f.project_id AS project_id, f.folder_id AS folder_id FROM procoreFolderInfo f");
                    if ((db == null) || (db.Count == 0))
                        return new ResultInfo(Result.Quit);

                    // Ids 0 and the real root id count as reachable from the start and end every
                    // upward walk.
                    HashSet<long> alreadyCheckedFolderIds = new HashSet<long>();
                    alreadyCheckedFolderIds.Add(0);
                    alreadyCheckedFolderIds.Add(folder_root.id ?? 0);

                    bool hasRemovedProcoreData = false;
                    Func<long, long, long, bool> checkFolder = null;
                    // Returns true if the folder is known to hang under the root. Each confirmed
                    // id is remembered, so every chain is walked at most once.
                    checkFolder = (long company_id, long project_id, long folder_id) =>
                    {
                        // Rows of another Procore company or project are never walked. They are
                        // deleted only when docs cleaning is on and their last update is old
                        // enough.
                        if ((company_id != c_id) || (project_id != p_id))
                        {
                            if (settings.cde.IsDocsCleaningEnabled())
                            {
                                var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == company_id && row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                                if ((fi != null) && settings.cde.IsShouldRemoveDocByLastUsingDate(fi.updated_at))
                                {
                                    hasRemovedProcoreData = true;
                                    dbc.Delete(fi);
                                }
                            }
                            return true;
                        }

                        if (alreadyCheckedFolderIds.Contains(folder_id))
                            return true;
                        var fi_0 = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == company_id && row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
                        if ((fi_0 != null) && (fi_0.body != null) && (fi_0.body.Length > 0))
                        {
                            var folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi_0.body);
                            // Example: folder 9 has parent 5, whose parent is the root. Checking 9
                            // checks 5, which reaches the root, so both are kept. If 5 had no
                            // cached row, that call returns false and the row of 9 is deleted.
                            if ((folder.parent_id != null) && checkFolder(company_id, project_id, folder.parent_id.Value))
                            {
                                alreadyCheckedFolderIds.Add(folder_id);
                                return true;
                            }
                            hasRemovedProcoreData = true;
                            dbc.Delete(fi_0);
                        }
                        return false;
                    };

                    foreach(var item in db)
                    {
                        checkFolder(item.company_id, item.project_id, item.folder_id);
                    }

                    // Quit, instead of Ok, tells the transaction helper that no row was deleted.
                    if (!hasRemovedProcoreData)
                        return new ResultInfo(Result.Quit);
                    return ResultInfo.Ok;
                });

                string dir_path = Path.Combine(cdesCache.Folder, ExternalServiceName);
                if (!Directory.Exists(dir_path))
                    return res;
                // Every regular file in the Procore cache folder is a candidate for deletion
                // unless a later pass removes it from fileMap.
                var files = new DirectoryInfo(dir_path).GetFiles();
                if (files == null)
                    return res;
                var fileMap = new Dictionary<string, GCItem>();
                foreach (var fi in files)
                {
                    string name = fi.Name;
                    if (".".Equals(name) || "..".Equals(name))
                        continue;
                    bool remove = false;
                    // Names not made of exactly four numeric parts were not written by
                    // RequestFileDownload and are deleted at once. The flag set below only marks a
                    // name as parsed.
                    var parts = name.Split('_');
                    if ((parts != null) && (parts.Length == 4) && 
                        long.TryParse(parts[0], out var v1) && long.TryParse(parts[1], out var v2) && long.TryParse(parts[2], out var v3) && long.TryParse(parts[3], out var v4))
                    {
                         fileMap.Add(name, new GCItem
                         { 
                             file = fi, 
                             company_id = v1,
                             project_id = v2,
                             file_id = v3,
                             version_id = v4
                         });
                        remove = true;
                    }
                    if (!remove)
                    {
                        try
                        {
                            fi.Delete();
                        }
                        catch(Exception ex)
                        {
                            Log.Write(ex.ToString());
                        }
                    }
                }

                // Files that project content links to are kept, but only as their latest cached
                // version, so older versions of the same file stay candidates.
                if (all_content != null)
                {
                    cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                    {
                        foreach (var cont in all_content)
                        {
                            for (int i = 0, n = cont.Pathes(); i < n; ++i)
                            {
                                if (cont.IsEmpty(i))
                                    continue;
                                var link = cont.GetCDELinkByIndex(i);
                                if ((link == null) || !string.Equals(link.Provider, ExternalServiceName) || (link.CompanyId == null) || (link.ProjectId == null) || (link.FileId == null) ||
                                    !long.TryParse(link.CompanyId, out var company_id_value) ||
                                    !long.TryParse(link.ProjectId, out var project_id_value) ||
                                    !long.TryParse(link.FileId, out var file_id_value))
                                    continue;

                                var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == company_id_value && row.project_id == project_id_value && row.file_id == file_id_value).FirstOrDefault();
                                if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                {
                                    var file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body);
                                    var file_name = $"{link.CompanyId}_{link.ProjectId}_{link.FileId}_{file.LastVersion.id}";
                                    if (fileMap.ContainsKey(file_name))
                                        fileMap.Remove(file_name);
                                }
                            }
                        }

                        return ResultInfo.Ok;
                    });
                }

                //markers
                if ((marker_api != null) && marker_api.IsOpen())
                {
                    // Marker attachments are kept the same way. With UnloadClosedIssuesContent on,
                    // files of markers in a done category are deleted right away instead.
                    marker_api.GetAllLoaded(out var markers);

                    cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                    {
                        foreach (var marker in markers)
                        {
                            var cdes = marker.GetCDELinksForDownloadForField();
                            if (cdes == null)
                                continue;
                            foreach (Marker.CDELink link in cdes)
                            {
                                if ((link == null) || !string.Equals(link.Provider, ExternalServiceName) || (link.CompanyId == null) || (link.ProjectId == null) || (link.FileId == null) ||
                                    !long.TryParse(link.CompanyId, out var company_id_value) ||
                                    !long.TryParse(link.ProjectId, out var project_id_value) ||
                                    !long.TryParse(link.FileId, out var file_id_value))
                                    continue;

                                var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == company_id_value && row.project_id == project_id_value && row.file_id == file_id_value).FirstOrDefault();
                                if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                {
                                    var file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body);
                                    var file_name = $"{link.CompanyId}_{link.ProjectId}_{link.FileId}_{file.LastVersion.id}";
                                    if (fileMap.ContainsKey(file_name))
                                    {
                                        if(settings.UnloadClosedIssuesContent && Marker.api.Custom.IsCategoryDone(marker))
                                        {
                                            var item = fileMap[file_name];
                                            try
                                            {
                                                item.file.Delete();
                                            }
                                            catch (Exception ex)
                                            {
                                                Log.Write(ex.ToString());
                                            }
                                        }
                                        fileMap.Remove(file_name);
                                    }
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                // Everything inside an MAO folder, down through every cached subfolder, is kept at
                // its latest version. The visited set stops repeat visits when several MAO folders
                // overlap.
                cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    var mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM procoreFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.company_id == ? AND folder_info.project_id == ?",  true, c_id, p_id);
                    if ((mao_folder_ids != null) && (mao_folder_ids.Count > 0))
                    {
                        HashSet<long> checked_folder_ids = new HashSet<long>();
                        Action<long> checkFolder = null;
                        checkFolder = (long folder_id) =>
                        {
                            if (checked_folder_ids.Contains(folder_id))
                                return;
                            checked_folder_ids.Add(folder_id);
                            var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == folder_id).FirstOrDefault();
                            if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                            {
                                var folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                                if (folder.files != null)
                                    foreach (var file in folder.files)
                                    {
                                        var cache_file_name = $"{c_id}_{p_id}_{file.id ?? 0}_{file.LastVersion.id ?? 0}";
                                        if (fileMap.ContainsKey(cache_file_name))
                                            fileMap.Remove(cache_file_name);
                                    }

                                if (folder.folders != null)
                                    foreach (var ff in folder.folders)
                                    {
                                        checkFolder(ff.id ?? 0);
                                    }
                            }
                        };
                        foreach (var fi in mao_folder_ids)
                        {
                            checkFolder(fi.folder_id);
                        }
                    }
                    return ResultInfo.Ok;
                });

                // Files flagged MAO on their own are kept only if they appear in a cached folder
                // body not flagged MAO. Files inside MAO folders were already kept by the pass
                // above.
                cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    var mao_files = dbc.Query<ralveto.Project.CDEsCache.procoreFileInfo>("SELECT file_info.file_id AS file_id FROM procoreFileInfo file_info WHERE file_info.mao == ? AND file_info.company_id == ? AND file_info.project_id == ?", true, c_id, p_id);
                    if ((mao_files != null) && (mao_files.Count > 0))
                    {
                        var mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM procoreFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.company_id == ? AND folder_info.project_id == ?", false, c_id, p_id);
                        if ((mao_folder_ids != null) && (mao_folder_ids.Count > 0))
                        {
                            HashSet<long> mao_files_ids = new HashSet<long>();
                            foreach (var fi in mao_files)
                            {
                                mao_files_ids.Add(fi.file_id);
                            }
                            Action<long> checkFolder = (long folder_id) =>
                            {
                                var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == folder_id).FirstOrDefault();
                                if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                {
                                    var folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                                    if (folder.files != null)
                                        foreach (var file in folder.files)
                                        {
                                            if (mao_files_ids.Contains(file.id ?? 0))
                                            {
                                                var cache_file_name = $"{c_id}_{p_id}_{file.id ?? 0}_{file.LastVersion.id ?? 0}";
                                                if (fileMap.ContainsKey(cache_file_name))
                                                    fileMap.Remove(cache_file_name);
                                            }
                                        }
                                }
                            };
                            foreach (var fi in mao_folder_ids)
                            {
                                checkFolder(fi.folder_id);
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });

                // Remaining candidates go if their file info is gone, if they are not the latest
                // version, if they are over the size limit, or if they are too old by open time or
                // by the later of open and sync time.
                cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    foreach (var pair in fileMap)
                    {
                        var gc_item = pair.Value;
                        bool remove = false;

                        var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == gc_item.company_id && row.project_id == gc_item.project_id && row.file_id == gc_item.file_id).FirstOrDefault();
                        if ((fi == null) || (fi.body == null))
                        {
                            remove = true;
                        }
                        else
                        {
                            var file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body);
                            if (file.LastVersion.id != gc_item.version_id)
                            {
                                remove = true;
                            }
                            else if (settings.cde.EnableMaxFileSize && (gc_item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024))
                            {
                                // Example: MaxFileSizeMB 100 gives a limit of 104,857,600 bytes,
                                // so a 120,000,000-byte file is deleted.
                                remove = true;
                            }
                            else if(settings.cde.IsDocsCleaningEnabled())
                            {
                                if (settings.cde.IsShouldRemoveDocByLastOpeningDate(fi.opened_at))
                                {
                                    remove = true;
                                }
                                else if (settings.cde.IsShouldRemoveDocByLastSyncDate((fi.opened_at > fi.synced_at) ? fi.opened_at : fi.synced_at))
                                {
                                    remove = true;
                                }
                            }
                        }

                        if (remove)
                        {
                            try
                            {
                                gc_item.file.Delete();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(ex.ToString());
                            }
                        }
                        else
                        {
                            // Kept files are listed only when the total-size limit is enabled,
                            // each with its last open time.
                            if (settings.cde.EnableMaxTempSize)
                            {
                                res.Add(new ralveto.Project.GCLastOpenFile
                                {
                                    last_open = fi.opened_at,
                                    file = gc_item.file
                                });
                            }
                        }
                    }
                    return ResultInfo.Ok;
                });
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining passes. The list built so far is still returned.
                Log.Write(ex.ToString());
            }
            return res;
        }

        public static Folder GetCachedFolderByFileId(ralveto.Project project, long? file_id)
        {
            return GetCachedFolderByFileId(project, null, null, file_id);
        }

        /// <summary>
        /// Scans every cached folder body of this company and project for one whose file list
        /// contains file_id. It returns the first match, or null when file_id is null or no cached
        /// folder has it.
        /// </summary>
        public static Folder GetCachedFolderByFileId(ralveto.Project project, long? company_id, long? project_id, long? file_id)
        {
            if (file_id == null)
                return null;
            checkCompanyAndProject(project, ref company_id, ref project_id);
            long c_id = company_id ?? 0;
            long p_id = project_id ?? 0;
            Folder folder = null;
            project.cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
            {
                foreach (ralveto.Project.CDEsCache.procoreFolderInfo fi in dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Deferred())
                {
                    if ((fi.company_id == c_id) &&
                        (fi.project_id == p_id) &&
                        (fi.body != null))
                    {
                        var fo = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                        foreach (var fl in fo.files)
                        {
                            if (fl.id == file_id)
                            {
                                folder = fo;
                                // Returning from the callback ends the scan at the first folder
                                // that lists the file.
                                return ResultInfo.Ok;
                            }
                        }
                    }
                }

                return ResultInfo.Ok;
            });

            return folder;
        }

        /// <summary>
        /// Implemented by progress reporters that can ask the user what to do after a failure.
        /// TaskDownloadFilesMAO maps its answer to skip, retry or stop.
        /// </summary>
        public interface ISkipContentProgressReporter
        {
            Task<AppOp.SkipEnum> RequestSkipContentAsync(ralveto.Project prj, long? folder_id, long? file_id, File file, FileVersion file_version, ResultInfo resInfo);
        }

        /// <summary>
        /// Wraps RequestFolderInfo as a Task that never fails. Errors come back in Res.resInfo.
        /// </summary>
        public class TaskFolderInfo
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public Folder folder;
            }
            public Task<Res> DoAsync(ralveto.Project project, long? folder_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();
                // The cache-only branch makes no request. A missing row gives a null folder with
                // the transaction's result, and a null folder_id reads the 0 root row.
                if(from_cache)
                {
                    Folder folder = null;
                    ResultInfo resInfo = ResultInfo.Ok;
                    if ((project == null) || project.IsLocal)
                    {
                        resInfo = new ResultInfo(Result.BadArgument, "Not cloud project");
                    }
                    else if (project.IsDisposed)
                    {
                        resInfo = new ResultInfo(Result.BadArgument, "Project disposed");
                    }
                    else
                    {
                        var cdesCache = project.cdesCache;
                        long? companyId = null;
                        long? projectId = null;
                        checkCompanyAndProject(project, ref companyId, ref projectId);
                        long c_id = companyId ?? 0;
                        long p_id = projectId ?? 0;
                        resInfo = cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            {
                                long _id = folder_id ?? 0;
                                var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.folder_id == _id).FirstOrDefault();
                                if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                    folder = Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body);
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    tcs.SetResult(new Res { project = project, resInfo = resInfo, folder = folder });
                }
                else
                {
                    // The network branch answers on the reply thread, which suits awaiting code
                    // that needs no main thread.
                    RequestFolderInfo(project, folder_id, (ralveto.Project prj, ResultInfo resInfo, Folder folder) =>
                    {
                        tcs.SetResult(new Res { project = prj, resInfo = resInfo, folder = folder });
                    }, false);
                }
                return tcs.Task;
            }
        }

        /// <summary>
        /// Task form of RequestFileInfo with the same cache-only option as TaskFolderInfo.
        /// </summary>
        public class TaskFileInfo
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
                public File file;
            }
            public Task<Res> DoAsync(ralveto.Project project, long? company_id, long? project_id, long? file_id, bool from_cache = false)
            {
                var tcs = new TaskCompletionSource<Res>();
                if (from_cache)
                {
                    File file = null;
                    ResultInfo resInfo = ResultInfo.Ok;
                    if ((project == null) || project.IsLocal)
                    {
                        resInfo = new ResultInfo(Result.BadArgument, "Not cloud project");
                    }
                    else if (project.IsDisposed)
                    {
                        resInfo = new ResultInfo(Result.BadArgument, "Project disposed");
                    }
                    else
                    {
                        var cdesCache = project.cdesCache;
                        resInfo = cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            // Ids are resolved inside the cache transaction. Given nonzero ids are
                            // kept as they are.
                            checkCompanyAndProject(project, ref company_id, ref project_id);
                            long c_id = company_id ?? 0;
                            long p_id = project_id ?? 0;
                            long _id = file_id ?? 0;
                            var fi = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where((row) => row.company_id == c_id && row.project_id == p_id && row.file_id == _id).FirstOrDefault();
                            if ((fi != null) && (fi.body != null) && (fi.body.Length > 0))
                                file = Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body);

                            return ResultInfo.Ok;
                        });
                    }
                    tcs.SetResult(new Res { project = project, resInfo = resInfo, file = file });
                }
                else
                {
                    RequestFileInfo(project, company_id, project_id, file_id, (ralveto.Project prj, ResultInfo resInfo, File file) =>
                    {
                        tcs.SetResult(new Res { project = prj, resInfo = resInfo, file = file });
                    }, false);
                }
                return tcs.Task;
            }
        }

        /// <summary>
        /// Task form of the version download. Res echoes the ids the caller passed, not the
        /// resolved ones.
        /// </summary>
        public class TaskFileDowload
        {
            public struct Res
            {
                public ralveto.Project project;
                public long? company_id;
                public long? project_id;
                public ResultInfo resInfo;
                public string path;
                public ralveto.Project.CDEsCache.FileExt fileExt;
            }

            public Task<Res> DoAsync(ralveto.Project project, long? company_id, long? project_id, FileVersion version, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.OPEN, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
            {
                var tcs = new TaskCompletionSource<Res>();
                RequestFileDownload(project, company_id, project_id, version, (ralveto.Project prj, ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) =>
                {
                    tcs.SetResult(new Res { project = prj, company_id = company_id, project_id = project_id, resInfo = resInfo, path = path, fileExt = fileExt });
                }, src, false, timeout, progress, numAttemps, priority);
                return tcs.Task;
            }
        }

        /// <summary>
        /// One bulk download run for MAO content. It resolves which flagged folders and files still
        /// sit under the project's root, collects their files, then downloads all of them
        /// concurrently with combined progress and optional per-failure prompts. Each instance
        /// keeps per-run state and serves a single DoAsync call.
        /// </summary>
        public class TaskDownloadFilesMAO
        {
            public struct Res
            {
                public ralveto.Project project;
                public ResultInfo resInfo;
            }

            /// <summary>
            /// Milliseconds after which collecting files starts showing the GettingInfoMsg progress
            /// text with the running file count.
            /// </summary>
            public static int TimeoutForMessage { get; set; } = 15000;
            private ralveto.Project project;
            private Res task_res;
            /// <summary>
            /// Files to download, keyed by file id. It also stops the same file from being queued
            /// twice.
            /// </summary>
            private Dictionary<long?, File> mao_files = new Dictionary<long?, File>();
            /// <summary>
            /// Folders already fetched online during this run. Later lookups of them read the cache
            /// instead of calling the API again.
            /// </summary>
            private HashSet<long?> processed_folders = new HashSet<long?>();
            private Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> requestSkip;
            private ProgressAsyncInterface progress;
            /// <summary>
            /// MAO folders whose subtree has already been collected.
            /// </summary>
            private HashSet<long?> processed_mao_folder_ids = new HashSet<long?>();
            /// <summary>
            /// Guards cancel_request and tcs_current, which the cancel listener and the prompt
            /// callback change from other threads.
            /// </summary>
            private object tcs_access = new object();
            private bool cancel_request = false;
            /// <summary>
            /// The skip prompt now waiting for an answer. Cancelling resolves it with false so the
            /// run does not hang.
            /// </summary>
            private TaskCompletionSource<bool?> tcs_current;
            private long? root_folder_id;

            /// <summary>
            /// Messages from download callbacks and the cancel listener to the single loop in
            /// DoAsync. indx points into the items list.
            /// </summary>
            private class QueueItem
            {
                public enum Op
                {
                    Progress,
                    UserCancel,
                    End
                }
                public Op op;
                public ResultInfo resInfo;
                public int indx = -1;
            }

            private class ListItem
            {
                public File file;
                public ProgressAsync progress;
                public bool ended = false;
            }

            /// <summary>
            /// Stores the final result. A failure that follows a cancel request becomes UserCancel.
            /// The progress is then marked ended and set to full.
            /// </summary>
            private void doAnswer(ResultInfo resInfo)
            {
                if (progress != null)
                {
                    if (progress.isCancelRequest() && !resInfo.IsOk)
                    {
                        resInfo = new ResultInfo(Result.UserCancel);
                    }
                    progress.TaskEnded = true;
                    progress.set(1);
                }
                task_res = new Res { 
                    project = project,
                    resInfo = resInfo
                };
            }

            /// <summary>
            /// Returns true on success. Otherwise it records the failure as the run's result, so
            /// callers only need to return task_res.
            /// </summary>
            private bool check(ResultInfo resInfo)
            {
                if (resInfo.IsOk)
                    return true;
                doAnswer(resInfo);
                return false;
            }

            /// <summary>
            /// Steps run in order: fetch the root online, confirm MAO folders, collect their files,
            /// confirm MAO files, then download. Cancelling between steps, or a failure without a
            /// skip, ends the run with task_res already set by doAnswer.
            /// </summary>
            public async Task<Res> DoAsync(ralveto.Project project, Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> _requestSkip = null, ProgressAsyncInterface _progress = null)
            {
                this.project = project;
                requestSkip = _requestSkip;
                progress = _progress;

                if ((project == null) || project.IsLocal)
                {
                    doAnswer(new ResultInfo(Result.BadArgument, "Not cloud project"));
                    return task_res;
                }
                if (project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.BadArgument, "Project disposed"));
                    return task_res;
                }
                // A project without a Procore link, or with documents disabled, ends at once with
                // Ok and full progress.
                if (project.Params.ExternalLinks?.procore == null || !project.Params.ExternalLinks.procore.EnableDocuments)
                {
                    progress?.set(1);
                    doAnswer(new ResultInfo(Result.Ok));
                    return task_res;
                }

                long? companyId = null;
                long? projectId = null;
                checkCompanyAndProject(project, ref companyId, ref projectId);
                long c_id = companyId ?? 0;
                long p_id = projectId ?? 0;

                TaskFolderInfo.Res resFolder = new TaskFolderInfo.Res();
                var rc = ResCheck.Retry;
                while (rc == ResCheck.Retry)
                {
                    // The root is always fetched online. A Skip answer ends the whole run with Ok,
                    // since nothing can be placed under an unknown root.
                    resFolder = await new TaskFolderInfo().DoAsync(project, null, false);
                    rc = await checkAndRegister(null, resFolder);
                    switch(rc)
                    {
                        case ResCheck.Exit: return task_res;
                        case ResCheck.Skip: doAnswer(ResultInfo.Ok); return task_res;
                    }
                }
                root_folder_id = resFolder.folder.id;
                // Zero progress means this call only checks for cancellation.
                if (!checkProgress(0))
                    return task_res;
                if (project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.BadResponse, "Project disposed"));
                    return task_res;
                }

                var cdesCache = project.cdesCache;
                List<ralveto.Project.CDEsCache.procoreFolderInfo> mao_folder_ids = null;
                var resParseMAOFolders = cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    // Only ids are read. Each flagged folder is then fetched online, or from cache
                    // if this run already fetched it.
                    mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM procoreFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.company_id == ? AND folder_info.project_id == ?", true, c_id, p_id);
                    return ResultInfo.Ok;
                });
                if (!resParseMAOFolders.IsOk)
                {
                    doAnswer(resParseMAOFolders);
                    return task_res;
                }
                if ((mao_folder_ids != null) && (mao_folder_ids.Count > 0))
                {
                    // MAO folders confirmed to sit under the current root. Only these are expanded
                    // into files.
                    var mao_folder_ids_1 = new HashSet<long?>();
                    foreach (var fi in mao_folder_ids)
                    {
                        TaskFolderInfo.Res resMAOFolder = new TaskFolderInfo.Res();
                        var rcMAO = ResCheck.Retry;
                        while (rcMAO == ResCheck.Retry)
                        {
                            resMAOFolder = await new TaskFolderInfo().DoAsync(project, fi.folder_id, processed_folders.Contains(fi.folder_id));
                            rcMAO = await checkAndRegister(fi.folder_id, resMAOFolder);
                            switch (rcMAO)
                            {
                                case ResCheck.Exit:
                                    return task_res;
                            }
                        }
                        // A skipped folder keeps its flag unless the error was access-related, in
                        // which case the flag is cleared so later runs stop asking.
                        if (rcMAO == ResCheck.Skip)
                        {
                            if (IsSkipCleanMAO(resMAOFolder.resInfo))
                            {
                                SetMAO(project, new List<long?> { fi.folder_id }, null, false);
                            }
                            continue;
                        }

                        var folder = resMAOFolder.folder;
                        // A deleted folder loses its MAO flag and is not downloaded.
                        if((folder.is_deleted != null) && folder.is_deleted.Value)
                        {
                            SetMAO(project, new List<long?> { fi.folder_id }, null, false);
                            continue;
                        }
                        // Walks up the parents until the root is reached, which confirms the
                        // folder. A missing id clears the flag. Reaching a folder that is already
                        // confirmed stops without adding this one, because that folder's expansion
                        // covers it.
                        while(true)
                        {
                            if (mao_folder_ids_1.Contains(folder.id))
                                break;
                            if(folder.id == root_folder_id)
                            {
                                mao_folder_ids_1.Add(fi.folder_id);
                                break;
                            }
                            if(folder.id == null)
                            {
                                SetMAO(project, new List<long?> { fi.folder_id }, null, false);
                                break;
                            }

                            var rcParent = ResCheck.Retry;
                            while (rcParent == ResCheck.Retry)
                            {
                                resMAOFolder = await new TaskFolderInfo().DoAsync(project, folder.parent_id, processed_folders.Contains(folder.parent_id));
                                rcParent = await checkAndRegister(folder.parent_id, resMAOFolder);
                                switch (rcParent)
                                {
                                    case ResCheck.Exit:
                                        return task_res;
                                }
                            }
                            // A skipped parent ends the walk. The folder is neither confirmed nor
                            // cleared, so it is tried again next run.
                            if (rcParent == ResCheck.Skip)
                                break;

                            folder = resMAOFolder.folder;
                            if ((folder.is_deleted != null) && folder.is_deleted.Value)
                            {
                                SetMAO(project, new List<long?> { fi.folder_id }, null, false);
                                break;
                            }
                        }
                    }

                    if (mao_folder_ids_1.Count > 0)
                    {
                        var sw = Stopwatch.StartNew();
                        foreach (var id in mao_folder_ids_1)
                        {
                            // Expanding a folder recurses into all subfolders. False means the run
                            // has already recorded an exit result.
                            if (!await processMAOFolderAsync(id, sw))
                            {
                                return task_res;
                            }
                        }
                    }
                }

                // The two 0.05 steps bring progress to 0.1 before the downloads, which is the base
                // used by the progress formula below.
                if (!checkProgress(0.05f))
                    return task_res;

                if (project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.BadResponse, "Project disposed"));
                    return task_res;
                }
                List<ralveto.Project.CDEsCache.procoreFileInfo> mao_file_ids = null;
                var resParseMAOFiles = cdesCache.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                {
                    mao_file_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFileInfo>("SELECT file_info.file_id AS file_id FROM procoreFileInfo file_info WHERE file_info.mao == ? AND file_info.company_id == ? AND file_info.project_id == ?", true, c_id, p_id);
                    return ResultInfo.Ok;
                });
                if (!resParseMAOFiles.IsOk)
                {
                    doAnswer(resParseMAOFiles);
                    return task_res;
                }
                if (mao_file_ids != null)
                {
                    foreach (var fi in mao_file_ids)
                    {
                        // Files already gathered from an MAO folder are not fetched again.
                        if (mao_files.ContainsKey(fi.file_id))
                            continue;

                        TaskFileInfo.Res resMAOFile = new TaskFileInfo.Res();
                        var rcMAO = ResCheck.Retry;
                        while(rcMAO == ResCheck.Retry)
                        {
                            // Each flagged file is fetched online with the resolved ids. Skip and
                            // clean rules match those for folders.
                            resMAOFile = await new TaskFileInfo().DoAsync(project, c_id, p_id, fi.file_id, false);
                            rcMAO = await check(fi.file_id, resMAOFile);
                            switch(rcMAO)
                            {
                                case ResCheck.Exit:
                                    return task_res;
                            }
                        }
                        if (rcMAO == ResCheck.Skip)
                        {
                            if (IsSkipCleanMAO(resMAOFile.resInfo))
                            {
                                SetMAO(project, null, new List<long?> { fi.file_id }, false);
                            }
                            continue;
                        }

                        var file = resMAOFile.file;
                        if ((file.is_deleted != null) && file.is_deleted.Value)
                        {
                            SetMAO(project, null, new List<long?> { fi.file_id }, false);
                            continue;
                        }
                        var parent_id = file.parent_id;
                        // The same upward walk as for folders. A file is queued only when its
                        // parent chain reaches the root. A null parent or a deleted ancestor
                        // clears its flag, and a skipped parent leaves it as is.
                        while (true)
                        {
                            if (parent_id == null)
                            {
                                SetMAO(project, null, new List<long?> { fi.file_id }, false);
                                break;
                            }
                            if (parent_id == root_folder_id)
                            {
                                mao_files.Add(fi.file_id, file);
                                break;
                            }

                            TaskFolderInfo.Res resMAOFolder = new TaskFolderInfo.Res();
                            var rcParent = ResCheck.Retry;
                            while (rcParent == ResCheck.Retry)
                            {
                                resMAOFolder = await new TaskFolderInfo().DoAsync(project, parent_id, processed_folders.Contains(parent_id));
                                rcParent = await checkAndRegister(parent_id, resMAOFolder);
                                switch (rcParent)
                                {
                                    case ResCheck.Exit:
                                        return task_res;
                                }
                            }
                            if (rcParent == ResCheck.Skip)
                                break;

                            var folder = resMAOFolder.folder;
                            if ((folder.is_deleted != null) && folder.is_deleted.Value)
                            {
                                SetMAO(project, null, new List<long?> { fi.file_id }, false);
                                break;
                            }
                            parent_id = folder.parent_id;
                        }
                    }
                }

                if (!checkProgress(0.05f))
                    return task_res;

                // A clean result for the download phase. Failures and cancellation overwrite it in
                // the loop below.
                task_res = new Res { resInfo = ResultInfo.Ok };

                if (mao_files.Count > 0)
                {
                    int count = mao_files.Count;
                    // The downloads share the remaining 0.9 of the progress. Example: 4 files give
                    // 0.225 per file.
                    float step = 0.9f / count;
                    List<ListItem> items = new List<ListItem>(count);
                    
                    using (var queue = new BlockingCollection<QueueItem>())
                    {
                        // Runs on the canceller's thread. It flags the cancel, answers a waiting
                        // skip prompt with false, and wakes the loop with UserCancel.
                        var cancelRequest = new Action( () =>
                        {
                            lock (tcs_access)
                            {
                                cancel_request = true;
                                if (tcs_current != null)
                                {
                                    tcs_current.TrySetResult(false);
                                    tcs_current = null;
                                }
                            }
                            // The listener may fire after the using block has disposed the queue.
                            // Add then throws, and the exception is ignored.
                            try
                            {
                                queue.Add(new QueueItem { op = QueueItem.Op.UserCancel });
                            }
                            catch { }
                        });

                        if (progress != null)
                            progress.AddCancelRequestListener(cancelRequest);
                        
                        int indx = 0;
                        // Each file gets its own progress object, whose updates only post a
                        // Progress message. All aggregation happens on the loop thread.
                        foreach (var fp in mao_files)
                        {
                            int _indx = indx;
                            items.Add(new ListItem
                            {
                                file = fp.Value,
                                progress = new ProgressAsync((ProgressAsyncInterface pr) =>
                                {
                                    queue.Add(new QueueItem { op = QueueItem.Op.Progress, indx = _indx });
                                }, false) 
                            });
                            indx++;
                        }

                        // All downloads start at once, as SYNC so that their sync time is
                        // recorded. A file without versions counts as ended with Ok.
                        for (int i = 0; i < items.Count; ++i)
                        {
                            int _indx = i;
                            var item = items[_indx];
                            if (item.file.LastVersion != null)
                                RequestFileDownload(project, item.file.LastVersion, (ralveto.Project prj, ResultInfo _resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) =>
                                {
                                    queue.Add(new QueueItem { op = QueueItem.Op.End, indx = _indx, resInfo = _resInfo });
                                }, ralveto.Project.CDELink.FileDownloadSrc.SYNC, false, 0, item.progress, -1, 1);
                            else
                                queue.Add(new QueueItem { op = QueueItem.Op.End, indx = _indx, resInfo = ResultInfo.Ok });
                        }

                        var work = true;
                        while (work)
                        {
                            // Take blocks until a message arrives. The loop ends only when every
                            // item has ended, even after an error or a cancel.
                            var info = queue.Take();
                            switch (info.op)
                            {
                                case QueueItem.Op.End:
                                    // When an item fails for a reason other than cancellation, the
                                    // prompt can turn the failure into success, retry it, or let
                                    // the failure stand.
                                    items[info.indx].ended = true;
                                    if (!info.resInfo.IsOk)
                                    {
                                        if ((info.resInfo.res != Result.UserCancel) && (requestSkip != null))
                                        {
                                            var ans = await requestSkipAsync(null, null, items[info.indx].file, items[info.indx].file.LastVersion, info.resInfo);
                                            if (ans == true)
                                            {
                                                if (IsSkipCleanMAO(info.resInfo))
                                                {
                                                    SetMAO(project, null, new List<long?> { items[info.indx].file.id }, false);
                                                }
                                                info.resInfo = ResultInfo.Ok;
                                                items[info.indx].progress.set(1);
                                            }
                                            else if (ans == null)
                                            {
                                                // Retry: the item is marked not ended and its
                                                // progress reset, then it is downloaded again, and a
                                                // new End message arrives later.
                                                var progr = items[info.indx].progress;
                                                items[info.indx].ended = false;
                                                progr.set(0);
                                                progr.TaskEnded = false;
                                                RequestFileDownload(project, items[info.indx].file.LastVersion, (ralveto.Project prj, ResultInfo _resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) =>
                                                {
                                                    queue.Add(new QueueItem { op = QueueItem.Op.End, indx = info.indx, resInfo = _resInfo });
                                                }, ralveto.Project.CDELink.FileDownloadSrc.SYNC, false, 0, progr, -1, 1);
                                            }
                                        }

                                        // The first failure that stands becomes the run's result
                                        // and cancels every other download. Later failures are
                                        // ignored.
                                        if (items[info.indx].ended && task_res.resInfo.IsOk)
                                        {
                                            task_res.resInfo = info.resInfo;
                                            if(!task_res.resInfo.IsOk)  //Error
                                            {
                                                foreach (var item in items)
                                                {
                                                    item.progress.CancelRequest();
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        items[info.indx].progress.set(1);
                                    }

                                    // Counts ended items. A retried item is not ended, which keeps
                                    // the loop running.
                                    int completed = 0;
                                    foreach (var item in items)
                                    {
                                        if (item.ended)
                                        {
                                            completed++;
                                        }
                                    }
                                    if (completed == items.Count)
                                    {
                                        work = false;
                                    }
                                    break;
                                case QueueItem.Op.Progress:
                                    // Progress is recomputed only while no failure has been
                                    // recorded, and only if a reporter exists.
                                    if (task_res.resInfo.IsOk && (progress != null))
                                    {
                                        float inc = 0;
                                        long volume = 0;
                                        long volume_all = 0;
                                        int operation = 0;
                                        long _volume = 0;
                                        long _volume_all = 0;
                                        foreach (var item in items)
                                        {
                                            inc += item.progress.Get();
                                            // Volumes are summed over all items. The operation
                                            // reported is the one returned for the last item in
                                            // the list.
                                            operation = item.progress.GetOperation(out _volume, out _volume_all);
                                            volume += _volume;
                                            volume_all += _volume_all;
                                        }
                                        // Example: 4 files, two finished and one at half, sum to
                                        // 2.5, and 2.5 × 0.225 + 0.1 gives 0.6625.
                                        inc *= step;
                                        inc += 0.1f;
                                        // Changes of 0.01 or less are not pushed, which cuts the
                                        // number of reporter updates.
                                        if (Math.Abs(progress.Get() - inc) > 0.01f)
                                        {
                                            progress.setOperation(operation, volume, volume_all);
                                            progress.set(inc);
                                        }
                                    }
                                    break;
                                case QueueItem.Op.UserCancel:
                                    // Only the first cancel, and only while no error is recorded,
                                    // sets UserCancel and cancels every item. The loop keeps
                                    // draining End messages.
                                    if(task_res.resInfo.IsOk)
                                    {
                                        task_res.resInfo = new ResultInfo(Result.UserCancel);
                                        foreach (var item in items)
                                        {
                                            item.progress.CancelRequest();
                                        }
                                        break;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                // The outcome reaches doAnswer here, so a failure after a cancel request is
                // reported as UserCancel.
                doAnswer(task_res.resInfo);
                return task_res;
            }

            /// <summary>
            /// Adds every file under an MAO folder, recursing through subfolders, into mao_files.
            /// It returns false only when the run must stop; a skipped folder or file counts as
            /// handled.
            /// </summary>
            private async Task<bool> processMAOFolderAsync(long? mao_folder_id, Stopwatch sw)
            {
                if (processed_mao_folder_ids.Contains(mao_folder_id))
                    return true;

                TaskFolderInfo.Res resFolder = new TaskFolderInfo.Res();
                var rcFolder = ResCheck.Retry;
                while(rcFolder == ResCheck.Retry)
                {
                    resFolder = await new TaskFolderInfo().DoAsync(project, mao_folder_id, processed_folders.Contains(mao_folder_id));
                    rcFolder = await checkAndRegister(mao_folder_id, resFolder);
                    switch (rcFolder)
                    {
                        case ResCheck.Skip: return true;
                        case ResCheck.Exit: return false;
                    }
                }
                
                // Marked only after a successful fetch, so a folder reached again through another
                // MAO folder is not expanded twice.
                processed_mao_folder_ids.Add(mao_folder_id);

                var files = resFolder.folder.files;
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        if (!mao_files.ContainsKey(file.id))
                        {
                            TaskFileInfo.Res resFile = new TaskFileInfo.Res();
                            var rcFile = ResCheck.Retry;
                            while (rcFile == ResCheck.Retry)
                            {
                                // Each file is fetched online with ids from the project's link. A
                                // skipped file is left out of the download.
                                resFile = await new TaskFileInfo().DoAsync(project, null, null, file.id, false);
                                rcFile = await check(file.id, resFile);
                                switch (rcFile)
                                {
                                    case ResCheck.Exit: return false;
                                }
                            }

                            if (rcFile != ResCheck.Skip)
                            {
                                // Once collection has taken longer than TimeoutForMessage, each
                                // added file refreshes the progress text with the running count,
                                // at the current progress value.
                                if (sw.ElapsedMilliseconds > TimeoutForMessage)
                                {
                                    if (progress != null)
                                        progress.set(progress.Get(), String.Format(GettingInfoMsg, mao_files.Count));
                                }
                                mao_files.Add(file.id, file);
                            }
                        }
                    }
                }

                var folders = resFolder.folder.folders;
                if (folders != null)
                {
                    foreach (var folder in folders)
                    {
                        var res = await processMAOFolderAsync(folder.id, sw);
                        if (!res)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Outcome of one fetch: Ok continues, Skip drops the item, Retry fetches again, and
            /// Exit stops the run with task_res already set.
            /// </summary>
            enum ResCheck
            {
                Ok,
                Exit,
                Skip,
                Retry
            }

            /// <summary>
            /// Decides what to do with a folder fetch and records successfully fetched folder ids.
            /// A cancel request overrides any result. A false prompt answer falls through to check,
            /// which turns a failure into Exit.
            /// </summary>
            private async Task<ResCheck> checkAndRegister(long? folder_id, Procore.TaskFolderInfo.Res res)
            {
                // Cancellation is folded into the result first, so a pending cancel always wins
                // over a skip prompt.
                if (progress?.isCancelRequest() == true)
                    res.resInfo.res = Result.UserCancel;
                if (res.resInfo.res == Result.UserCancel)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk && (requestSkip != null))
                {
                    var ans = await requestSkipAsync(folder_id, null, null, null, res.resInfo);
                    if (ans == null)
                    {
                        return ResCheck.Retry;
                    }
                    if (ans == true)
                    {
                        return ResCheck.Skip;
                    }
                }
                if (!check(res.resInfo))
                    return ResCheck.Exit;
                // A successful reply with no folder, such as a cache miss, is treated as skipped.
                if (res.folder == null)
                    return ResCheck.Skip;
                // From now on this folder is read from cache for the rest of the run.
                if (!processed_folders.Contains(res.folder.id))
                    processed_folders.Add(res.folder.id);

                return ResCheck.Ok;
            }

            /// <summary>
            /// Same decision rules as checkAndRegister, for file fetches, without the null check or
            /// the id recording.
            /// </summary>
            private async Task<ResCheck> check(long? file_id, Procore.TaskFileInfo.Res res)
            {
                if (progress?.isCancelRequest() == true)
                    res.resInfo.res = Result.UserCancel;
                if (res.resInfo.res == Result.UserCancel)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk && (requestSkip != null))
                {
                    var ans = await requestSkipAsync(null, file_id, null, null, res.resInfo);
                    if (ans == null)
                    {
                        return ResCheck.Retry;
                    }
                    if (ans == true)
                    {
                        return ResCheck.Skip;
                    }
                }
                if (!check(res.resInfo))
                    return ResCheck.Exit;
                return ResCheck.Ok;
            }

            /// <summary>
            /// Checks for cancellation and adds inc to the overall progress. It returns false after
            /// recording UserCancel, and always returns true without a reporter.
            /// </summary>
            private bool checkProgress(float inc)
            {
                if (progress == null)
                    return true;
                if (progress.isCancelRequest())
                {
                    doAnswer(new ResultInfo(Result.UserCancel));
                    return false;
                }
                if (inc != 0)
                {
                    progress.inc(inc);
                }
                return true;
            }

            /// <summary>
            /// Format string for the slow-collection progress text. Its single argument is the
            /// number of files found so far.
            /// </summary>
            public static string GettingInfoMsg { get; set; }

            /// <summary>
            /// Asks through requestSkip and completes with true to skip, false to stop, or null to
            /// retry. After a cancel it answers false at once without asking.
            /// </summary>
            private Task<bool?> requestSkipAsync(long? folder_id, long? file_id, File file, FileVersion file_version, ResultInfo resInfo)
            {
                var tcs = new TaskCompletionSource<bool?>();
                lock (tcs_access)
                {
                    if (cancel_request)
                    {
                        tcs.SetResult(false);
                        return tcs.Task;
                    }
                    tcs_current = tcs;
                }

                requestSkip(project, folder_id, file_id, file, file_version, resInfo, (bool? skip) =>
                {
                    lock (tcs_access)
                    {
                        // Only the prompt that is still current is completed. If cancel already
                        // answered it with false, a late user reply is dropped.
                        if(tcs_current == tcs)
                        {
                            tcs_current = null;
                            tcs.TrySetResult(skip);
                        }
                    }
                });

                return tcs.Task;
            }

            /// <summary>
            /// Errors that will not go away by themselves. Skipping after them also clears the
            /// item's MAO flag, so later runs stop retrying it.
            /// </summary>
            private bool IsSkipCleanMAO(ResultInfo resInfo)
            {
                return (resInfo.res == Result.NotAccess) || (resInfo.res == Result.Locked) || (resInfo.res == Result.WrongPassword);
            }

        }

        /// <summary>
        /// Procore settings for the shared CDE base class, which handles token info, login and
        /// project attach rights generically. Only LoggedInUrl is called from this file.
        /// </summary>
        internal class ProcoreInstance : CDE.CDEBase
        {
            private static ProcoreInstance _instance;
            public static ProcoreInstance Instance
            {
                get
                {
                    // Created on first access and kept for the process lifetime.
                    if (_instance == null)
                        _instance = new ProcoreInstance();
                    return _instance;
                }
            }

            /// <summary>
            /// Maps the base class's generic operations to the Procore Web methods and project
            /// rights used in this file.
            /// </summary>
            protected override Params CreateParams()
            {
                return new Params
                {
                    ProviderName = amazon.lib.Procore.ExternalServiceName,
                    externalServiceName = amazon.lib.Procore.ExternalServiceName,
                    TokenInfoMethods = Web.Methods.procoreTokenInformation,
                    LoginMethod = Web.Methods.procoreLoggedIn,
                    ProjectAttachMethod = Web.Methods.projectAttachProcore,
                    ProjectDetachMethod = Web.Methods.projectDetachProcore,
                    ProjectAttachRight = Marker.OP.ExternalGeneralResourcesLinksUse,
                    ProjectDetachRight = Marker.OP.ExternalGeneralResourcesLinksDelete,
                };
            }

            protected internal override void updateExternalLinks(ralveto.Project prj, JsonData response, ExternalLinksData externalLinksData)
            {
                // Procore links are set by Procore's own attach/detach requests (prj.onExternalLinksChanged), not through this override.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Turns a Procore error body such as {"error":{"message":"No access","code":"403"}} into
        /// 'No access' [403]. It returns null when there is no error object and an empty string
        /// when parsing fails, and the caller ignores both.
        /// </summary>
        internal static string parseErrorResponse(string response)
        {
            try
            {
                var ret_val = (string)null;
                var responseObject = JsonDocument.Parse(response).RootElement;
                // A missing message or code, or a non-string value, throws and is handled by the
                // catch below, so this method never throws.
                if(responseObject.TryGetProperty("error", out var errorProperty)){
                    ret_val = "'" + errorProperty.GetProperty("message").GetString() + "' [" + errorProperty.GetProperty("code").GetString() + "]";
                }
                return ret_val;
            }
            catch (Exception ex)
            {
                Log.Write("Forge: failed to parse error response " + response + " (" + ex.Message + ")");
                return string.Empty;
            }
        }
    }
}
