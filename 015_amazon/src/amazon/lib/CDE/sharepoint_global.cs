using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ralveto;
using LitJson;
using Newtonsoft.Json.Linq;
using SQLite;
using Evvirel;
using vim;
using static ralveto.Project.CDEsCache;
using static ralveto.Utils.GlobalConfig;
using Diag = System.Diagnostics;
using LogStopwatch = ralveto.Utils.LogStopwatch;

namespace amazon.lib.CDE
{
    public partial class SharePoint : CDEBase
    {
        public const string ExternalServiceName = "sharepoint";

        #region vars

        private SPSite CurrentSPSite;

        #endregion vars

        #region cache file functions

        private static string GetCachedFileName(string hostName, string site, string file_id, string file_version_id)
        {
            // The site is normalised to its local form before hashing so that a URL and a local
            // path for the same site give the same hash.
            string local_site = ToLocalPath(site);
            uint host_hash = vim.Hash.Int(hostName);
            uint site_hash = vim.Hash.Int(local_site);
            // The name has exactly four '_'-separated parts (host hash, site hash, file id,
            // version id); ParseCachedFileName relies on that count, so a file id containing '_'
            // produces a name that does not parse.
            return $"{host_hash}_{site_hash}_{file_id}_{file_version_id}";
        }

        /// <summary>
        /// Inverse of GetCachedFileName, but hostName and site come back as hash strings, not the
        /// original values. Returns false when there are not exactly four parts or the version part
        /// is not an int; the out values are then null and 0.
        /// </summary>
        public static bool ParseCachedFileName(string name, out string hostName, out string site, out string file_id, out int file_version_id)
        {
            string[] parts = name.Split('_');
            if (parts is not null && parts.Length == 4)
            {
                hostName = parts[0];
                site = parts[1];
                file_id = parts[2];
                // Only the version id is checked for format; the first three parts are accepted as
                // they are.
                return int.TryParse(parts[3], out file_version_id);
            }

            hostName = site = file_id = null;
            file_version_id = 0;
            return false;
        }
        #endregion

        private static string GetSiteLocalPath(string siteUrl) =>
            Project.CDEsCache.SharepointToLocalPath(siteUrl);

        #region Check Project

        /// <summary>
        /// Convenience form that always resolves host and site from the project link, because both
        /// start as null.
        /// </summary>
        public static (string hostName, string site, ResultInfo projectResult) CheckProjectHostNameAndSite(Project project)
        {
            string hostName = null, site = null;
            var res = CheckProjectHostNameAndSite(project, ref hostName, ref site);
            return (hostName, site, res);
        }

        /// <summary>
        /// Host and site are read from the project only when at least one of them is null or empty;
        /// if both are given, they are returned unchanged with Ok, and the project is not checked.
        /// A null project with missing values also returns Ok, leaving them null.
        /// </summary>
        internal static ResultInfo CheckProjectHostNameAndSite(Project project, ref string hostName, ref string site)
        {
            if (string.IsNullOrEmpty(site) || string.IsNullOrEmpty(hostName))
            {
                if (project is not null)
                {
                    ResultInfo resInfo = checkProjectNullOrValid(project);
                    if (!resInfo.IsOk)
                        return resInfo;

                    var sij = project.Params.ExternalLinks;
                    var spi = sij?.sharepoint;

                    // Both the related id (site) and the company id (host) are required; a link
                    // with only one of them counts as absent.
                    if (spi is null || spi.relatedIdString is null || spi.externalCompanyIdString is null)
                    {
                        return new ResultInfo(Result.SPMsg, "Not exist sharePoint link");
                    }

                    hostName = spi.externalCompanyIdString;
                    // The site is stored in local-path form so it matches the keys used in the
                    // cache tables and file names.
                    site = GetSiteLocalPath(spi.relatedIdString);
                }
            }
            return ResultInfo.Ok;
        }

        #endregion

        #region GC

        /// <summary>
        /// Removes SharePoint cache data the project no longer needs. Errors are logged and
        /// swallowed, so the caller always gets the list, possibly empty.
        /// </summary>
#if SHAREPOINT_GC_STEPS // out of the build: the steps SharePoint.GarbageCollect (SharePoint.FilesAndGC.cs) takes in full, which the #else body runs
        public static IReadOnlyList<Project.GCLastOpenFile> GC(Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, IEnumerable<Project.IContent> all_content)
        {
            const string logPrefix = "SharePoint.CG";
            var res = new List<Project.GCLastOpenFile>();

            using (LogStopwatch.New(logPrefix))
                try
                {
                    var cdesCache = project.cdesCache;
                    string projectSite = null;
                    string projectHostName = null;

                    ResultInfo resInfo = checkProjectNullOrValid(project);
                    if (!resInfo.IsOk)
                        return res;

                    // Both refs start as null, so host and site always come from the project link
                    // here.
                    resInfo = CheckProjectHostNameAndSite(project, ref projectHostName, ref projectSite);
                    if (!resInfo.IsOk)
                        return res;

                    var alreadyCheckedFolderIds = new HashSet<string>();
                    bool hasRemovedSharePointData = false;

                    // Cached folders are updated in a committing transaction before the file scan;
                    // the later steps only read, and use rolling-back transactions.
                    cdesCache.try_transaction_commit(GCUpdateCachedFolders);

                    string sharepointFolder = Path.Combine(cdesCache.Folder, ExternalServiceName);
                    if (!Directory.Exists(sharepointFolder))
                        return res;

                    var files = new DirectoryInfo(sharepointFolder).GetFiles();
                    if (files is null)
                        return res;

                    var fileMap = new Dictionary<string, GCItem>();

                    foreach (var file in files)
                    {
                        var fname = file.Name;
                        if (!".".Equals(fname) && !"..".Equals(fname))
                        {
                            if (ParseCachedFileName(fname, out var hostName, out var site, out var file_id, out var file_version_id))
                            {
                                // Names are unique within one directory listing, so Add does not
                                // throw on a duplicate key.
                                fileMap.Add(fname, new GCItem() { file = file, host_name_id = hostName, site_id = site, file_id = file_id, version_id = file_version_id });
                            }
                            else
                            {
                                try
                                {
                                    file.Delete();
                                }
                                catch (Exception e)
                                {
                                    Log.Write(e.ToString());
                                }
                            }
                        }
                    }

                    // Opened content is only considered when the caller passes it; with null,
                    // nothing is kept on that account.
                    if (all_content is not null)
                        cdesCache.try_transaction_rollback(GCKeepOpenedContent);

                    // check opens
                    if (marker_api is not null && marker_api.IsOpen())
                    {
                        marker_api.GetAllLoaded(out var markers);
                        cdesCache.try_transaction_rollback(GCKeepLoadedMarkers);
                    }

                    cdesCache.try_transaction_rollback(GCCheckFiles);
                    cdesCache.try_transaction_rollback(GCCheckFolders);
                    cdesCache.try_transaction_rollback(GCCheckFileVersions);
                }
                catch (Exception e) { Log.Write(e.ToString()); }

            return res;
        }
#else
        public static IReadOnlyList<Project.GCLastOpenFile> GC(Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, IEnumerable<Project.IContent> all_content)
        {
            var res = new List<Project.GCLastOpenFile>();
            GarbageCollect(project, settings, all_content, res);
            return res;
        }
#endif

        #endregion

        #region public functions

        /// <summary>
        /// Resolves host and site from the project first; on failure nothing is marked and the
        /// error is returned.
        /// </summary>
        public ResultInfo SetMAO(Project project, List<string> folders, List<string> files, bool value)
        {
            var (hostName, site, resInfo) = CheckProjectHostNameAndSite(project);
            if (!resInfo.IsOk)
            {
                Log.Write($"SetMAO failed: {resInfo}");
                return resInfo;
            }

            this.SetMAO(project, hostName, site, folders, files, value);

            return ResultInfo.Ok;
        }

        public void SetMAO(Project project,
                           string hostName,
                           string site,
                           List<string> folders,
                           List<string> files,
                           bool value)
        {
            // Every folder and file record touched is stamped with host and site in local-path
            // form, so cache lookups by host and site find them again.
            CDEBase.SetMAO<sharePointFolderInfo, sharePointFileInfo, string>(project, folders, files, value, GetShortId, null,
                (folder, file, _) =>
                {
                    if (folder is not null)
                    {
                        folder.host_name = hostName;
                        folder.site = ToLocalPath(site);
                    }

                    if (file is not null)
                    {
                        file.host_name = hostName;
                        file.site = ToLocalPath(site);
                    }
                });
        }

        public bool IsFolderMAO(Project project, string folder_id)
        {
            return CDEBase.IsFolderMAO<sharePointFolderInfo>(project, folder_id, GetShortId);
        }

        public bool IsFileMAO(Project project, string file_id)
        {
            return CDEBase.IsFileMAO<sharePointFileInfo>(project, file_id);
        }

        #endregion

        #region download marked as offline

        public override Task<ResultInfo> DownloadFilesMAOAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, Project project)
        {
            // Stays null unless the progress reporter can ask about skipping; downstream code then
            // gets no skip callback.
            Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>> requestSkip = null;

            if (pr is ISkipContentProgressReporter skipper)
            {
                // it means caller supports requesting skipping before downloading at least one file
                requestSkip = async (prj, item, file_version, resInfo, answer) =>
                {
                    // The reporter's answer is turned into a nullable bool and passed back through
                    // the callback rather than returned.
                    var r = await skipper.RequestSkipContentAsync(prj, item, file_version, resInfo).ConfigureAwait(false); // m.b need redirect to main, since it is some platform specific stuff

                    answer.Invoke(vim.AppOp.ProgressReporter.ToBool(r));
                };
            }

            var progress = new RevisionControl.ProgressAsyncBridge(ctx, pr);

            var tcs = new TaskCompletionSource<ResultInfo>();

            // The bridge is disposed before the result is set, so it is no longer in use when
            // awaiting code resumes.
            RequestDownloadFilesMAO(project, (prj, resInfo) =>
            {
                progress.Dispose();
                tcs.SetResult(resInfo);
            }, requestSkip, progress);

            return tcs.Task;
        }

        /// <param name="requestSkip">called from background thread</param>
        public void RequestDownloadFilesMAO(Project project, Action<Project, ResultInfo> answer, Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>> requestSkip = null, ralveto.ProgressAsyncInterface progress = null)
        {
            // With no answer callback, nothing is started at all.
            if (answer is null)
                return;

            Task.Run(() =>
            {
                Task<TaskDownloadFilesMAO.Res> t = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
                // The continuation runs regardless of the task's outcome; t.Result rethrows a
                // failure, which is logged and then passed to answer as an error.
                t.ContinueWith((t) =>
                {
                    // answer to in other thread, otherwise deadlock can occure(because not only shell always runs in the main thread)
                    try
                    {
                        var res = t.Result;
                        answer.Invoke(res.project, res.resInfo);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        if (t.IsFaulted || t.IsCanceled)
                            answer.Invoke(project, new ResultInfo(Result.SPMsg, e.Message, e));
                    }
                });
            });
        }

        public static Task<TaskDownloadFilesMAO.Res> RequestDownloadFilesMAOAsync(Project project, Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>> requestSkip = null, ralveto.ProgressAsyncInterface progress = null)
        {
            Task<TaskDownloadFilesMAO.Res> t = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
            return t;
        }

        /// <summary>Get file marked as offline that suitable for the Evvirel Fts</summary>
        public IReadOnlyList<SPFile> GetCachedMaoFilesSuitableForFts(Project project)
        {
            SPFile deserializer(string body)
            {
                var resp = new AnswerFileInfo(body);
                return resp?.file;
            };

            return GetCachedMaoFilesSuitableForFts<SPFile, sharePointFileInfo>(project, deserializer);
        }
        #endregion

        /// <summary>
        /// On a failed host or site check, answer is called synchronously on the calling thread,
        /// not queued to the main thread.
        /// </summary>
        public void RequestFileVersions(Project project, string item_id, bool revertOrder, Action<Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            (var hostName, var site, var resInfo) = CheckProjectHostNameAndSite(project);
            if (!resInfo.IsOk)
            {
                answer.Invoke(project, resInfo, null);
                return;
            }
            RequestFileVersions(project, hostName, site, item_id, revertOrder, answer, answerToMainThread, from_cache);
        }

        public void RequestFileVersions(Project project, string hostName, string site, string item_id, bool revertOrder, Action<Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Log.Write(LogFlag.SharePoint, "Sharepoint.RequestFileVersions");

            #region prepare

            // Shared completion path: after a live request, success writes the response to the
            // cache and failure may fall back to cached data; cache reads skip both.
            Action<ResultInfo, AnswerItemVersions> doAnswer = (resInfo, versions) =>
            {
                if (IsProjectOk(project) && !from_cache)
                {
                    if (resInfo.IsOk)
                    {
                        var cdesCache = project.cdesCache;
                        // Upserts one versions row keyed by item, host and site, so repeated
                        // requests overwrite the body instead of adding rows.
                        cdesCache.try_transaction_commit((SQLiteConnection dbc) =>
                        {
                            var response = versions.ToJson();
                            var existingVersions = Project.CDEsCache.SharepointGetFileVersions(dbc, item_id, hostName, site);
                            if (existingVersions is not null)
                            {
                                existingVersions.body = response;
                                existingVersions.updated_at = DateTime.UtcNow;
                                dbc.Update(existingVersions);
                            }
                            else
                            {
                                existingVersions = new sharePointFileVersions
                                {
                                    file_id = item_id,
                                    host_name = hostName,
                                    site = site,
                                    body = response,
                                    updated_at = DateTime.UtcNow
                                };
                                dbc.Insert(existingVersions);
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    else if (useCache(resInfo))
                    {
                        var cdesCache = project.cdesCache;
                        cdesCache.try_transaction_rollback((SQLiteConnection dbc) =>
                        {
                            // load from cache
                            var existingVersions = Project.CDEsCache.SharepointGetFileVersions(dbc, item_id, hostName, site);
                            if (!string.IsNullOrEmpty(existingVersions?.body))
                                versions = new AnswerItemVersions(existingVersions.body);
                            else
                                Log.Write(LogFlag.SharePoint, $"Sharepoint.RequestFileVersions: no versions info in cache for item: '{item_id}'");

                            return ResultInfo.Ok;
                        });
                    }
                }

                // A null answer is allowed here, but the early error returns above call answer
                // directly and need it to be set.
                if (answer is not null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() =>
                        {
                            answer(project, resInfo, versions);
                        });
                    }
                    else
                    {
                        answer(project, resInfo, versions);
                    }
                }
            };

            #endregion prepare

            if (!IsProjectOk(project, out var resInfo_2))
            {
                answer(project, resInfo_2, null);
                return;
            }

            ResultInfo resInfo_1 = CheckProjectHostNameAndSite(project, ref hostName, ref site);
            if (!resInfo_1.IsOk)
            {
                answer(project, resInfo_1, null);
                return;
            }

            // A cache read never hits the network. A missing row gives Ok with null versions, not
            // an error.
            if (from_cache)
            {
                AnswerItemVersions versions = null;

                var cdesCache = project.cdesCache;
                var resInfo = cdesCache.try_transaction_rollback((SQLiteConnection dbc) =>
                {
                    var existingVersions = Project.CDEsCache.SharepointGetFileVersions(dbc, item_id, hostName, site);
                    if (existingVersions is not null && !string.IsNullOrEmpty(existingVersions.body))
                        versions = new AnswerItemVersions(existingVersions.body);

                    return ResultInfo.Ok;
                });

                doAnswer(resInfo, versions);

                return;
            }

            #region do request
            #region ApiRequest.oauth_requestString.request

            requestApi(hostName, project, delegate (Web.SendRequestAsyncArgs args)
            {
                string productUrl = ComposeUrl(hostName, site);
                // The $expand and $orderby query is appended afterwards with '?', so the URL from
                // buildFileDownloadUrl must not contain a query already.
                args.requestString = buildFileDownloadUrl(productUrl, item_id, FileOp.Versions, 0);
                // Ordering by ID gives version creation order; revertOrder puts the newest first.
                var orderby = Uri.EscapeDataString("ID " + (revertOrder ? "desc" : "asc"));
                args.requestString += "?$expand=CreatedBy&$orderby=" + orderby; // CreatedBy in the sharepoint api is the owner of the version

                return args;
            }, delegate (ResultInfo resInfo, string response)
            {
                if (resInfo.IsOk)
                {
                    try
                    {
                        var versions = new AnswerItemVersions(response);
                        doAnswer(resInfo, versions);
                    }
                    catch (Exception e)
                    {
                        Log.Write("SharePoint.RequestItemVersions.Error: {0} parse response: {1}", e.Message, response);
                        // A body that cannot be parsed is reported as an SPParseResponse error
                        // with null versions, which still goes through doAnswer and so may fall
                        // back to the cache.
                        doAnswer(new ResultInfo(Result.SPParseResponse, "SharePoint.RequestItemVersions.Error parse response", e), null);
                    }
                }
                else
                {
                    doAnswer(resInfo, null);
                }
            });

            #endregion ApiRequest.oauth_requestString.request
            #endregion do request
        }

        /// <summary>
        /// Calls to this method are left out of builds without DEBUG, so their arguments are not
        /// evaluated there.
        /// </summary>
        [Diag.Conditional("DEBUG")]
        private static void LogResponseSize(string key, string response)
        {
        }

        #region static

        static SharePoint _instance;
        /// <summary>
        /// Lazy singleton without locking; concurrent first access can create more than one
        /// instance.
        /// </summary>
        public static SharePoint Instance => (_instance is null ? _instance = new SharePoint() : _instance);

        #endregion static

        #region vars and props

        #region CDEBase

        protected override CDEBase.Params CreateParams()
        {
            return new Params()
            {
                ProjectChangeShortcutsMethod = Web.Methods.projectChangeShortcutsSharePoint,
                ProviderName = ExternalServiceName,
                externalServiceName = ExternalServiceName,
                TokenInfoMethods = Web.Methods.sharePointTokenInformation,
                LoginMethod = Web.Methods.sharePointLoggedIn,
                ProjectAttachMethod = Web.Methods.projectAttachSharePoint,
                ProjectDetachMethod = Web.Methods.projectDetachSharePoint,
                ProjectAttachRight = vim.Marker.OP.ProjectAttachSharePoint,
                ProjectDetachRight = vim.Marker.OP.ProjectDetachSharePoint,
                UseProjectUUID = true
            };
        }

        public override bool IsHostNameRequired
        {
            get
            {
                return true;
            }
        }

        public override bool IsResourceIdentifierUrl => true;

        #endregion CDEBase
        #endregion vars and props

        #region private functions

        private static string ComposeUrl(string hostName, string sitePath)
        {
            // An absolute site URL is used as it is, and hostName is ignored.
            if (Project.CDEsCache.IsAbsoluteUrl(sitePath))
            {
                return sitePath;
            }

            hostName = HostNameFromResourceIdentifier(hostName);
            string url = EnsureHasSchema(hostName);
            // A relative "sites..." path replaces any existing "sites" segment of the host URL, or
            // is appended when there is none. For example, with a host ending in ".../sites/a/"
            // and site "sites/b", the result ends in ".../sites/b/". Other relative paths leave
            // the URL as the host alone.
            if (!hostName.EndsWith(sitePath, StringComparison.InvariantCultureIgnoreCase) && sitePath.StartsWith("sites", StringComparison.OrdinalIgnoreCase))
            {
                var i = url.IndexOf("sites", StringComparison.OrdinalIgnoreCase);
                if (i < 0)
                {
                    url += sitePath;
                }
                else
                {
                    url = url.Substring(0, i) + sitePath;
                }
            }
            // A trailing '/' is always added, because callers append "_api/..." directly.
            if (!url.EndsWith("/"))
            {
                url += "/";
            };
            return url;
        }

        #region Externals

        protected internal override void updateExternalLinks(Project prj, JsonData response, ExternalLinksData externalLinksData)
        {
            updateExternalLinks(prj, response, null, (externalLinks, shortcuts) =>
            {
                var old = externalLinks.sharepoint;
                ProjectExternalLinks.SharePoint data = null;

                //drop link or shortcuts data
                if (shortcuts is not null || (externalLinksData?.IsValid ?? false))
                {
                    // Existing link data is updated in place so that fields not set here survive.
                    data = old ?? new ProjectExternalLinks.SharePoint();

                    if (externalLinksData is not null)
                    {
                        data.externalSiteName = externalLinksData.externalProjectName;
                        data.relatedIdString = externalLinksData.relatedId;
                        data.externalCompanyIdString = externalLinksData.externalCompanyId;
                        data.externalCompanyName = externalLinksData.externalCompanyName;
                    }

                    // Shortcuts are always overwritten, even with null, whenever the link is kept.
                    data.shortcuts = shortcuts;
                }

                externalLinks.sharepoint = data;
            }, () =>
            {
                SetToken(null);
            });
        }

        public static void RequestTrimUrl(string url, Action<ResultInfo, string> answer)
        {
            url = ValidateHostname(url);
            Web.RequestTry(Web.Methods.sharepointTrimUrl, delegate (ResultInfo resInfo, JsonData data, bool CompletedSynchronously)
            {
                if (answer is not null)
                {
                    MainThreadActions.Add(delegate ()
                    {
                        string hostName = null;
                        if (resInfo.IsOk)
                        {
                            if (data is not null)
                                data.TryGetValue(RESOURCE_IDENTIFIER, out hostName);
                            else
                                Log.Write("RequestTrimUrl : data is null");
                        }

                        answer(resInfo, hostName);
                    });
                }
            },
            RESOURCE_IDENTIFIER, ResourceIdentifier(url)
            );
        }

        public override string LoggedInUrl(string hostName)
        {
            Log.Write(LogFlag.SharePoint, "Sharepoint.LoggedInUrl");
            return LoggedInUrlWithParams(true, RESOURCE_IDENTIFIER, ResourceIdentifier(hostName));
        }

        public void RequestCheckLoggedInCompany(string hostName, Action<bool> answer)
        {
            Log.Write(LogFlag.SharePoint, "Sharepoint.RequestCheckLoggedInCompany");
            // Only the token result is used; the answer is true exactly when the token request
            // succeeded.
            var data = CreateTokenParams(hostName);
            requestToken(data, null, (resInfo, token, tokenLogin) =>
            {
                MainThreadActions.Add(() =>
                {
                    answer(resInfo.IsOk);
                });
            }, true);
        }

        #endregion Externals
        #endregion private functions

        #region Evvirel functions

        private string GetFolderFullId(string url, string folder_id)
        {
            return url + "_api/web/GetFolderById('" + folder_id + "')";
        }

        private string GetShortId(string folder_id) => folder_id;

        /// <summary>
        /// An empty folder_id and an invalid project are reported synchronously. Cache reads skip
        /// the host and site check, so lookups may run with null host and site.
        /// </summary>
        public void RequestFolderInfo(Project project, string folder_id, Action<Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache = false, bool expandParentFolder = true)
        {
            Log.Write(LogFlag.SharePoint, "Sharepoint.RequestFolderInfo");
            #region check arg

            var (hostName, site, resInfo_1) = CheckProjectHostNameAndSite(project);

            if (string.IsNullOrEmpty(folder_id))
            {
                answer(project, new ResultInfo(Result.SPInvalidFolderId, "SharePoint.RequestFolderInfo.folder_id == null"), null);
                return;
            }

            if (!IsProjectOk(project, out var resInfo_2))
            {
                answer(project, resInfo_2, null);
                return;
            }

            if (from_cache)
            {
                AnswerFolderInfo folder = null;

                var cdesCache = project.cdesCache;
                var resInfo = cdesCache.try_transaction_rollback(dbc =>
                {
                    var cachedFolder = Project.CDEsCache.SharepointGetFolderInfo(dbc, folder_id, hostName, site);
                    // No cached row gives Ok with a null folder.
                    if (!string.IsNullOrEmpty(cachedFolder?.body))
                        folder = new AnswerFolderInfo(cachedFolder.body);

                    return ResultInfo.Ok;
                });

                answer(project, resInfo, folder);

                return;
            }

            if (!resInfo_1.IsOk)
            {
                answer(project, resInfo_1, null);
                return;
            }

            ////////////
            // SharePoint returns parent folder info on expand="ParentFolder"
            // it is used to get root folder id
            // In case if requested folder is root folder, then ParentFolder is null
            // so we need to request folder info without expand="ParentFolder"

            if (expandParentFolder)
            {
                // check valid has been done before
                var (root, _) = IsRootFolderId(project, folder_id);
                // Only a confirmed root disables the expand; null, meaning unknown, leaves it on.
                if (root == true)
                {
                    Log.Write($"Can't expandParentFolder for root folder. Forcing expandParentFolder to false");
                    expandParentFolder = false;
                }
            }

            // A root folder has no ParentFolder, so Properties is expanded instead.
            RequestSharePointFolderInfo(expandParentFolder ? "ParentFolder" /*SP.Folder*/ : "Properties" /*SP.Folder*/);
            #endregion check arg

            #region ApiRequest request

            void RequestSharePointFolderInfo(String spMethod)
            {
                requestApi(hostName, project, delegate (Web.SendRequestAsyncArgs args)
                {
                    string productUrl = ComposeUrl(hostName, site);
                    string sp_method = spMethod; //"SP.Folder" "SP.Web.GetFolderById" "SP.ResourcePath"
                    // folder_id is inserted into the quotes without escaping; an id containing a
                    // quote changes the request.
                    args.requestString = productUrl + "_api/web/GetFolderById('" + folder_id + "')?$expand=Files,Folders," + sp_method;

                    return args;
                }, delegate (ResultInfo resInfo, string response)
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            var folder = new AnswerFolderInfo(response);

                            LogResponseSize($"RequestFolderInfo [{folder_id}]", response);


                            // Unlike RequestFileVersions, every result here is sent to the main
                            // thread and answerToMainThread is ignored.
                            MainThreadActions.Add(delegate ()
                            {
                                answer(project, resInfo, folder);
                            });

                        }
                        catch (Exception e)
                        {
                            MainThreadActions.Add(delegate ()
                            {
                                answer(project, new ResultInfo(Result.SPParseResponse, e.Message, e), null);
                            });

                        }
                    }
                    else
                    {
                        MainThreadActions.Add(delegate ()
                        {
                            answer(project, resInfo, null);
                        });
                    }
                });
            }
            #endregion ApiRequest.request
        }

        /// <summary>
        /// Determines whether the folder is one of the shortcut folders of the project's SharePoint link
        /// </summary>
        /// <param name="prj">
        ///     sharePoint project
        /// </param>
        /// <returns>
        ///     null and the error if the check could not be done
        ///     <br>
        ///     otherwise true or false and ResultInfo.Ok
        ///     </br>
        /// </returns>
        public (bool?, ResultInfo) IsRootFolderId(Project prj, string folder_id)
        {
            if (!IsProjectOk(prj, out var resInfo))
                return (null, resInfo);

            var (hostName, site, resInfo_1) = CheckProjectHostNameAndSite(prj);
            if (!resInfo_1.IsOk)
                return (null, resInfo_1);

            // do look up in cached shortcuts
            var sls = prj.Params.ExternalLinks?.sharepoint?.shortcuts;
            // With no cached shortcuts the result is unknown (null) and an error, not false.
            if (sls?.Count > 0)
            {
                return ((sls.Exists(s => s.path_id == folder_id)), ResultInfo.Ok);
            }

            return (null, new ResultInfo(Result.SPParseResponse, "no sharePoint links"));
        }

        public Task<(Project, ResultInfo, AnswerFolderInfo)> RequestFolderInfoAsync(Project project, string folder_id, bool from_cache = false, bool expandParentFolder = true)
        {
            var result = new TaskCompletionSource<(Project, ResultInfo, AnswerFolderInfo)>();

            // answerToMainThread is false, but results are still sent through MainThreadActions,
            // so the task completes only when those actions run.
            Instance.RequestFolderInfo(project, folder_id, delegate (Project proj, ResultInfo resInfo, AnswerFolderInfo answer)
            {
                result.SetResult((proj, resInfo, answer));
            }, false, from_cache, expandParentFolder);

            return result.Task;
        }


        #endregion

        static private string ToLocalPath(string uriString) => Project.CDEsCache.SharepointToLocalPath(uriString);

        internal static sharePointFileInfo SharepointGetFileInfo(SQLiteConnection dbc, string id, string hostName = null, string site = null) =>
            Project.CDEsCache.SharepointGetFileInfo(dbc, id, hostName, site);

        private sharePointFolderInfo SharepointGetFolderInfo(SQLiteConnection dbc, string id, string hostName = null, string site = null) =>
            Project.CDEsCache.SharepointGetFolderInfo(dbc, id, hostName, site);

        public void RequestFileInfo(Project project, string file_id, Action<Project, ResultInfo, AnswerFileInfo> answer, bool answerToMainThread = true, bool shortRequest = false)
        {
            (var hostName, var site, var resInfo) = CheckProjectHostNameAndSite(project);
            if (!resInfo.IsOk)
            {
                answer.Invoke(project, resInfo, null);
                return;
            }
            RequestFileInfo(project, hostName, site, file_id, answer, answerToMainThread, shortRequest);
        }
    }
}
