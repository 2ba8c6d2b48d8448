/*
 * Implements the Asite calls for reading file metadata, searching documents page by page, and
 * downloading a chosen file version, with results kept in the project's cdesCache. FileInfoRequest
 * calls the API and parses the answer. After a successful parse it stores the raw body in the
 * cache, keyed by short id, host and workspace. After a failure that useCache accepts, it rebuilds
 * the answer from that stored body. SearchRequest posts JSON criteria and follows cursor marks
 * until the service reports no more pages. FileDownloadRequest and its callback classes pick a
 * version, apply the size limit and hand off to RequestFileDownloadInt, while FileDownloadState
 * performs the authorized HTTP download and then stamps access times on the cached record.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using vim;
using SQLite;
using ShortId = ralveto.CDE.Asite.ShortId;

namespace amazon.lib.CDE
{
    public partial class Asite : CDEBase
    {
        private sealed partial class FileInfoRequest
        {
            /// <summary>
            /// Every exit goes through AnswerRequestFileInfo, so a success is written to the cache
            /// and a failure can fall back to it. An AsiteResponceException is handed to
            /// owner.ParseError together with builder.RefreshedPerformed. If ParseError answers Ok,
            /// the document id is refreshed and the whole request is repeated.
            /// </summary>
            internal async Task<(ralveto.Project, ResultInfo, AnswerFileInfo)> RequestFileInfoAsync()
            {
                var resInfoText = await owner.RequestApiAsync(hostName, project, (args) =>
                {
                    args.requestString = builder.FileInfoUrl();
                    return args;
                }).ConfigureAwait(false);
                // resInfo describes the transport and HTTP outcome; text is the raw body that the
                // parser reads.
                var (resInfo, text) = resInfoText;
                if (resInfo.IsOk)
                {
                    try
                    {
                        // Parsing can still throw AsiteResponceException when the body carries an
                        // API-level error, even though resInfo was Ok.
                        var dataItem = new AnswerFileInfo(text, item);
                        return AnswerRequestFileInfo(resInfo, dataItem);

                    } catch (AsiteResponceException e)
                    {
                        // An Ok result here means ParseError judged the error recoverable through
                        // a document-id refresh, not that the request succeeded.
                        var resInfo1 = owner.ParseError(e, builder.RefreshedPerformed, "RequestFileInfoAsync");
                        if (resInfo1.IsOk)
                        {
                            var resultInfo2 = await builder.RefreshDocumentIdAsync(null).ConfigureAwait(false);
                            if (resultInfo2.IsOk)
                            {
                                // The retry runs the same method again, so it goes through the
                                // same parse, error handling and caching steps with the refreshed
                                // id.
                                return await RequestFileInfoAsync().ConfigureAwait(false);
                            }
                            else
                            {
                                return AnswerRequestFileInfo(resultInfo2, null);
                            }
                        }
                        // resInfo1 is never Ok at this point, so AnswerRequestFileInfo may
                        // substitute cached data when useCache permits.
                        return AnswerRequestFileInfo(resInfo1, null);

                    } catch (Exception e)
                    {
                        // Any other exception is treated as a malformed response, and the raw text
                        // is logged to aid diagnosis.
                        Log.Write("Asite.RequestFileInfo.Error: {0} parse response: {1}", e.Message, text);
                        return AnswerRequestFileInfo(new ResultInfo(Result.Error_parse, "Asite.RequestFileInfo.Error parse response", e), null);
                    }
                }
                // A transport or HTTP failure skips parsing entirely, and cache fallback is left
                // to AnswerRequestFileInfo.
                return AnswerRequestFileInfo(resInfo, null);
            }

            /// <summary>
            /// Every caller that passes an Ok result also passes a non-null file, because
            /// file.RawText is read without a check. If the project is null or disposed, the cache
            /// is bypassed and the inputs come back unchanged.
            /// </summary>
            internal (ralveto.Project, ResultInfo, AnswerFileInfo) AnswerRequestFileInfo(ResultInfo _resInfo, AnswerFileInfo file)
            {
                if (project != null && !project.IsDisposed)
                {
                    // The cache row is keyed by the short form of the id, so requests made with a
                    // full id and with a short id share one row.
                    var id = item.id.ShortId;
                    if (_resInfo.IsOk)
                    {
                        project.cdesCache.try_transaction_commit((dbc) =>
                        {
                            var raw_body = file.RawText;
                            // Looks for an existing row so a repeated fetch updates it in place
                            // rather than inserting a duplicate.
                            var dataBase = Asite.AsiteGetFileInfo(dbc, id, hostName, workspace);
                            if (dataBase != null)
                            {
                                dataBase.body = raw_body;
                                dataBase.updated_at = DateTime.UtcNow;
                                // Keeps the full id next to the short key so it can be recovered
                                // later from the cache alone.
                                dataBase.fullFileId = (string)item.id;
                                dbc.Update(dataBase);

                            } else
                            {
                                dataBase = new ralveto.Project.CDEsCache.asiteFileInfo
                                {
                                    file_id = (string)id,
                                    host_name = hostName,
                                    workspace = workspace,
                                    body = raw_body,
                                    updated_at = DateTime.UtcNow,
                                    fullFileId = (string)item.id
                                };
                                dbc.Insert(dataBase);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    else if (useCache(_resInfo))
                    {
                        // Only reads happen here, so the rollback variant of the transaction is
                        // enough.
                        project.cdesCache.try_transaction_rollback((dbc) =>
                        {
                            var dataBase = Asite.AsiteGetFileInfo(dbc, id, hostName, workspace);
                            if (dataBase != null && !string.IsNullOrEmpty(dataBase.body))
                            {
                                // The lambda assigns the captured parameter file, and that
                                // variable is what the return below hands back. An empty stored
                                // body leaves file null.
                                file = new AnswerFileInfo(dataBase.body, item);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                }
                return (project, _resInfo, file);
            }
        }

        /// <summary>
        /// Holds the inputs of one search, filled in by the caller before SearchAsync runs. The
        /// same instance is reused for every page.
        /// </summary>
        private sealed class SearchRequest
        {
            public CancellationToken ct;
            public ralveto.Project project;
            public Asite owner;
            public string hostName;
            public bool wholeWord;
            public string filter;
            public int rowLimit;
            public Folder folder;
            public FoldersCache foldersCache;

            /// <summary>
            /// Appends each page to the caller's collection and calls itself with the next cursor
            /// mark while the response reports more. Cancellation returns the pages collected so
            /// far, but a parse error returns a null collection.
            /// </summary>
            internal async Task<(ralveto.Project, ResultInfo, IReadOnlyCollection<File>)> SearchAsync(List<File> collection, string cursorMark)
            {
                if (ct.IsCancellationRequested) return (project, new ResultInfo(Result.Cancellation), collection);

                // No project is passed here, unlike the file-info request; the project name goes
                // into the criteria instead.
                var resInfoText = await owner.RequestApiAsync(hostName, null, (args) =>
                {
                    // The criteria match the project name exactly, and the file name exactly when
                    // wholeWord is set or with Like otherwise. recordLimit sets the page size and
                    // cursorMark selects the page.
                    Asite.Search root = new Asite.Search
                    {
                        criteria = new List<Asite.Search.Item>
                            {
                                new Asite.Search.Item
                                {
                                    field = "project_name",
                                    @operator = Asite.Search.Operator.Equals,
                                    values = new List<string>
                                    {
                                        project.Params.ExternalLinks.asite.externalProjectName
                                    }
                                },
                                new Asite.Search.Item
                                {
                                    field = "file_name",
                                    @operator = wholeWord? Asite.Search.Operator.Equals : Asite.Search.Operator.Like,
                                    values = new List<string>
                                    {
                                        filter
                                    }
                                }
                            },
                        recordLimit = rowLimit,
                        cursorMark = cursorMark,
                    };

                    // With a folder set, a folder_name criterion lists the names gathered from the
                    // folder cache by TraverseFolders.
                    if (folder != null)
                    {
                        Asite.Search.Item folderItem = new Asite.Search.Item
                        {
                            field = "folder_name",
                            @operator = Asite.Search.Operator.Equals,
                            values = new List<string>()
                        };

                        TraverseFolders(folder, (f) => folderItem.values.Add(f.name));
                        root.criteria.Add(folderItem);
                    }

                    // The criteria go out as JSON in the searchCriteria form field, and hostName
                    // is placed inside the adoddle subdomain.
                    string criteria = System.Text.Json.JsonSerializer.Serialize(root);
                    args.requestString = $"https://adoddle{hostName}.asite.com/commonapi/documentsearchapi/search";
                    args.contentType = "application/x-www-form-urlencoded";
                    args.contentString = $"searchCriteria={criteria}";
                    return args;
                }).ConfigureAwait(false);
                var (resInfo, text) = resInfoText;
                if (resInfo.IsOk)
                {
                    try
                    {
                        // ParseDocumentsResponse returns the page items, the cursor mark for the
                        // next page, and a flag that says whether more pages exist.
                        var (_collection, _cursorMark, more) = ParseDocumentsResponse(text);
                        if (_collection != null)
                        {
                            collection.AddRange(_collection);
                        }

                        if (more)
                        {
                            // Fetches one page per call, so the recursion depth grows with the
                            // number of pages.
                            return await SearchAsync(collection, _cursorMark).ConfigureAwait(false);
                        }
                        return (project, resInfo, collection);

                    } catch (Exception e)
                    {
                        Log.Write($"Asite.RequestSearchAsync.Error: {e.Message} parse response: {text}");
                        return (project, new ResultInfo(Result.Error_parse, "Asite.RequestSearchAsync.Error parse response", e), null);
                    }
                }
                return (project, resInfo, null);
            }

            /// <summary>
            /// A folder that is already an asiteDataListFolderVO is used as it is; otherwise it is
            /// looked up by id, and a cache miss leaves it null.
            /// </summary>
            internal (FoldersCache, asiteDataListFolderVO) GetFolder(Folder folder)
            {
                asiteDataListFolderVO _folder = null;
                _folder = folder as asiteDataListFolderVO;
                if (_folder == null)
                {
                    foldersCache.TryGet(folder.id, out _folder);
                }
                return (foldersCache, _folder);
            }

            /// <summary>
            /// The callback passed to TraverseChilds always returns true, so the walk is never cut
            /// short.
            /// </summary>
            internal void TraverseFolders(Folder folder, Action<Folder> onFolder)
            {
                var (cache, _folder) = GetFolder(folder);
                cache.TraverseChilds(_folder, (f) =>
                {
                    onFolder(f);
                    return true;
                });
            }
        }

        /// <summary>
        /// Carries everything needed to download file_id at version_id. Its methods form a chain
        /// from OnVersions through the optional RequestVersionInfo to DownloadVersion and finally
        /// AnswerResult.
        /// </summary>
        private sealed class FileDownloadRequest
        {
            public Action<ralveto.Project, ResultInfo, string, ralveto.CDE.Asite.Id, FileVersionShort, ralveto.Project.CDEsCache.FileExt> answer;
            public bool answerToMainThread;
            public ralveto.Project project;
            public long max_size;
            public Asite owner;
            public string hostName;
            public ShortId workspace;
            public ralveto.Project.CDELink.FileDownloadSrc src;
            public int timeout;
            public ralveto.ProgressAsyncInterface progress;
            public int numAttemps;
            public int priority;
            public ralveto.CDE.Asite.Id file_id;
            public string version_id;

            /// <summary>
            /// Delivers the final result once, either inline or queued to MainThreadActions when
            /// answerToMainThread is set. A null answer drops the result.
            /// </summary>
            internal void AnswerResult(ResultInfo resInfo, string path, ralveto.CDE.Asite.Id file, FileVersionShort file_version, ralveto.Project.CDEsCache.FileExt fileExt)
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => answer(project, resInfo, path, file, file_version, fileExt));
                    }
                    else
                    {
                        answer(project, resInfo, path, file, file_version, fileExt);
                    }
                }
            }

            /// <summary>
            /// A negative max_size disables the limit. For example, with max_size 1000 and
            /// file_size 1500 the answer is Ok with a null path and no download takes place.
            /// </summary>
            internal void DownloadVersion(Asite.FileVersionShort file_version, long file_size, ralveto.CDE.Asite.Id file_id1, ResultInfo parentResInfo)
            {
                if (max_size >= 0 && file_size > max_size)
                {
                    AnswerResult(ResultInfo.Ok, null, null, null, null);
                    return;
                }
                this.owner.RequestFileDownloadInt(project, hostName, workspace, new Asite.File(file_id1), file_version, (
                    (ralveto.Project _prj, ResultInfo _resInfo1, string path, ralveto.Project.CDEsCache.FileExt fileExt) =>
                {
                    // If an earlier step succeeded only through cache fallback, its non-Ok status
                    // replaces the download's Ok, so the caller still learns the metadata may be
                    // stale.
                    if (_resInfo1.IsOk && !parentResInfo.IsOk)
                    {
                        _resInfo1 = parentResInfo;
                    }
                    AnswerResult(_resInfo1, path, file_id1, file_version, fileExt);

                }), src, false, timeout, progress, numAttemps, priority);
            }

            /// <summary>
            /// Used when the version list is unusable or lacks the wanted version. It fetches the
            /// file's current info and downloads that revision only if it matches
            /// checked_version_id.
            /// </summary>
            internal void RequestVersionInfo(ShortId checked_version_id, Nullable<ResultInfo> callerResInfo)
            {
                this.owner.RequestFileInfo(project, hostName, workspace, file_id, (prj, resInfo, fileInfo) =>
                {
                    if (!resInfo.IsOk)
                    {
                        // A failed lookup is allowed to continue only when useCache accepts the
                        // error and a cached fileInfo came back.
                        if (fileInfo == null || !useCache(resInfo))
                        {
                            AnswerResult(resInfo, null, null, null, null);
                            return;
                        }
                    }

                    // A null checked_version_id skips the comparison; otherwise the file's current
                    // Revision_ID must equal it once both are reduced to ShortId.
                    if (checked_version_id != (ShortId)null && checked_version_id != (ShortId)fileInfo.file.Revision_ID)
                    {
                        Log.Write("Asite.RequestFileDownload : version_id != file_version.id");

                        // callerResInfo lets the original versions error, such as
                        // NotFoundOrForbidden, be reported instead of a generic wrong-version
                        // error.
                        var resInfo1 = callerResInfo.HasValue? callerResInfo.Value : new ResultInfo(Result.Error_WrongVersion, "unknown version_id", null);

                        AnswerResult(resInfo1, null, null, null, null);
                        return;
                    }

                    var file_version = FileVersionShort.CreateFromFile(fileInfo.file);

                    DownloadVersion(file_version, fileInfo.file.Length, fileInfo.file.id, resInfo);
                }, false);
            }

            /// <summary>
            /// Callback for the version list. A NotFoundOrForbidden error falls back to file info
            /// and carries that error along; any other unusable failure is answered at once.
            /// </summary>
            internal void OnVersions(ralveto.Project prj, ResultInfo resInfo, AnswerItemVersions versions)
            {
                if (!resInfo.IsOk)
                {
                    if (versions == null || !useCache(resInfo))
                    {
                        if (resInfo.res == Result.Error_NotFoundOrForbidden)
                        {
                            RequestVersionInfo((ShortId)version_id, resInfo);
                        }
                        else
                        {
                            AnswerResult(resInfo, null, null, null, null);
                        }
                        return;
                    }
                }


                // Reaching here with a null list means the call reported Ok but returned no
                // versions, which is reported as a parse error.
                if (versions == null || versions.Versions == null)
                {
                    AnswerResult(new ResultInfo(Result.Error_parse, "No versions", null), null, null, null, null);
                    return;
                }
                var short_version_id = (ShortId)version_id;
                // Matches on ShortId so full-form and short-form revision ids compare equal.
                var file_version = versions.Versions.FirstOrDefault((ver) => (ShortId)ver.RevisionId == short_version_id);
                if (file_version == null)
                {
                    // Passes no callerResInfo, so a mismatch in the file info is reported as
                    // Error_WrongVersion.
                    RequestVersionInfo((ShortId)version_id, null);
                    return;
                }

                DownloadVersion(file_version, file_version.Size, file_id, resInfo);
            }
        }

        /// <summary>
        /// Callback object that does the same job as the lambda in DownloadVersion: a non-Ok parent
        /// status takes priority over a successful download.
        /// </summary>
        private sealed class VersionDownloadAnswer
        {
            public ResultInfo parentResInfo;
            public ralveto.CDE.Asite.Id file_id1;
            public FileVersionShort file_version;
            public Asite.FileDownloadRequest request;

            internal void OnDownloaded(ralveto.Project _prj, ResultInfo _resInfo1, string path, ralveto.Project.CDEsCache.FileExt fileExt)
            {
                if (_resInfo1.IsOk && !parentResInfo.IsOk)
                {
                    _resInfo1 = parentResInfo;
                }
                this.request.AnswerResult(_resInfo1, path, file_id1, file_version, fileExt);
            }
        }

        /// <summary>
        /// Callback object that repeats the checks of the lambda in RequestVersionInfo and then
        /// calls DownloadVersion on the stored request.
        /// </summary>
        private sealed class VersionInfoAnswer
        {
            public ralveto.CDE.Asite.ShortId checked_version_id;
            public Nullable<ResultInfo> callerResInfo;
            public Asite.FileDownloadRequest request;

            internal void OnFileInfo(ralveto.Project prj, ResultInfo resInfo, AnswerFileInfo fileInfo)
            {
                if (!resInfo.IsOk)
                {
                    if (fileInfo == null || !useCache(resInfo))
                    {
                        request.AnswerResult(resInfo, null, null, null, null);
                        return;
                    }
                }

                if (checked_version_id != (ShortId)null && checked_version_id != (ShortId)fileInfo.file.Revision_ID)
                {
                    Log.Write("Asite.RequestFileDownload : version_id != file_version.id");

                    var resInfo1 = callerResInfo.HasValue ? callerResInfo.Value : new ResultInfo(Result.Error_WrongVersion, "unknown version_id", null);

                    request.AnswerResult(resInfo1, null, null, null, null);
                    return;
                }

                var file_version = FileVersionShort.CreateFromFile(fileInfo.file);

                request.DownloadVersion(file_version, fileInfo.file.Length, fileInfo.file.id, resInfo);
            }
        }

        /// <summary>
        /// State for one physical download, which runs as document-id refresh, then token, then
        /// HTTP download, then Answer.
        /// </summary>
        private sealed class FileDownloadState
        {
            public ralveto.Project project;
            public File item;
            public string hostName;
            public ShortId workspace;
            public FileVersionShort version;
            public ralveto.Project.CDELink.FileDownloadSrc src;
            public Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer;
            public bool answerToMainThread;
            public Asite owner;
            public ralveto.ProgressAsyncInterface progress;
            public int numAttemps;
            public int priority;
            public string download_path;

            /// <summary>
            /// fileExt stays null unless the project is usable, the result is Ok, and the cached
            /// info's RevNumber equals version.ID. Only then are the access timestamps updated and
            /// returned.
            /// </summary>
            internal void Answer(ResultInfo _resInfo, string _path, bool fromCache)
            {
                ralveto.Project.CDEsCache.FileExt fileExt = null;
                if (IsProjectOk(project) && _resInfo.IsOk)
                {
                    project.cdesCache.try_transaction_commit((dbc) =>
                    {
                        var dataBase = AsiteGetFileInfo(dbc, (ShortId)item.id, hostName, workspace);
                        if (dataBase != null && !string.IsNullOrEmpty(dataBase.body))
                        {
                            // The stored body is parsed again to compare its revision with the
                            // version that was just downloaded.
                            var file = new AnswerFileInfo(dataBase.body, item).file;
                            if (file.RevNumber == version.ID)
                            {
                                // Folder and DiskCach opens update opened_at, Sync updates
                                // synced_at, and any other source leaves both unchanged.
                                switch (src)
                                {
                                    case ralveto.Project.CDELink.FileDownloadSrc.Folder:
                                    case ralveto.Project.CDELink.FileDownloadSrc.DiskCach:
                                        dataBase.opened_at = DateTime.UtcNow;
                                        break;
                                    case ralveto.Project.CDELink.FileDownloadSrc.Sync:
                                        dataBase.synced_at = DateTime.UtcNow;
                                        break;
                                }
                                // The stored id is only ever upgraded to a full id, never replaced
                                // with a short one.
                                if (!item.id.IsShort)
                                {
                                    dataBase.fullFileId = (string)item.id;
                                }
                                dbc.Update(dataBase);
                                // The stored ticks are rebuilt with DateTimeKind.Utc, matching the
                                // DateTime.UtcNow values written into the cache.
                                fileExt = new ralveto.Project.CDEsCache.FileExt
                                {
                                    mao = dataBase.mao,
                                    updated_at = new DateTime(dataBase.updated_at.Ticks, DateTimeKind.Utc),
                                    synced_at = new DateTime(dataBase.synced_at.Ticks, DateTimeKind.Utc),
                                    opened_at = new DateTime(dataBase.opened_at.Ticks, DateTimeKind.Utc),
                                };
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                // The cache update above runs even when no answer callback is set.
                if (answer == null) return;
                if (answerToMainThread)
                {
                    MainThreadActions.Add(() => answer(project, _resInfo, _path, fileExt));
                }
                else
                {
                    answer(project, _resInfo, _path, fileExt);
                }
            }

            /// <summary>
            /// A failed refresh ends the download. Otherwise a token is requested and Download
            /// starts with the same builder.
            /// </summary>
            internal void OnDocumentIdRefreshed(ResultInfo resultInfo2, Asite.UrlBuilder builder)
            {
                if (!resultInfo2.IsOk)
                {
                    this.Answer(resultInfo2, null, false);
                    return;
                }

                this.owner.requestToken(null, null, (resInfo, token) =>
                {
                    if (resInfo.IsOk)
                    {
                        this.Download(token, builder);
                    }
                    else
                    {
                        this.Answer(resInfo, null, false);
                    }
                });
            }

            /// <summary>
            /// The token is sent as a cookie when dbgTokenAsCookie is set, and as a Bearer
            /// Authorization header otherwise.
            /// </summary>
            internal void Download(string token, Asite.UrlBuilder builder)
            {
                var args = Web.DownloadFileTryArgs();
                args.requestString = builder.FileDownloadUrl();
                args.metadata = new NameValueCollection();
                if (this.owner.dbgTokenAsCookie)
                {
                    args.metadata.Add("cookie", token);
                }
                else
                {
                    args.metadata.Add("Authorization", $"Bearer {token}");
                }
                args.timeout = 0;
                args.progress = progress;
                args.numAttemps = numAttemps;
                args.priority = priority;

                // Writes to download_path and reports back through OnDownloaded.
                Web.DownloadFileTry(args, this.download_path, this.OnDownloaded, null);
            }

            /// <summary>
            /// An Ok transfer with info NoContent goes through ParseError as error 299. Even if
            /// ParseError returns Ok, the answer carries a null path because no file content
            /// arrived.
            /// </summary>
            internal void OnDownloaded(ResultInfo dresInfo, NameValueCollection metadata, bool sync)
            {
                if (dresInfo.IsOk && dresInfo.info == "NoContent")
                {
                    var resInfo = this.owner.ParseError(new AsiteResponceException(299, "Failed to download file (NoContent)"), false, "RequestFileDownloadInt");
                    if (resInfo.IsOk)
                    {
                        this.Answer(dresInfo, null, false);
                    }
                    else
                        this.Answer(resInfo, null, false);
                    return;
                }
                // The path is passed only on success, so callers never receive a partial or failed
                // file.
                this.Answer(dresInfo, dresInfo.IsOk ? this.download_path : null, false);
            }
        }
    }
}
