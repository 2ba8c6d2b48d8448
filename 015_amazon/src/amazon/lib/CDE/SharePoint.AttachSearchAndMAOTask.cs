using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Text.Json;
using ralveto;
using System.Buffers;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace amazon.lib.CDE
{
    public partial class SharePoint : CDEBase
    {
        private void RequestLibraries(Project project, string hostName, Action<ResultInfo, AnswerLibraries> answer, bool answerToMainThread = true, bool force_from_cache = false)
        {
            Log.Write(GlobalConfig.LogFlag.SharepointUpload, "Sharepoint.RequestLibraries");

            // Stays null on the cache path, so doAnswer receives a null url there.
            string url = null;

            Action<ResultInfo, AnswerLibraries> doAnswer = (resInfo, result) =>
            {
                doAnswer_all(answer, resInfo, result, url, answerToMainThread);
            };

            // A cache request never reaches the network and needs only a valid project, not a host
            // or site.
            if (force_from_cache)
            {
                if (!IsProjectOk(project, out var projectResInfo))
                {
                    doAnswer(projectResInfo, null);
                    return;
                }

                var res = requestCache_AnswerLibraries(project);
                var cache_ans = res.Item1;
                var resInfo_ans = res.Item2;

                doAnswer(resInfo_ans, cache_ans);
                return;
            }

            int rowLimit = 500;
            Action<AnswerLibraries, long> step = null;

            // Each page runs inside the previous page's response callback, so pages are fetched
            // one after another and the pages read so far keep their order. Example: with rowLimit
            // 500, the requests use $skip=0, then 500, then 1000, until next is false.
            step = (answerAcc, startRow) =>
            {
                requestApi(hostName, project, (args) =>
                {
                    args.requestString = string.Format("{0}/_api/web/lists?$top={1}&$skip={2}&$filter=IsCatalog eq false and BaseTemplate eq 101 and BaseType eq 1&$select=Title,Id,Created,LastItemModifiedDate,ItemCount,RootFolder",
                        url, rowLimit, startRow);

                    return args;
                }, (resInfo, response) =>
                {
                    if (!resInfo.IsOk)
                    {
                        // On a failed page the caller still receives every library gathered before
                        // the failure, together with the error.
                        doAnswer(resInfo, answerAcc);
                        return;
                    }

                    try
                    {
                        // The answer tells whether another page remains.
                        var answer_libraries = new AnswerLibraries(response);
                        bool next = answer_libraries.HasMoreData;

                        // The first page becomes the accumulator, and every later page is appended
                        // to it.
                        if (answerAcc == null)
                            answerAcc = answer_libraries;
                        else
                            answerAcc.Append(answer_libraries);

                        if (!next)
                        {
                            doAnswer(ResultInfo.Ok, answerAcc);
                            return;
                        }

                        step(answerAcc, startRow + rowLimit);
                    }
                    catch (Exception e)
                    {
                        Log.Write("Sharepont.parseLibraries.Error: " + e.Message + " parse response: " + response);
                        // After a parse error the answer carries null, not the partial list,
                        // unlike the request-failure path above.
                        doAnswer(new ResultInfo(Result.ErrConvertAnswer, "Sharepont.parseLibraries.Error parse response", e), null);
                    }
                });
            };

            var hostSchema = EnsureHasSchema(hostName);

            string site = ToLocalPath(hostSchema);
            // The project's own host and site can replace the ones passed in, so the checks below
            // look at the adjusted values.
            CheckProjectHostNameAndSite(project, ref hostName, ref site);
            if (string.IsNullOrEmpty(hostName))
            {
                // These two early exits call answer directly, skipping doAnswer, so they do not
                // get the main-thread dispatch that doAnswer applies.
                answer( new ResultInfo( Result.ErrCustomer, "hostName is null"),null);
                return;
            }

            if( site == null )
            {
                answer(new ResultInfo(Result.ErrCustomer, "site is null"),null);
                return;
            }

            // url is captured by the step closure and by doAnswer, so it has to be set before the
            // first step runs.
            url = ComposeUrl(hostName, site);

            step(null, 0);
        }

        public Task<ResultInfo> RequestAttachCurrentProjectAsync(string hostName, ICollection<SPLibrary> libraries)
        {
            var result = new TaskCompletionSource<ResultInfo>();
            // The task completes only when the callback runs; a path that never calls answer
            // leaves it pending forever.
            RequestAttachCurrentProject(hostName, libraries, (resInfo) => result.SetResult(resInfo));
            return result.Task;
        }

        public void RequestAttachCurrentProject(string hostName, ICollection<SPLibrary> libraries, Action<ResultInfo> answer)
        {
            if (!FindLoginByHostname(hostName, out var login))
            {
                answer(new ResultInfo(Result.ErrCustomer, "no login to '" + hostName + "' found"));
                return;
            }

            if (string.IsNullOrEmpty(login.ResourceTitle))
            {
                // A missing site title is only logged, and the attach still goes ahead with it.
                Log.Write("RequestAttachCurrentProject: siteTitle is null");
            }
            // A null libraries collection attaches the site with no shortcuts.
            var shortcuts = new List<vim.ProjectExternalLinks.Shortcut>(libraries != null ? libraries.Count : 0);
            if (libraries != null)
            {
                foreach (var l in libraries)
                {
                    shortcuts.Add(l.RootFolder.ToShortcut());
                }
            }
            RequestAttachCurrentProject(hostName, login.ResourceTitle, shortcuts, answer);
        }

        private void RequestAttachCurrentProject(string hostName, string siteTitle, ICollection<vim.ProjectExternalLinks.Shortcut> shortcuts, Action<ResultInfo> answer)
        {
            Log.Write(GlobalConfig.LogFlag.SharepointUpload, "Sharepoint.RequestAttachCurrentProject");

            var project = vim.UserInfo.Project;
            if (!IsProjectOk(project, out var resInfo))
            {
                answer(resInfo);
                return;
            }
            var hostUrl = EnsureHasSchema(hostName);
            var ext_links = project.Params.ExternalLinks?.sharepoint;
            // Attaching is refused only when the project is already linked to this same site URL;
            // a different site replaces nothing here.
            if (ext_links != null && ext_links.relatedIdString == hostUrl)
            {
                answer(new ResultInfo(Result.ErrCustomer, "project already attached to this site"));
                return;
            }

            var urlCompanyName = GetUrlCompanyName(hostName);

            var exData = new ExternalLinksData
            {
                relatedId = hostUrl,
                externalProjectName = siteTitle,
                externalCompanyName = urlCompanyName,
                externalCompanyId = hostName,
            };
            RequestAttachCurrentProject(shortcuts, answer, exData);
        }

        public Task<ResultInfo> RequestAddShortcutCurrentProjectAsync(ICollection<SPLibrary> libraries)
        {
            var result = new TaskCompletionSource<ResultInfo>();
            Instance.RequestAddShortcutCurrentProject(libraries, (resInfo) => result.SetResult(resInfo));
            return result.Task;
        }

        public void RequestAddShortcutCurrentProject(ICollection<SPLibrary> libraries, Action<ResultInfo> answer)
        {
            // Unlike the attach overload, a null libraries collection throws here.
            var shortcuts = new List<vim.ProjectExternalLinks.Shortcut>(libraries.Count);
            foreach (var l in libraries)
            {
                shortcuts.Add(l.RootFolder.ToShortcut());
            }

            base.RequestAddShortcutCurrentProject(shortcuts, answer);
        }

        public async Task<(ralveto.Project project, ResultInfo result, IReadOnlyCollection<SPFile> files)> RequestSearchPdfContentAsync(ralveto.Project project, string query, CancellationToken ct = default)
        {
            var taskCs = new TaskCompletionSource<(ralveto.Project project, ResultInfo result, IReadOnlyCollection<SPFile> files)>();

            if (!IsProjectOk(project, out var resInfo))
            {
                taskCs.SetResult(new(project, resInfo, null));
                return await taskCs.Task;
            }

            var (hostName, site, resInfo2) = CheckProjectHostNameAndSite(project);
            if (!resInfo2.IsOk)
            {
                taskCs.SetResult(new(project, resInfo2, null));
                return await taskCs.Task;
            }

            var hostUrl = EnsureHasSchema(hostName);

            // Limits the search to the project's own site.
            query += " Site:\"" + hostUrl + "\"";

            int rowLimit = 500;

            Action<List<SPFile>, long> step = null;
            // The pages of search results are requested one after another, each starting rowLimit
            // rows after the last. Example: startrow 0, 500, 1000 and so on, until next is false.
            step = (collection, startRow) =>
            {
                requestApi(hostName, null, (args) =>
                {
                    var selectProperties = Uri.EscapeDataString("'UniqueId,Title,Path'");
                    var querytext = Uri.EscapeDataString("'" + query + "'");
                    var refinementFilters = Uri.EscapeDataString("'fileExtension:equals(\"pdf\")'");
                    args.requestString = $"{hostUrl}/_api/search/query?querytext={querytext}&refinementfilters={refinementFilters}&selectproperties={selectProperties}&rowlimit={rowLimit}&startrow={startRow}";

                    return args;

                }, (resInfo, response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            var files = ParseTableData<SPFile, SPSite.Cells>(response, (cells) => parseSearchResult(cells), 0, out bool next);
                            if (collection == null)
                                collection = files;
                            else
                                collection.AddRange(files);

                            if (!next)
                                taskCs.SetResult(new(project, resInfo, collection));
                            else
                            {
                                step(collection, startRow + rowLimit);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write($"Sharepont.RequestSearchPdfContentAsync.Error: {e.Message} parse response: {response}");
                            taskCs.SetResult(new(project, new(Result.ErrConvertAnswer, "Sharepont.RequestSearchPdfContentAsync.Error parse response", e), null));
                        }
                    }
                    else
                        taskCs.SetResult(new(project, resInfo, null));


                });
            };

            step(null, 0);

            return await taskCs.Task;
        }


        public void RequestSearch(ralveto.Project project, SPFolder folder, string filter, Action<ralveto.Project, ResultInfo, IReadOnlyCollection<SPFolder>, IReadOnlyCollection<SPFile>> answer, bool wholeWord = false, bool answerToMainThread = true)
        {
            // A null callback means no search is started.
            if (answer is null)
                return;

            // The search runs in the background, and answer receives the folders and files it
            // found.
            RequestSearch(project, folder, filter, wholeWord, answer, answerToMainThread);
        }

        private static string UndecorateUniqueId(string id)
        {
            // Strips the braces that search returns around GUIDs and lowercases them, so ids can
            // be compared with ids from other sources. Example: "{AB-12}" becomes "ab-12".
            return id?.Trim(new[] { '{', '}' })?.ToLower();
        }

#if SHAREPOINT_SEARCH_BY_PATH // out of the build: a repeat of RequestSearchAsync in SharePoint.LibrariesAndSearch.cs (the site's search in the folder), the copy RequestSearch runs
        public async Task<(ralveto.Project project, ResultInfo result, IReadOnlyCollection<Item> items)> RequestSearchAsync(ralveto.Project project, SPFolder folder, string filter, bool wholeWord = false, CancellationToken ct = default)
        {
            var taskCs = new TaskCompletionSource<(ralveto.Project project, ResultInfo result, IReadOnlyCollection<Item> items)>();

            if (!IsProjectOk(project, out var resInfo))
            {
                taskCs.SetResult(new(project, resInfo, null));
                return await taskCs.Task;
            }

            if (folder == null)
            {
                taskCs.SetResult(new(project, new(Result.ErrConvertAnswer, "Folder must not be null"), null));
                return await taskCs.Task;
            }

            var (hostName, site, resInfo2) = CheckProjectHostNameAndSite(project);
            if (!resInfo2.IsOk)
            {
                taskCs.SetResult(new(project, resInfo2, null));
                return await taskCs.Task;
            }

            var folderPath = folder.ServerRelativeUrl;

            // A folder with no server-relative URL is looked up by id first, which costs an extra
            // request.
            if (folderPath == null)
            {
                var result = await RequestFolderInfoAsync(project, folder.id, false, true);
                if (!result.Item2.IsOk)
                {
                    taskCs.SetResult(new(project, result.Item2, null));
                    return await taskCs.Task;
                }

                folderPath = result.Item3.folder.ServerRelativeUrl;
            }

            var hostUrl = EnsureHasSchema(hostName);
            var folderUri = new Uri(new Uri(hostUrl), folderPath);

            var folderPath2 = folderUri.AbsoluteUri;

            // Without wholeWord the filter becomes a prefix match. Example: "plan" becomes
            // "plan*". An empty filter, or one already ending in "*", stays as it is.
            if (!wholeWord && !string.IsNullOrEmpty(filter) && !filter.EndsWith("*"))
                filter += "*";

            int rowLimit = 500;

            Action<List<Item>, long> step = null;
            step = (collection, startRow) =>
            {
                requestApi(hostName, null, (args) =>
                {
                    var selectProperties = Uri.EscapeDataString("'UniqueId,Title,Path,Author,LastModifiedTime,IsDocument,DefaultEncodingURL,IsContainer,contentclass,Filename,parentid,Size,Created,OriginalPath,authorowsuser,editorowsuser'");

                    Log.Write("filter = " + filter);

                    // The querytext matches the filter within the folder's Path. refinementFilters
                    // is built but does not go into this request, so the results are not restricted
                    // to PDFs.
                    var filterEsc = Uri.EscapeDataString("'" + filter + " Path:\"" + folderPath2 + "\"'");
                    var refinementFilters = Uri.EscapeDataString("'fileExtension:equals(\"pdf\")'");

                    args.requestString = $"{hostUrl}/_api/search/query?querytext={filterEsc}&selectproperties={selectProperties}&rowlimit={rowLimit}&startrow={startRow}";

                    return args;

                }, (resInfo, response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            var items_next = ParseTableData(response, (cells) => parseSearchResult2(cells), 0, out bool next);
                            if (collection == null)
                                collection = items_next;
                            else
                                collection.AddRange(items_next);

                            if (!next)
                                taskCs.SetResult(new(project, ResultInfo.Ok, collection));
                            else
                            {
                                step(collection, startRow + rowLimit);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("Sharepont.RequestSearch.Error: " + e.Message + " parse response: " + response);
                            taskCs.SetResult(new(project, new ResultInfo(Result.ErrConvertAnswer, "Sharepont.RequestSearch.Error parse response", e), null));
                        }
                    }
                    else
                        taskCs.SetResult(new(project, resInfo, null));

                });
            };

            step(null, 0);

            return await taskCs.Task;
        }
#endif


        internal static SPFile parseSearchResult(SPSite.Cells cells)
        {
            var uniqueid = cells.FindProp("UniqueId");

            var item = new SPFile(uniqueid)
            {
                Name = cells.FindProp("Title"),

                ServerRelativeUrl = cells.FindProp("Path")
            };

            return item;
        }

        internal static Item parseSearchResult2(SPSite.Cells cells)
        {
            var uniqueid = UndecorateUniqueId(cells.FindProp("UniqueId"));
            var contentClass = cells.FindProp("contentclass");

            var item_path = cells.FindProp("DefaultEncodingURL");
            // DefaultEncodingURL comes percent-encoded and is decoded here; OriginalPath is used
            // as it is.
            if (item_path != null)
                item_path = Uri.UnescapeDataString(item_path);
            else
                item_path = cells.FindProp("OriginalPath");

            var is_Container = cells.FindProp("IsContainer");
            Item item;

            // Only document-library items with a parseable IsContainer become SPFile or SPFolder.
            // Anything else becomes a plain Item with its content class as the metadata type.
            if (bool.TryParse(is_Container, out bool isDir) && contentClass == "STS_ListItem_DocumentLibrary")
            {
                if (!isDir)
                {
                    // A missing or invalid Size leaves Length at 0.
                    long.TryParse(cells.FindProp("Size"), out var size);
                    item = new SPFile(uniqueid)
                    {
                        Title = cells.FindProp("Title"),
                        Length = size
                    };
                }
                else
                {
                    item = new SPFolder(uniqueid);
                }
            }
            else
                item = new Item
                {
                    UniqueId = uniqueid,
                    __metadata = new Metadata { type = contentClass },
                };

            item.Name = cells.FindProp("Filename");

            item.ParentFolderId = UndecorateUniqueId(cells.FindProp("parentid"));
            item.Author = ParseUserStr(cells.FindProp("authorowsuser"));
            item.ModifiedBy = ParseUserStr(cells.FindProp("editorowsuser"));
            // Dates that cannot be parsed become DateTime.MinValue rather than causing a failure.
            DateTime.TryParse(cells.FindProp("LastModifiedTime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeLastModified);
            item.TimeLastModified = timeLastModified;

            DateTime.TryParse(cells.FindProp("Created"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeCreated);
            item.TimeCreated = timeCreated;

            try
            {
                // A path that is not an absolute URI is logged, and ServerRelativeUrl stays unset;
                // the item is still returned.
                var pathUri = new Uri(item_path);
                item.ServerRelativeUrl = pathUri.LocalPath;
            }
            catch (Exception e)
            {
                Log.WriteException("Sharepoint: parseSearchResult", e, null, true);
                Log.Write("path='" + item_path + "'");
            }

            return item;
        }

        private static SPUser ParseUserStr(string str)
        {
            if (str == null)
                return null;

            var loginUsr = str;
            var sipAddress = "";

            var ua_email_name = "";

            try
            {
                // The user string is split on '|'. The first field is used as Email, the second as
                // the login title and the fifth as the principal name. Fields that are missing
                // keep their defaults: the whole string for Title and empty strings for the
                // others.
                var parts = str.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                // Only an IndexOutOfRange from a string with no non-empty fields can reach the
                // catch; in that case Email stays empty.
                sipAddress = parts[0];

                if (parts.Length > 1)
                    loginUsr = parts[1];

                if (parts.Length > 4)
                    ua_email_name = parts[4];
            }
            catch
            {
            }

            SPUser sp_edituser = new SPUser
            {
                Title = loginUsr,
                Email = sipAddress,
                UserPrincipalName = ua_email_name
            };
            return sp_edituser;
        }

        private class GCItem
        {
            public FileInfo file;
            public string host_name_id;
            public string site_id;
            public string file_id;
            public int version_id;
        }

        public partial class TaskDownloadFilesMAO
        {

            Project project;
            object tcs_access = new object();

            Res task_res = default;

            /// <summary>
            /// Ask user about file version skipping
            /// </summary>
            Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>> requestSkip;
            /// <summary>
            /// Progress for user interface
            /// </summary>
            ProgressAsyncInterface progress;

            /// <summary>
            /// Used for calling requestSkip callback from user interface
            /// </summary>
            TaskCompletionSource<bool?> tcs_current;
            bool cancel_request = false;

            private Dictionary<string, AnswerFolders> root_folder_ids = new Dictionary<string, AnswerFolders>();

            private IDictionary<string, SPFile> mao_files = new Dictionary<string, SPFile>();
            private HashSet<string> processed_folders = new HashSet<string>();
            private HashSet<string> processed_mao_folder_ids = new HashSet<string>();

            private void doAnswer(ResultInfo resInfo)
            {
                if (progress != null)
                {
                    // A failure that happens after the user has asked to cancel is reported as
                    // Cancel rather than as the underlying error.
                    if (progress.isCancelRequest() && !resInfo.IsOk)
                        resInfo = new ResultInfo(Result.Cancel);

                    progress.TaskEnded = true;
                    progress.set(1);
                }

                // The last call wins; an earlier result stored here is overwritten.
                task_res = new Res { project = project, resInfo = resInfo };

            }

            private bool check(ResultInfo resInfo)
            {
                if (resInfo.IsOk)
                    return true;

                doAnswer(resInfo);
                return false;
            }

            private async Task<ResCheck> checkAndRegister(Item item_short, (Project project, ResultInfo result, AnswerFolderInfo answerFolders) res )
            {
                // A cancel request overrides the result in place, which also changes the caller's
                // ResultInfo.
                if (progress?.isCancelRequest() ?? false)
                {
                    res.result.res = Result.Cancel;
                }
                if (res.result.res == Result.Cancel)
                {
                    check(res.result);
                    return ResCheck.Exit;
                }

                // The user's choice decides what happens next: null means retry, true means skip,
                // and false falls through to report the error and exit. With no requestSkip
                // callback, every error leads to exit.
                if (!res.result.IsOk && requestSkip != null)
                {
                    var skip = await requestSkipAsync(item_short, null, res.result);
                    if ( skip == null)
                        return ResCheck.Retry;
                    if( skip == true )
                        return ResCheck.Skip;
                }

                if (!check(res.result))
                    return ResCheck.Exit;

                // A successful answer that has no folder data is treated as a skip.
                if (res.answerFolders == null)
                    return ResCheck.Skip;

                if (!processed_folders.Contains(item_short.id))
                    processed_folders.Add(item_short.id);

                return ResCheck.Ok;
            }
            private async Task<ResCheck> check(Item item_short, TaskFileInfo.Res res)
            {
                if (progress?.isCancelRequest() ?? false)
                {
                    res.resInfo.res = Result.Cancel;
                }
                if (res.resInfo.res == Result.Cancel)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk && requestSkip != null)
                {
                    var skip = await requestSkipAsync(item_short, null, res.resInfo);
                    if (skip == null)
                        return ResCheck.Retry;
                    if (skip == true)
                        return ResCheck.Skip;
                }

                if (!check(res.resInfo))
                    return ResCheck.Exit;

                return ResCheck.Ok;
            }
            private bool checkProgress(float inc)
            {
                if (progress == null)
                    return true;
                if (progress.isCancelRequest())
                {
                    doAnswer(new ResultInfo(Result.Cancel));
                    return false;
                }
                if (inc != 0)
                    progress.inc(inc);
                return true;
            }

            private bool checkFolder(Item folder)
            {
                if (root_folder_ids.ContainsKey(folder.id))
                    return true;
                return true;
            }


            private bool checkFile(Item file)
            {
                return true;
            }

            private async Task<bool> processMAOFolderAsync(Item mao_folder, string hostName, string site)
            {
                // Each folder is expanded only once per task, which also stops cycles in the
                // recursion.
                if (processed_mao_folder_ids.Contains(mao_folder.id))
                    return true;

                var resFolder = (project: (Project)null, 
                    result: ResultInfo.Ok, 
                    answerFolders: (AnswerFolderInfo)null);

                var checkRes = ResCheck.Retry;
                // The loop repeats until the check gives something other than Retry. It has no
                // retry limit, so it goes on as long as the user keeps choosing retry.
                while (checkRes == ResCheck.Retry)
                {
                    // The third argument becomes true when the folder has already been fetched
                    // once; that is true on a retry, after checkAndRegister has marked it.
                    resFolder = await SharePoint.Instance.RequestFolderInfoAsync(project, mao_folder.id, processed_folders.Contains(mao_folder.id), true);

                    var check = await checkAndRegister(mao_folder, resFolder);
                    checkRes = check;
                    switch (checkRes)
                    {
                        case ResCheck.Skip:
                            return true;
                        case ResCheck.Exit:
                            return false;
                        case ResCheck.Ok:
                            break;
                        case ResCheck.Retry:
                            break;
                    }
                }

                // The folder is marked only after its info has been fetched successfully, so a
                // folder that was skipped can be visited again from another path.
                processed_mao_folder_ids.Add(mao_folder.id);


                var folder = resFolder.answerFolders?.folder;
                if (folder?.ListFolders != null)
                {

                    foreach (var f in folder.ListFolders)
                    {
                        var result = await processMAOFolderAsync(f, hostName, site);
                        if (!result)
                        {
                            // An exit from any subfolder stops the whole walk at once.
                            return false;
                        }
                    }
                }

                if (folder?.ListFiles != null)
                {
                    foreach (var file_short in folder.ListFiles)
                    {
                        // Files already collected are not fetched again; the map is keyed by file
                        // id.
                        if (!mao_files.ContainsKey(file_short.id))
                        {
                            TaskFileInfo.Res resFile = default;

                            checkRes = ResCheck.Retry;
                            while (checkRes == ResCheck.Retry)
                            { 
                                resFile = await new TaskFileInfo().DoAsync(project, hostName, site, file_short.id, false);
                                var fileCheck = await check(file_short, resFile);
                                checkRes = fileCheck;
                                switch(checkRes)
                                {
                                    case ResCheck.Exit:
                                        return false;
                                    case ResCheck.Ok:
                                        break;
                                    case ResCheck.Skip:
                                        break;
                                    case ResCheck.Retry:
                                        break;
                                }
                            }
                            // A skipped file is left out of the result, but a later occurrence of
                            // the same id is attempted again.
                            if(checkRes != ResCheck.Skip )
                                mao_files.Add(file_short.id, file_short);
                        }
                    }
                }

                return true;
            }

            class QueueItem
            {
                public enum Op
                {
                    Progress,
                    UserCancel,
                    End,
                }
                public Op op;
                public ResultInfo resInfo;
                public int indx = -1;
                public QueueItem() { }
                public QueueItem(Op op, int indx, ResultInfo resInfo) { this.op = op; this.indx = indx; this.resInfo = resInfo; }
            }
            class ListItem
            {
                public Item file;
                public ralveto.ProgressAsync progress;
                public bool ended;
            };


            private Task<bool?> requestSkipAsync(Item item_short, FileVersionShort file_version, ResultInfo resInfo)
            {
                var tcs = new TaskCompletionSource<bool?>();
                // The lock makes the cancel check and the setting of the current request happen as
                // one step, so a cancel cannot slip in between them.
                lock (tcs_access)
                {
                    if (cancel_request)
                    {
                        // Once a cancel has been requested, the answer is "don't skip" without
                        // asking the user, so the caller goes on to report the error and exit.
                        tcs.SetResult(false);
                        return tcs.Task;
                    }

                    tcs_current = tcs;
                }

                requestSkip(project, item_short, file_version, resInfo, (skip) =>
                {
                    lock (tcs_access)
                    {
                        // Only the request that is currently pending can be completed; a late
                        // answer to a request that has been replaced is ignored.
                        if (tcs_current == tcs)
                        {
                            tcs_current = null;
                            tcs.TrySetResult(skip);
                        }
                    }
                });

                return tcs.Task;
            }
        }
    }
}
