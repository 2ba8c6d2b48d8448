/*
 * Lists the document libraries of a SharePoint site and searches a folder through the SharePoint
 * REST API. Both page through requestApi calls of 200 rows each until a response reports no more
 * data. The library list is read first from the project's cdesCache table sharePointLibraries,
 * keyed by the site url, and the server is asked only when no cached body is found. Search takes
 * the site from the folder path and makes CurrentSPSite point at it, since the query reads that
 * instance state for its siteId and webId. It then gathers the parsed Items into one list, and
 * RequestSearch wraps it for callback callers, splitting the result into folders and files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib.StatisticEvent;
using LitJson;
using Microsoft.IO;
using Newtonsoft.Json.Linq;
using SQLite;
using ralveto;
using vim;
using static ralveto.Project.CDEsCache;
using vim.AppOp;
using Environment = System.Environment;
using AppOp = vim.AppOp;
namespace amazon.lib.CDE
{
    public partial class SharePoint : CDEBase
    {
        private enum FileOp
        {
            Info = 0,
            InfoShort = 1,
            Download = 2,
            Author = 3,
            Versions = 4,
        }

        public interface ISkipContentProgressReporter
        {
            Task<AppOp.SkipEnum> RequestSkipContentAsync(Project prj, Item item, FileVersionShort file_version, ResultInfo resInfo);
        }

        #region Libraries
        ///<summary>Retrieve libraries for siteUrl site</summary>
        public void requestLibraries(Project project, string url, Action<ResultInfo, AnswerLibraries> doAnswer) {

            (AnswerLibraries, ResultInfo) readCachedLibraries() {
                // Stays null when the row is missing or its body is empty, which sends the caller
                // on to the next source.
                AnswerLibraries ansLibs = null;
                // The ResultInfo returned here picks the next step: non-Ok triggers a second read
                // below, while Ok without a body goes straight to the server.
                var resInfo = project.cdesCache.try_transaction_rollback((SQLiteConnection dbc) => {
                    sharePointLibraries cached_siteLibraries = dbc.Table<sharePointLibraries>().Where(row => row.url == url).FirstOrDefault();
                    if (!String.IsNullOrEmpty(cached_siteLibraries?.body)) {
                        ansLibs = new AnswerLibraries(cached_siteLibraries.body);
                    }
                    return ResultInfo.Ok;
                });
                return (ansLibs, resInfo);
            }

            var (cachedLibs, cacheInfo) = readCachedLibraries();
            if (cachedLibs != null) {
                doAnswer(ResultInfo.Ok, cachedLibs);
                return;
            }

            // Only a failed first read is retried, this time through guarded_transaction_rollback
            // with the current managed thread id. A failed retry or an empty body falls through to
            // the network request.
            if(!cacheInfo.IsOk) {
                var trd_res = project.cdesCache.guarded_transaction_rollback<sharePointLibraries>((SQLiteConnection dbc) => {
                    sharePointLibraries cached_siteLibraries = dbc.Table<sharePointLibraries>().Where(row => row.url == url).FirstOrDefault();
                    return cached_siteLibraries;
                }, Environment.CurrentManagedThreadId);
                ResultInfo cachedQueryInfo = trd_res.resInfo;
                if (cachedQueryInfo.IsOk) {
                    sharePointLibraries cached_siteLibraries = trd_res.res;
                    if (!String.IsNullOrEmpty(cached_siteLibraries?.body)) {
                        AnswerLibraries ansLibs = new AnswerLibraries(cached_siteLibraries.body);
                        doAnswer(ResultInfo.Ok, ansLibs);
                        return;
                    }
                }
            }
            
            var hostName = new Uri(url).Host;
            int rowLimit = 200;
            // step is declared before it is assigned so the lambda can call itself for the next
            // page. Each call sends one request and recurses from its response handler, so pages
            // are fetched one after another.
            Action<AnswerLibraries, long> step = null;
            step = (collection, startRow) => {
                requestApi(hostName, null, args => {
                    var filters = "BaseTemplate eq 101"; //Document library type
                    var fields = "RootFolder,RootFolder/Properties,RootFolder";
                    // $select lists every public property name of SPLibrary plus
                    // ListItemEntityTypeFullName, so a property added to SPLibrary is requested
                    // too.
                    var props = typeof(SPLibrary).GetProperties().Select(p => p.Name).ToList();
                    props.Add("ListItemEntityTypeFullName");
                    var columns = String.Join(",", props);
                    // Each step asks for rowLimit libraries from startRow; HasMoreData from the
                    // response ends the loop.
                    args.requestString = (new Uri(url + "_api/web/Lists" + "?$top=" + rowLimit + "&$skip=" + startRow + "&$filter=" + filters + "&$expand=" + fields + "&$select=" + columns)).AbsoluteUri;
                    return args;
                }, (resInfo, response) => {
                    if (resInfo.IsOk) {
                        try {
                            AnswerLibraries ansLibs = new AnswerLibraries(response);
                            // The first page becomes the accumulator and later pages are appended
                            // to it, so doAnswer receives a single AnswerLibraries holding every
                            // page.
                            if(collection == null) {
                                collection = ansLibs;
                            } else {
                                collection.Append(ansLibs);
                            }
                            // With rowLimit 200, 450 libraries take steps at startRow 0, 200 and
                            // 400 if HasMoreData turns false on the third page, and doAnswer then
                            // runs once.
                            if (!ansLibs.HasMoreData) {
                                doAnswer(resInfo, collection);
                            } else {
                                step(collection, startRow + rowLimit);
                            }
                        }
                        catch (Exception ex) {
                            // A parse failure ends paging with ExceptionWhileParse and null
                            // libraries, so pages already collected are not passed on.
                            Log.Write("requestLibraries.Error: " + ex.Message + " parse response: " + response);
                            doAnswer(new ResultInfo(Result.ExceptionWhileParse, "requestLibraries.Error parse response", ex), null);
                        }
                    }
                    else {
                        // A failed request on any page also ends paging with null, dropping the
                        // earlier pages.
                        doAnswer(resInfo, null);
                    }
                });
            };
            step(null, 0);
        }
        #endregion

        #region RequestSearch
        /// <summary>
        /// Runs RequestSearchAsync on the thread pool and hands its outcome to answer. The call is
        /// either queued on vim.MainThreadActions or, when answerToMainThread is false, made on the
        /// continuation's thread.
        /// </summary>
        public void RequestSearch(Project project, SPFolder folder, string filter, bool wholeWord, Action<Project, ResultInfo, IReadOnlyCollection<SPFolder>, IReadOnlyCollection<SPFile>> answer, bool answerToMainThread = true) {
            Task.Run(() => {
                var task = RequestSearchAsync(project, folder, filter, wholeWord); 
                task.ContinueWith((t) => {
                    List<SPFile> files = new List<SPFile>();
                    List<SPFolder> folders = new List<SPFolder>();
                    try {
                        // A null item collection, as on any failed search, yields two empty lists,
                        // not null, next to the failing ResultInfo.
                        if (t.Result.Item3 != null) {
                            foreach (var item in t.Result.Item3) {
                                // Items are tested as SPFile first, then as SPFolder, and an Item
                                // of any other type goes into neither list.
                                if (item is SPFile) {
                                    files.Add(item as SPFile);
                                    continue;
                                }
                                if (item is SPFolder) {
                                    folders.Add(item as SPFolder);
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception ex) {
                        // A failure while sorting is logged, and the lists gathered up to that
                        // point are still delivered.
                        Log.WriteException("RequestSearch.CollectResults", ex);
                    }
                    if (answerToMainThread) {
                        vim.MainThreadActions.Add(() => {
                            answer(t.Result.Item1, t.Result.Item2, folders, files);
                        });
                    } else {
                        answer(t.Result.Item1, t.Result.Item2, folders, files);
                    }
                });
            });
        }

        ///<summary>Search in absolute folder path</summary>
        public async Task<(Project project, ResultInfo, IReadOnlyCollection<Item>)> RequestSearchAsync(Project project, SPFolder folder, string filter, bool wholeWord, CancellationToken cancellationToken = new CancellationToken()) {
            // taskCs turns the callback-driven paging into an awaitable result. It is completed on
            // the last page, on a parse error or on a failed request.
            var taskCs = new TaskCompletionSource<(Project project, ResultInfo, IReadOnlyCollection<Item>)>();

            Match match = Regex.Match(folder.Path, @"^(?'server'https?:\/\/[^\/]+)(?'site'\/[^\/]+\/[^\/]+)\/(?'path'.*)$");
            if(!match.Success) {
                return (project, new ResultInfo(Result.Failure, $"Sharepont.RequestSearchAsync. Failed parse SharePoint folder.Path '{folder.Path}', path: '{match.Groups["path"].Value}'", null), null);
            }
            var hostName = match.Groups["server"].Value;
            var site = match.Groups["site"].Value;
            var hostUrl = hostName + site;
            var spFileDir = folder.Path;
            // Slashes in the full folder path, server included, become %2F before it is placed in
            // the path: and ParentLink: terms.
            var folderPath = spFileDir.Replace("/", "%2F");
            int rowLimit = 200;

            // Keeps CurrentSPSite when its url path equals the site part, ignoring case. Otherwise
            // it fetches the host's sites and takes the first match, and a miss sets CurrentSPSite
            // to null and returns ExceptionWhileParse.
            async Task<ResultInfo> ensureSiteAsync() {
                if (this.CurrentSPSite != null && String.Equals(new Uri(this.CurrentSPSite.Path).LocalPath, site, StringComparison.OrdinalIgnoreCase)) {
                    return ResultInfo.Ok;
                }
                var (sitesInfo, ansSites) = await this.RequestSitesAsync(hostName);
                if (!sitesInfo.IsOk) {
                    return sitesInfo;
                }
                this.CurrentSPSite = ansSites.Sites.Where(item => String.Equals(new Uri(item.Path).LocalPath, site, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (this.CurrentSPSite == null) {
                    return new ResultInfo(Result.ExceptionWhileParse, $"No site with name '{site}' found", null);
                }
                return ResultInfo.Ok;
            }

            Action<List<Item>, long> step = null;
            step = (collection, startRow) => {
                requestApi(hostName, null, args => {
                    // CurrentSPSite is read when each request is built, so ensureSiteAsync must
                    // finish before the first step. The order at the end of this method keeps
                    // that.
                    var siteId = CurrentSPSite.SiteId;
                    var webId = CurrentSPSite.WebId;

                    var fieldsLimit = "";
                    // The LCID of the current thread's culture, for example 1033 for en-US, goes
                    // into both the GET and the POST form.
                    var culture = Thread.CurrentThread.CurrentCulture.LCID;

                    var selectedProperties = new string[] { "parentid", "Size", "Created", "editorowsuser", "authorowsuser", "Filename", "SPSiteURL", "Title", "ParentLink", "ListItemID", "ListID", "contentclass", "IsDocument", "IsContainer", "FileExtension", "SecondaryFileExtension", "OriginalPath", "DefaultEncodingURL", "ServerRedirectedURL", "ServerRedirectedPreviewURL", "LastModifiedTime", "SharedWithUsersOWSUser", "HitHighlightedSummary" };

                    // The template limits hits to the resolved site and web ids, written with and
                    // without braces, and to items whose path is the folder or whose ParentLink
                    // starts with it.
                    args.requestString = (new Uri(hostUrl + "/_api/search/query"
                                            + "?querytext='(" + filter + ")'"
                                            + "&querytemplate='{searchTerms} (siteId:{" + siteId + "} OR siteId:" + siteId + ") (webId:{" + webId + "} OR webId:" + webId + ")" + fieldsLimit + " (path:\"" + folderPath + "\" OR ParentLink:\"" + folderPath + "*\") ContentTypeId:0x0*'"
                                            + "&selectproperties='" + String.Join(",", selectedProperties) + "'"
                                            + "&" + String.Format("SummaryLength=100&RowLimit={0}&startrow={1}&culture={2}&", rowLimit, startRow, culture)
                                            + "BypassResultTypes=true"
                                            + "&EnableQueryRules=false"
                                            + "&ProcessBestBets=false"
                                            + "&ProcessPersonalFavorites=false"
                                            + "&clienttype='sug_SPListInline'"
                                            + "&TrimDuplicates=false")
                            ).AbsoluteUri;
                   
                    // With the limit at 0, every request string built above is longer than it, so
                    // the search is sent as a POST to postquery with the same terms in a JSON
                    // body.
                    var urlLengthLimit = 0;
                    if (args.requestString.Length > urlLengthLimit) {
                        args.requestString = hostUrl + "/_api/search/postquery";

                        var postData = new JsonData();
                        var mainSearch = new JsonData();
                        postData["request"] = mainSearch;
                        mainSearch["Querytext"] = filter;
                        mainSearch["QueryTemplate"] = "{searchterms} (siteId:{" + siteId + "} OR siteId:" + siteId + ") (webId:{" + webId + "} OR webId:" + webId + ")" + fieldsLimit + " (path:\"" + folderPath + "\" OR ParentLink:\"" + folderPath + "*\") ContentTypeId:0x0*";
                        var properties = new JsonData();

                        // SelectProperties becomes a JSON array, built one item at a time from the
                        // same property list the GET form uses.
                        foreach (var property in selectedProperties) {
                            properties.Add(property);
                        }

                        mainSearch["SelectProperties"] = properties;
                        mainSearch["SummaryLength"] = 100;
                        mainSearch["RowLimit"] = rowLimit;
                        mainSearch["StartRow"] = startRow;
                        mainSearch["Culture"] = culture;
                        mainSearch["BypassResultTypes"] = true;
                        mainSearch["EnableQueryRules"] = false;
                        mainSearch["ProcessBestBets"] = false;
                        mainSearch["ProcessPersonalFavorites"] = false;
                        mainSearch["ClientType"] = "sug_SPListInline";
                        mainSearch["TrimDuplicates"] = false;

                        args.contentString = postData.ToJson();
                    }
                    return args;
                }, (resInfo, response) => {
                    if (resInfo.IsOk) {
                        try {
                            // ParseTableData maps each result row through parseSearchResult2 and
                            // reports through hasMoreData whether a page follows startRow.
                            var list = ParseTableData<Item, SPSite.Cells>(response, (cells) => {
                                return parseSearchResult2(cells);
                            }, startRow, out bool hasMoreData);
                            if(collection == null) {
                                collection = list;
                            } else {
                                collection.AddRange(list);
                            }
                            // For example, if hasMoreData is false on the second page, 350 hits
                            // arrive as pages at startRow 0 and 200, kept in order in one list.
                            if (!hasMoreData) { 
                                taskCs.SetResult((project, resInfo, collection));
                            }
                            else {
                                step(collection, startRow + rowLimit);
                            }
                        }
                        catch (Exception ex) {
                            Log.Write("Sharepont.RequestSearchPdfContentAsync.Error: " + ex.Message + " parse response: " + response);
                            // A parse failure completes the task with ExceptionWhileParse and no
                            // items, so earlier pages are not returned.
                            taskCs.SetResult((project, new ResultInfo(Result.ExceptionWhileParse, "Sharepont.RequestSearchPdfContentAsync.Error parse response", ex), null));
                        }
                    }
                    else {
                        taskCs.SetResult((project, resInfo, null));
                    }
                });
            };

            // Cancellation is checked once, before the site lookup, and the token is not passed on
            // to the paging requests.
            cancellationToken.ThrowIfCancellationRequested();
            var siteResInfo = await ensureSiteAsync();
            if (!siteResInfo.IsOk) {
                return (project, siteResInfo, null);
            }
            // Paging starts at row 0 with no accumulator, and the await returns once a response
            // handler completes taskCs.
            step(null, 0);
            return await taskCs.Task;
        }
        #endregion
    }

    static class Extension
    {
        /// <summary>
        /// Returns jd[group][name] as text, or null when the value is missing. It also returns null
        /// when any step of the lookup throws, such as a missing group whose null token is then
        /// indexed.
        /// </summary>
        public static string TryGetValue(this JToken jd, string group, string name, string logStr = null) {
            try {
                var res = jd[group][name];
                return (res != null) ? res.ToString() : null;
            }
            catch {
                return null;
            }
        }
    }
}
