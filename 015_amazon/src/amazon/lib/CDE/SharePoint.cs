using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using ralveto;
using vim;
using static amazon.lib.Web;
using static vim.Marker;
using GlobalConfig = ralveto.Utils.GlobalConfig;


namespace amazon.lib.CDE
{
    public partial class SharePoint : CDEBase {
        public void RequestFileInfo(ralveto.Project project, string hostName, string site, string file_id, Action<ralveto.Project, ResultInfo, AnswerFileInfo> answer,  bool answerToMainThread = true, bool shortRequest = false)
        {
            Log.Write(GlobalConfig.LogFlag.CDE, "Sharepoint.RequestFileInfo");

            if (answer == null) return;
            Action<ResultInfo, AnswerFileInfo> doAnswer = (_resInfo, file) =>
            {
                if (project != null && !project.IsDisposed) {
                    if (_resInfo.IsOk) {
                        project.cdesCache.try_transaction_commit(dbc => {
                            string body = file.ToJson();

                            string _file_id = file_id;

                            var entry = SharepointGetFileInfo(dbc, _file_id, hostName, site);

                            if (entry != null) {
                                entry.body = body;
                                entry.updated_at = DateTime.UtcNow;
                                dbc.Update(entry);
                            } else {
                                entry = new ralveto.Project.CDEsCache.sharePointFileInfo {
                                    file_id = _file_id,
                                    host_name = hostName,
                                    site = ToLocalPath(site),
                                    body = body,
                                    updated_at = DateTime.UtcNow
                                };
                                dbc.Insert(entry);
                            }

                            return ResultInfo.Ok;
                        });
                    } else if (useCache(_resInfo)) {
                        project.cdesCache.try_transaction_rollback(dbc => {
                            string _file_id = file_id;

                            var entry = SharepointGetFileInfo(dbc, _file_id, hostName, site);

                            if (entry != null && !string.IsNullOrEmpty(entry.body)) {
                                file = new AnswerFileInfo(entry.body);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                }
                if (answerToMainThread) {
                    MainThreadActions.Add(() => answer(project, _resInfo, file));
                } else {
                    answer(project, _resInfo, file);
                }
            };

            if (string.IsNullOrEmpty(file_id)) {
                answer(project, new ResultInfo(Result.CDE_FileIdIsNull, "SharePoint.RequestFileInfo.file_id == null"), null);
                return;
            }

            if (!IsProjectOk(project, out var resultInfo)) {
                answer(project, resultInfo, null);
                return;
            }

            var hostResInfo = CheckProjectHostNameAndSite(project, ref hostName, ref site);
            if (!hostResInfo.IsOk) {
                answer(project, hostResInfo, null);
                return;
            }


            requestApi(hostName, project, args => {
                    var hostUrl = ComposeUrl(hostName, site);
                    args.requestString = buildFileDownloadUrl(hostUrl, file_id, shortRequest ? FileOp.InfoShort : FileOp.Info);
                    return args;
                },
                (resInfo, response) => {
                    if (resInfo.IsOk) {
                        try {
                            var answerInfo = new AnswerFileInfo(response);
                            doAnswer(resInfo, answerInfo);
                        } catch (Exception e) {
                            Log.Write("SharePoint.RequestFileInfo.Error: " + e.Message + " parse response: " + response);
                            doAnswer(new ResultInfo(Result.CDE_FailedToParseResponse, "SharePoint.RequestFileInfo.Error parse response", e), null);
                        }
                    }
                    else {
                        doAnswer(resInfo, null);
                    }
                });
        }

        static string GetCachedFilePath(ralveto.Project.CDEsCache cache, string hostName, string site, string file_id, string file_version_id)
        {
            string file = GetCachedFileName(hostName, site, file_id, file_version_id);
            string sub_dir = Path.Combine(cache.Folder, ExternalServiceName);
            return Path.Combine(sub_dir, file);
        }

        public static string GetCachedFilePath(ralveto.Project project, string file_id, string file_version_id)
        {
            if (project == null) throw new System.ArgumentNullException("project is null");
            ( string hostName, string site, ResultInfo projectResult ) result = CheckProjectHostNameAndSite(project);
            string hostName = result.hostName;
            string site = result.site;
            ResultInfo resultReasons = result.projectResult;
            return GetCachedFilePath(project.cdesCache, hostName, site, file_id, file_version_id);
        }

        private static string buildFileDownloadUrl(string url, string fileId, FileOp fileOp, int versionId = 0) {
            string requestUrl = url;
            if (!requestUrl.EndsWith("/")) {
                requestUrl += "/";
            }

            string opString = "";
            switch (fileOp) {
                case FileOp.Info:
                    opString = "?$expand=Properties,ModifiedBy,Author";
                    break;
                case FileOp.InfoShort:
                    opString = "";
                    break;
                case FileOp.Download:
                    if (versionId > 0) {
                        opString = $"/Versions/GetById({versionId})/$value";
                    } else {
                        if (versionId < 0) {
                            Log.Write($"buildFileDownloadUrl: ignored unexpected versionId={versionId}");
                        }
                        opString = "/$value";
                    }
                    break;
                case FileOp.Author:
                    opString = "/Author";
                    break;
                case FileOp.Versions:
                    opString = "/Versions";
                    break;
                default:
                    break;
            }

            requestUrl += "_api/web/GetFileById('" + fileId + "')" + opString;
            return requestUrl;
        }

        public void RequestFileDownload(ralveto.Project project, string file_id, int? version_id, Action<ralveto.Project, ResultInfo, string, string, FileVersionShort, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Normal, bool answerToMainThread = true, int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1) {
            var result = CheckProjectHostNameAndSite(project);
            string hostName = result.hostName;
            string site = result.site;
            ResultInfo resultReasons = result.projectResult;
            if (!resultReasons.IsOk) {
                answer(project, resultReasons, null, null, null, null);
                return;
            }

            RequestFileDownload(project, hostName, site, file_id, version_id, answer, src,
                                answerToMainThread,
                                timeout, progress, numAttemps, priority, max_size);
        }

        public void RequestFileDownload(ralveto.Project project, string hostName, string site,
                                        string file_id, int? version_id,
                                        Action<ralveto.Project, ResultInfo, string, string, FileVersionShort, ralveto.Project.CDEsCache.FileExt> answer,
                                        ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Normal,
                                        bool answerToMainThread = true, 
                                        int timeout=0, ralveto.ProgressAsyncInterface progress=null, int numAttemps=-1, int priority=1, long max_size = -1) {
            Log.Write(GlobalConfig.LogFlag.CDE, "Sharepoint.RequestFileDownload");

            if (!IsProjectOk(project, out var resultInfo)) {
                answer(project, resultInfo, null, null, null, null);
                return;
            }

            var hostResInfo = CheckProjectHostNameAndSite(project, ref hostName, ref site);
            if (!hostResInfo.IsOk) {
                answer(project, hostResInfo, null, null, null, null);
                return;
            }

            Action<ResultInfo, string, string, FileVersionShort, ralveto.Project.CDEsCache.FileExt> doAnswer = (_resInfo, path, file, file_version, fileExt) => {
                if(answer != null) {
                    if(answerToMainThread) {
                        MainThreadActions.Add(() => answer(project, _resInfo, path, file, file_version, fileExt));
                    } else {
                        answer(project, _resInfo, path, file, file_version, fileExt);
                    }
                }
            };

            if (!version_id.HasValue) {
                onGotVersion(null, null);
            } else {
                RequestFileVersions(project, hostName, site, file_id, false, (prj, resInfo, answerVersions) => {
                    if (resInfo.IsOk) {
                        if ((answerVersions.versions.Find(v => v.ID == (int) version_id) is var version && version != null)) {
                            onGotVersion(version, null);
                        } else {
                            Log.Write("SharePoint.RequestFileDownload: no requested version (id = " + version_id + ") in answer, version_id = null");
                            onGotVersion(null, null);
                            answer(project, new ResultInfo(Result.NotFound, "SharePoint.RequestFileDownload: no requested version (id = " + version_id + ")"), null, null, null, null);
                        }
                    } else {
                        Log.Write("SharePoint.RequestFileDownload: version couldn't be requested, version_id = null");
                        onGotVersion(null, null);
                    }
                }, false);
            }

            void onGotVersion(FileVersionShort version, ResultInfo? ri) {
                var download_path = GetCachedFilePath(project.cdesCache, hostName, site, file_id, version?.ID.ToString());

                string dir = Path.GetDirectoryName(download_path);
                try {
                    if (!Directory.Exists(dir)) {
                        Directory.CreateDirectory(dir);
                    } else {
                        if (File.Exists(download_path)) {
                            Log.Write($"Sharepoint.RequestFileDownload: exist file for file_id: '{file_id}'");
                            doAnswer(ResultInfo.Ok, download_path, null, version, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.FromDownloadingTask));
                            return;
                        }
                    }
                } catch (Exception e) {
                    var result = RevisionControl.ProcessAsyncExceptionInfo(e);
                    doAnswer(result, null, null, null, null);
                    return;
                }

                if (!LastConnected) {
                    doAnswer(new ResultInfo(Result.CDE_NotConnected), null, null, null, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.NetworkSideIssue));
                    return;
                }

                var args = DownloadFileTryArgs();

                string hostUrl = ComposeUrl(hostName, site);
                args.requestString = buildFileDownloadUrl(hostUrl, file_id, FileOp.Download, version?.Url != null ? version.ID : 0);
                args.metadata = new NameValueCollection();

                string[] parameters = CreateTokenParams(hostName);

                requestToken(parameters, null, (result2, sense) => {
                    if (!result2.IsOk) {
                        doAnswer(result2, null, null, null, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.NotFoundInCDE));
                        return;
                    }

                    args.metadata.Add("Authorization", $"Bearer {sense}");
                    _requestFileDownload(result => {
                        if (result.IsOk) {
                            doAnswer(ResultInfo.Ok, download_path, file_id, version, null);
                        } else {
                            doAnswer(result, null, null, null, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.NotFoundInCDE));
                        }
                    });
                });

                void _requestFileDownload(Action<ResultInfo> doAnswerCallback) {
                    files_Download(
                        null,
                        // downloadUrl
                        args.requestString,
                        // Параметры метода
                        new System.Collections.Specialized.NameValueCollection {},
                        // NameValue metadata - параметры для запроса
                        args.metadata,
                        // В каком кодировке слать запросы
                        Encoding.GetEncoding("windows-1251"), download_path,
                        // Параметры по умолчанию
                        timeout, progress: progress, numAttemps: numAttemps, priority: priority, 
                        max_size: max_size,
                        answer: (result, data) => {
                            if (result.IsOk) {
                                Log.Write("SharePoint.RequestFileDownload: downloaded file for file_id: '" + file_id + "'");
                                doAnswerCallback(result);
                            } else if (result.HasStatusCode(ralveto.Project.CDEsCache.HttpStatusCodeCanceled)) {
                                doAnswerCallback(result);
                            } else {
                                doAnswerCallback(result);
                            }
                        },
                        progressCallback: (received_bytes, total_bytes, percents) => {
#if !DISABLE_DORVILIN && CLOUD_CACHE_PROGRESS_L2 // win32 ver; the hub's cache progress (vim.Project.CloudCacheRequestProgressL2) is not in the tree
							vim.Project.CloudCacheRequestProgressL2.progress(FormatPercentProgress("SharePoint.", received_bytes, total_bytes, percents));
#endif
						});
                }
            }
        }

        public override string GetCachedFilePath(ralveto.Project.CDEsCache cdesCache, ralveto.Project.CDELink link) {
            string path = null;
            var cache = cdesCache;
            cache.try_transaction_rollback(dbc => {
                var info = SharepointGetFileInfo(dbc, link.FileId, link.CompanyId, link.ProjectId);
                if (info != null && !string.IsNullOrEmpty(info.body)) {
                    var file = new AnswerFileInfo(info.body).file;
                    path = GetCachedFilePath(cache, info.host_name, info.site, file.UniqueId, file.UIVersion.ToString());
                }
                return ResultInfo.Ok;
            });
            return path;
        }
        
        public void RequestFileDownloadInt(ralveto.Project project, SPFile item, FileVersionShort version, 
                                           Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Normal,
                                           bool answerToMainThread = true,
                                           int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1
                                            ) {
            var result = CheckProjectHostNameAndSite(project);
            string hostName = result.hostName;
            string site = result.site;
            ResultInfo resultReasons = result.projectResult;
            if (!resultReasons.IsOk) {
                answer(project, resultReasons, null, null);
                return;
            }

            RequestFileDownloadInt(project, hostName, site, item, version, answer, src, answerToMainThread,
                                timeout, progress, numAttemps, priority
            );
        }

        public void RequestFileDownloadInt(ralveto.Project project, string hostName, string site,
                                           SPFile item, FileVersionShort version, 
                                           Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Normal,
                                           bool answerToMainThread = true,
                                            int timeout=0, ralveto.ProgressAsyncInterface progress=null, int numAttemps=-1, int priority=1
                                            ) {

            if (!IsProjectOk(project, out var resultInfo)) {
                answer(project, resultInfo, null, null);
                return;
            }

            var hostResInfo = CheckProjectHostNameAndSite(project, ref hostName, ref site);
            if (!hostResInfo.IsOk) {
                answer(project, hostResInfo, null, null);
                return;
            }

            string file_id = item.id;
            version = version ?? FileVersionShort.CreateFromFile(item);

            Action<ResultInfo, string, ralveto.Project.CDEsCache.FileExt> doAnswer = (_resInfo, path, fileExt) => {
                if(answer != null) {
                    if(answerToMainThread) {
                        MainThreadActions.Add(() => answer(project, _resInfo, path, fileExt));
                    } else {
                        answer(project, _resInfo, path, fileExt);
                    }
                }
            };

            string download_path = GetCachedFilePath(project.cdesCache, hostName, site, item.UniqueId, version?.ID.ToString());

            string dir = Path.GetDirectoryName(download_path);
            try {
                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                } else {
                    if (File.Exists(download_path)) {
                        Log.Write("Sharepoint.RequestFileDownloadInt: exist file for item: '" + (item.Name ?? item.id) + "'");
                        doAnswer(ResultInfo.Ok, download_path, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.FromDownloadingTask));
                        return;
                    }
                }
            } catch (Exception e) {
                var result = RevisionControl.ProcessAsyncExceptionInfo(e);
                doAnswer(result, null, null);
                return;
            }

            if (!LastConnected) {
                doAnswer(new ResultInfo(Result.CDE_NotConnected), null, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.NetworkSideIssue));
                return;
            }

            var args = DownloadFileTryArgs();
            
            string hostUrl = ComposeUrl(hostName, site);
            args.requestString = buildFileDownloadUrl(hostUrl, file_id, FileOp.Download, version?.Url != null ? version.ID : 0);
            args.metadata = new NameValueCollection();

            string[] parameters = CreateTokenParams(hostName);

            requestToken(parameters, null, (result, sense) => {
                if (!result.IsOk) {
                    doAnswer(result, null, ralveto.Project.CDEsCache.FileExt.GetCachedFile.SetFlag(ralveto.Project.CDEsCache.FileExt.GetCachedFile.NotFoundInCDE));
                    return;
                }

                args.metadata.Add("Authorization", $"Bearer {sense}");
                _requestFileDownload(result => {
                    doAnswer(result, download_path, null);
                });

                void _requestFileDownload(Action<ResultInfo> doAnswerCallback) {
                    files_Download(
                        null,
                        // downloadUrl
                        args.requestString,
                        // Параметры метода
                        new NameValueCollection {},
                        // NameValue metadata - параметры для запроса
                        args.metadata,
                        // В каком кодировке слать запросы
                        Encoding.GetEncoding("windows-1251"), download_path,
                        // Параметры по умолчанию
                        timeout, progress: progress, numAttemps: numAttemps, priority: priority, 
                        answer: (result, data) => {
                            if (result.IsOk) {
                                Log.Write("SharePoint.RequestFileDownload: downloaded file for file_id: '" + file_id + "'");
                                doAnswerCallback(result);
                            } else if (result.HasStatusCode(ralveto.Project.CDEsCache.HttpStatusCodeCanceled)) {
                                doAnswerCallback(result);
                            } else {
                                doAnswerCallback(result);
                            }
                        },
                        progressCallback: (received_bytes, total_bytes, percents) => {
#if !DISABLE_DORVILIN && CLOUD_CACHE_PROGRESS_L2 // win32 ver; the hub's cache progress (vim.Project.CloudCacheRequestProgressL2) is not in the tree
                            vim.Project.CloudCacheRequestProgressL2.progress(FormatPercentProgress("SharePoint", received_bytes, total_bytes, percents));
#endif
                        });
                }
            });
        }

        public override void RequestLinkDownload(ralveto.Project project, vim.Marker.CDELink link, Action<ralveto.Project, ResultInfo, string, string, CDEBase.IVersionInfo, ralveto.Project.CDEsCache.FileExt> answer,
            ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Normal, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1) {
            Log.Write(GlobalConfig.LogFlag.CDE, "Sharepoint.RequestLinkDownload");
            Action<ralveto.Project, ResultInfo, string, string, FileVersionShort, ralveto.Project.CDEsCache.FileExt> doAnswer =
                (_project, resInfo, path, file, file_version, fileExt) => {
                    if (answer != null) {
                        if (answerToMainThread) {
                            MainThreadActions.Add(() => answer(project, resInfo, path, file, file_version, fileExt));    
                        } else {
                            answer(project, resInfo, path, file, file_version, fileExt);
                        }
                    }
                };

            if (!string.Equals(link.Provider, ExternalServiceName)) {
                var resString = "Link provider '" + link.Provider + "' != 'sharepoint'";
                doAnswer(project, new ResultInfo(Result.CDE_FileIdIsNull, resString), null, null, null, null);
                return;
            }

            if (string.IsNullOrEmpty(link.FileId)) {
                var resString = "File id is empty";
                doAnswer(project, new ResultInfo(Result.CDE_FileIdIsNull, resString), null, null, null, null);
                return;
            }

            int? version_id = null;
            if(int.TryParse(link.VersionId, out var version)) {
                version_id = version;
            }
            RequestFileDownload(project, link.CompanyId, link.ProjectId, link.FileId, version_id, doAnswer, src, answerToMainThread: false,
                                timeout, progress, numAttemps, priority, max_size);
        }

        public void RequestFileFolderId(ralveto.Project project, string file_id, Action<ralveto.Project, ResultInfo, string> answer, bool answerToMainThread = true)
        {
            RequestFileInfo(project, file_id, (prj, resInfo, answerFileInfo) =>
            {
                if (resInfo.IsOk)
                {
                    string folderId = answerFileInfo.file.ParentFolderId;
                    answer(prj, resInfo, folderId);
                }
                else
                {
                    answer(prj, resInfo, null);
                }
            }, answerToMainThread, shortRequest: false);
        }
        
        public Task<(ralveto.Project proj, ResultInfo resInfo, string folderId)> RequestFileFolderIdAsync(ralveto.Project project, string file_id) {
            var result = new TaskCompletionSource<(ralveto.Project, ResultInfo, string)>();
            RequestFileFolderId(project, file_id, (prj, resInfo, folderId) => {
                result.SetResult((prj, resInfo, folderId));
            });
            return result.Task;
        }

        public (SPFolder folder, ResultInfo resInfo) GetCachedFolderByFileId(ralveto.Project project, string file_id) {
            Log.Write(GlobalConfig.LogFlag.CDE, "Sharepoint.GetCachedFolderByFileId");
            if (string.IsNullOrEmpty(file_id)) {
                return (null, new ResultInfo(Result.CDE_FileIdIsNull, "no file_id"));
            }

            if (!IsProjectOk(project, out var resultInfo)) {
                return (null, resultInfo);
            }


            SPFolder folder = null;
            bool fileFound = false;
            ResultInfo resultReasons;
            var chechHostCompany = CheckProjectHostNameAndSite(project);
            string hostName = chechHostCompany.hostName;
            string site = chechHostCompany.site;
            resultReasons = chechHostCompany.projectResult;

            resultReasons = new ResultInfo(Result.Ok, "file not found");
            var result = project.cdesCache.try_transaction_rollback(dbc => {
                bool checkSiteAndCompany = (hostName != null && site != null);
                foreach (var info in dbc.Table<ralveto.Project.CDEsCache.sharePointFolderInfo>().Deferred()) {
                    if (info.body != null) {
                        if (checkSiteAndCompany) {
                            if (hostName != info.host_name || site != info.site) continue;
                        }

                        var answerFolder = new AnswerFolderInfo(info.body);
                        if (answerFolder.folder.ListFiles != null) {
                            foreach (SPFile spFile in answerFolder.folder.ListFiles) {
                                if (spFile.id == file_id) {
                                    folder = answerFolder.folder;

                                    return ResultInfo.Ok;
                                }
                            }
                        }
                    }

                    if (fileFound) {
                        break;
                    }
                }
                return ResultInfo.Ok;
            });
            if (!result.IsSucceeded) {
                resultReasons = result;
            }

            return (folder, resultReasons);
        }

        private static List<T> ParseTableData<T, TCells>(string response, Func<TCells, T> convertFromCellsFunc, long start_row, out bool hasMoreData) {
            var json = JToken.Parse(response);
            var res = new List<T> ();

            hasMoreData = false;

            var jdata = json["d"];
            if (jdata == null) {
                Log.Write($"SharePoint.{typeof(T).Name}: no 'd' data");
                return res;
            }

            var jquery = jdata["query"];
            if (jquery == null) {
                jquery = jdata["postquery"];
            }
            if (jquery == null) {
                Log.Write($"SharePoint.{typeof(T).Name}: no 'query' or 'postquery' data");
                return res;
            }


            try {
                var RelevantResults = jquery["PrimaryQueryResult"]["RelevantResults"];
                if (RelevantResults == null) {
                    Log.Write($"SharePoint.{typeof(T).Name}: no 'PrimaryQueryResult' data");
                    return res;
                }

                var TotalRows       = JsonHelper.tryGetLong(RelevantResults, "TotalRows");
                var RowCount        = JsonHelper.tryGetLong(RelevantResults, "RowCount");
                hasMoreData = RowCount > 0 && (start_row + RowCount < TotalRows);

                var jrows = RelevantResults["Table"]["Rows"]["results"];

                res.Capacity = jrows.Count();

                foreach (var jrow in jrows) {
                    var jcells = jrow["Cells"];
                    var cells  = JsonConvert.DeserializeObject<TCells>(jcells.ToString());

                    var row = convertFromCellsFunc(cells);
                    if (row != null) res.Add(row);
                }
            } catch (Exception _) {
                Log.Write($"SharePoint.ParseTableData: error: {_}");
            }

            return res;
        }

        public Task<(ResultInfo resInfo, AnswerSites answer)> RequestSitesAsync(string hostName) {
            var result = new TaskCompletionSource<(ResultInfo, AnswerSites)>();
            Instance.RequestSites(hostName, (resInfo, answer) =>
            {
                result.SetResult((resInfo, answer));
            }, answerToMainThread: false);
            return result.Task;
        }

        public void RequestSites(string hostName, Action<ResultInfo, AnswerSites> answer,  bool answerToMainThread = true) {
            Log.Write(GlobalConfig.LogFlag.CDE, "RequestSites");
            
            Action<ResultInfo, AnswerSites> doAnswer = (ri, ans) => {
                if (answerToMainThread) {
                    MainThreadActions.Add(() => answer(ri, ans));
                } else {
                    answer(ri, ans);
                }
            };

            if (string.IsNullOrEmpty(hostName)) {
                answer(new ResultInfo(Result.CDE_FileIdIsNull, "hostName is null or empty"), null);
                return;
            }

            const int rowLimit               = 500;

            Action<AnswerSites, long> step = null;
            step = (collection, startRow) => {
                requestApi(hostName, null, args => {
                    var hostUrl = $"https://{hostName}";
                    var querytext = Uri.EscapeDataString("'contentclass:STS_Site contentclass:STS_Web Path:\"" + hostUrl + "/*\"'");
                    var selectproperties = Uri.EscapeDataString("'Title,Path,ParentLink'");
                    args.requestString = $"{hostUrl}/_api/search/query?querytext={querytext}&selectproperties={selectproperties}&rowlimit={rowLimit}&startrow={startRow}";
                    return args;
                }, (resInfo, response) => {
                    if (resInfo.IsOk) {
                        try {
                            var answerInfo = new AnswerSites(response);
                            if (collection == null) collection = answerInfo; else collection.Append(answerInfo);
                            if (!answerInfo.HasMoreData) {
                                doAnswer(resInfo, collection);
                            } else {
                                step(collection, startRow + rowLimit);
                            }
                        } catch (Exception e) {
                            Log.Write("requestSites.Error: " + e.Message + " parse response: " + response);
                            doAnswer(new ResultInfo(Result.CDE_FailedToParseResponse, "requestSites.Error parse response", e), null);
                        }
                    }
                    else {
                        doAnswer(resInfo, null);
                    }
                });
            };

            step(null, 0);
        }
        

        public Task<(ResultInfo resInfo, AnswerLibraries answer)> RequestLibrariesAsync(string hostName) {
            var result = new TaskCompletionSource<(ResultInfo, AnswerLibraries)>();
            Instance.RequestLibraries(hostName, (resInfo, answerLibs) => {
                result.SetResult((resInfo, answerLibs));
            }, answerToMainThread: false);
            return result.Task;
        }
        
        [Obsolete("Use overloads RequestLibrariesAsync(string hostName)")]
        public Task<(ResultInfo resInfo, AnswerLibraries answer)> RequestLibrariesAsync(string hostName, SPSite site) {
            var result = new TaskCompletionSource<(ResultInfo, AnswerLibraries)>();
            Instance.RequestLibraries(hostName, (resInfo, answerLibs) => {
                result.SetResult((resInfo, answerLibs));
            }, answerToMainThread: false);
            return result.Task;
        }
        
        public Task<(ResultInfo resInfo, AnswerLibraries answer)> RequestLibrariesAsync(ralveto.Project project) {
            var result = new TaskCompletionSource<(ResultInfo, AnswerLibraries)>();
            Instance.RequestLibraries(project, (resInfo, answerLibs) => {
                result.SetResult((resInfo, answerLibs));
            }, answerToMainThread: false);
            return result.Task;
        }

        public void RequestLibraries(string hostName, Action<ResultInfo, AnswerLibraries> answer,  bool answerToMainThread = true) {
            RequestLibraries(null, hostName, answer, answerToMainThread);
        }
        public void RequestLibraries(ralveto.Project project, Action<ResultInfo, AnswerLibraries> answer, bool answerToMainThread = true,
            bool force_from_cache = false) {
            if (IsProjectOk(project, out var resultInfo)) {
                var chechHostCompany = CheckProjectHostNameAndSite(project);
                string hostName = chechHostCompany.hostName;
                string site = chechHostCompany.site;
                ResultInfo resultReasons = chechHostCompany.projectResult;
                if (resultReasons.IsOk) {
                    RequestLibraries(project, hostName, answer, answerToMainThread, force_from_cache);
                } else {
                    answer(resultReasons, null);
                }
            } else {
                answer(resultInfo, null);
            }
        }
    }
}
