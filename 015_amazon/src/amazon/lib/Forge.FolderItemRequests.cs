/*
 * Wraps the Data Management REST calls of the partial Forge class for folders, items, item
 * versions, folder search and file or thumbnail downloads, each reporting through a callback. Most
 * methods first build a local doAnswer delegate, then run project and project-id checks, then
 * either read the project's cdesCache SQLite tables or call requestApi, so their exit paths all
 * funnel through doAnswer. Item info and item versions are upserted into the cache after a
 * successful live call, and read back when from_cache is set or when useCache accepts a failed
 * result. Paged endpoints request one page at a time with a limit of 100 until a response has no
 * next link. Callbacks are queued on MainThreadActions when answerToMainThread is true; otherwise
 * they run on the thread that reached doAnswer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using SQLite;
using ralveto;
using vim;
using static ralveto.Project.CDEsCache;
using static ralveto.Project.CDELink;

namespace amazon.lib
{
    public partial class Forge
    {
        /// <summary>
        /// Запрос информации о папке of Project
        /// </summary>
        static public void RequestFolderInfoAndContents(ralveto.Project project, string project_id, string folder_id,
            Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            // Folder info is requested with answerToMainThread forced to false, so this callback
            // runs where the info response arrives. The caller's thread choice is applied only to
            // the final answer, either by RequestFolderContents or in the failure branch below.
            RequestFolderInfo(project, project_id, folder_id, (prj, resInfo, answerFolderInfo) =>
            {
                // Contents are fetched only after the info call produced a non-null answer. A null
                // info answer ends the chain without a contents request.
                if (answerFolderInfo != null)
                {
                    // RequestFolderContents receives the caller's answerToMainThread and
                    // from_cache, so on this path it does the main-thread marshalling itself.
                    RequestFolderContents(project, project_id, folder_id, (_prj, _resInfo, answerFolderContents) =>
                    {
                        if (answer != null)
                        {
                            // The result passed on is the contents call's result; the info call's
                            // result is not forwarded. The project handed back is the one given to
                            // this method, not the callback argument.
                            answer(project, _resInfo, answerFolderInfo, answerFolderContents);
                        }
                    }, answerToMainThread, from_cache);
                }
                else
                {
                    if (answer != null)
                    {
                        // On failure both answer objects are null and the info call's result is
                        // reported. Because the info callback was not marshalled, the switch to
                        // the main thread has to be made here.
                        if (answerToMainThread)
                        {
                            MainThreadActions.Add(() => { answer(project, resInfo, null, null); });
                        }
                        else
                        {
                            answer(project, resInfo, null, null);
                        }
                    }
                }
            }, false, from_cache);
        }


        /// <summary>
        /// Convenience overload that passes a null project_id. checkProjectId receives that id by
        /// ref and may fill it in from the project before it is used.
        /// </summary>
        static public void RequestItemInfo(ralveto.Project project, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemInfo> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestItemInfo(project, null, item_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Returns one item's metadata, either from the forgeItemInfo cache table or from GET
        /// data/v1/projects/{project_id}/items/{item_id}. Every outcome, including a failed
        /// precondition, goes through doAnswer, which also writes live successes to the cache.
        /// </summary>
        static public void RequestItemInfo(ralveto.Project project, string project_id, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemInfo> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            // doAnswer is declared first so that the early-exit checks below and the asynchronous
            // response handler share one path for caching and callback dispatch.
            Action<ResultInfo, AnswerItemInfo> doAnswer = (resInfo, item) =>
            {
                // Cache work happens only when isProjectOk accepts the project; otherwise the
                // result is passed on unchanged.
                if (isProjectOk(project))
                {
                    // результаты вызова декодированы, сохраним их в кеш
                    // из кеша в случае ошибки вызова по недоступности сети
                    if (!from_cache)
                    {
                        // A successful live result is upserted into the cache. The row keyed by
                        // project_id and item_id gets the item's JSON and a fresh UTC updated_at,
                        // or a new row is inserted. item is non-null here, because the live path
                        // reports success only together with a parsed answer.
                        if (resInfo.IsOk)
                        {
                            project.cdesCache.try_transaction_commit((dbc) =>
                            {
                                string body = item.ToJson();

                                // FirstOrDefault returns null when no row matches the pair, and
                                // that null selects the insert branch.
                                forgeItemInfo itemInfo = dbc.Table<forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault();
                                if (itemInfo != null)
                                {
                                    itemInfo.body = body;
                                    itemInfo.updated_at = DateTime.UtcNow;
                                    dbc.Update(itemInfo);
                                }
                                else
                                {
                                    itemInfo = new forgeItemInfo
                                    {
                                        project_id = project_id,
                                        item_id = item_id,
                                        body = body,
                                        updated_at = DateTime.UtcNow
                                    };
                                    dbc.Insert(itemInfo);
                                }
                                // The value returned by try_transaction_commit is not checked, so
                                // a failed cache write does not change the answer the caller gets.
                                return ResultInfo.Ok;
                            });
                        }
                        else
                        {
                            // При ошибке вызова, если медиа недоступно...
                            if (useCache(resInfo))
                            {
                                // After a failed call that useCache accepts, the cached body, if
                                // any, replaces the null item inside a rollback transaction,
                                // because nothing is written. resInfo keeps the error, so the
                                // caller gets both the failure and the stale item. A missing row
                                // leaves item null.
                                project.cdesCache.try_transaction_rollback((dbc) =>
                                {
                                    // Посмотереть в кеш
                                    forgeItemInfo itemInfo = dbc.Table<forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault();
                                    if (itemInfo != null)
                                    {
                                        // An empty body is treated like a missing row, so
                                        // AnswerItemInfo is parsed only from non-empty JSON.
                                        if (!string.IsNullOrEmpty(itemInfo.body))
                                        {
                                            item = new AnswerItemInfo(itemInfo.body);
                                        }
                                    }
                                    return ResultInfo.Ok;
                                });
                            }
                        }
                    }
                }
                // With answerToMainThread set, the callback is queued on MainThreadActions and
                // runs later on the main thread. Otherwise it runs synchronously on whatever
                // thread reached doAnswer.
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, item); });
                    }
                    else
                    {
                        answer(project, resInfo, item);
                    }
                }
            };

            // Validation happens before any cache or network access. A failed check is reported
            // through doAnswer with a null item.
            ResultInfo res = checkProject(project);
            if (!res.IsOk)
            {
                doAnswer(res, null);
                return;
            }

            // project_id is passed by ref so the check can supply it when the caller gave null, as
            // the shorter overload does. The resulting value keys both the cache rows and the
            // request URL.
            res = checkProjectId(project, ref project_id);
            if (!res.IsOk)
            {
                doAnswer(res, null);
                return;
            }

            ///////////////////////////////////////////////////////////////////////////////

            if (from_cache)
            {
                if (project == null)
                {
                    doAnswer(new ResultInfo(Result.NotCloudProject, "Not cloud project"), null);
                    return;
                }

                // Only the local table is read, with no network call. item stays null when there
                // is no row or the body is empty, and res_cache is whatever the transaction
                // returned.
                AnswerItemInfo item = null;
                ResultInfo res_cache = project.cdesCache.try_transaction_rollback(dbc =>
                {
                    forgeItemInfo itemInfo = dbc.Table<forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault();
                    if (itemInfo != null)
                    {
                        if (!string.IsNullOrEmpty(itemInfo.body))
                        {
                            item = new AnswerItemInfo(itemInfo.body);
                        }
                    }
                    return ResultInfo.Ok;
                });

                // doAnswer skips its caching branch because from_cache is true, so the cached row
                // is not rewritten and its updated_at is not refreshed.
                doAnswer(res_cache, item);
                return;
            }
            // Live path: the first delegate fills in the request URL on the args object, and the
            // second handles the response.
            requestApi(project,
                (args) =>
                {
                    args.requestString = URL + string.Format(@"data/v1/projects/{0}/items/{1}", project_id, item_id);
                    return args;
                },
                (resInfo, response) =>
                {
                    if (resInfo.IsOk)
                    {
                        try
                        {
                            AnswerItemInfo answerItemInfo = new AnswerItemInfo(response);

                            // A hidden item is reported as EFileDeleted and an item without a
                            // version as EFileUnknown. Both come with a null answer, so neither is
                            // cached.
                            if (answerItemInfo.item.hidden)
                            {
                                doAnswer(new ResultInfo(Result.EFileDeleted, $"Forge : File '{answerItemInfo.item.displayName}' deleted"), null);
                            }
                            else if (answerItemInfo.item.version == null)
                            {
                                doAnswer(new ResultInfo((Result.EFileUnknown), "Forge.RequestItemInfo.Error: item.version == null"), null);
                            }
                            else
                            {
                                doAnswer(resInfo, answerItemInfo);
                            }
                        }
                        catch (Exception e)
                        {
                            // A parse failure is logged with the raw response and turned into
                            // EFileUnknown carrying the exception. Nothing is cached for it.
                            Log.Write("Forge.RequestItemInfo.Error: {0} parse response: {1}", e.Message, response);
                            doAnswer(new ResultInfo(Result.EFileUnknown, "Forge.RequestItemInfo.Error parse response", e), null);
                        }
                    }
                    else
                    {
                        // Network or HTTP failures are passed on with a null item. doAnswer may
                        // then substitute the cached copy if useCache allows it.
                        doAnswer(resInfo, null);
                    }
                });
        }

        /// <summary>
        /// Convenience overload with a null project_id, which checkProjectId resolves later.
        /// </summary>
        static public void RequestItemVersions(ralveto.Project project, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestItemVersions(project, null, item_id, answer, answerToMainThread, from_cache);
        }

        /// <summary>
        /// Returns every version of an item, merged across pages, either from the forgeItemVersions
        /// cache table or from the versions endpoint.
        /// </summary>
        static public void RequestItemVersions(ralveto.Project project, string project_id, string item_id, Action<ralveto.Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Action<ResultInfo, AnswerItemVersions> doAnswer = (resInfo, versions) =>
            {
                // The rules here match RequestItemInfo: upsert after a live success, use the
                // cached copy after a failure that useCache accepts, and touch the cache not at
                // all when from_cache is set.
                if (isProjectOk(project))
                {
                    // результаты вызова декодированы, сохраним их в кеш
                    // из кеша в случае ошибки вызова по недоступности сети
                    if (!from_cache)
                    {
                        if (resInfo.IsOk)
                        {
                            // doAnswer runs only after the last page, so the merged collection's
                            // JSON is stored as a single row per project_id and item_id. The cache
                            // therefore holds the full list, not a single page.
                            project.cdesCache.try_transaction_commit((dbc) =>
                            {
                                string body = versions.ToJson();

                                forgeItemVersions _versions = dbc.Table<forgeItemVersions>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault();
                                if (_versions != null)
                                {
                                    _versions.body = body;
                                    _versions.updated_at = DateTime.UtcNow;
                                    dbc.Update(_versions);
                                }
                                else
                                {
                                    _versions = new forgeItemVersions
                                    {
                                        project_id = project_id,
                                        item_id = item_id,
                                        body = body,
                                        updated_at = DateTime.UtcNow
                                    };
                                    dbc.Insert(_versions);
                                }

                                return ResultInfo.Ok;
                            });
                        }
                        else
                        {
                            // При ошибке вызова, если медиа недоступно...
                            if (useCache(resInfo))
                            {
                                // Versions becomes the cached list while resInfo keeps the error.
                                // This also applies when a later page fails, and in that case the
                                // pages already gathered are discarded in favour of the cached
                                // copy.
                                project.cdesCache.try_transaction_rollback((dbc) =>
                                {
                                    // Посмотереть в кеш
                                    forgeItemVersions _versions = dbc.Table<forgeItemVersions>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault();
                                    if (_versions != null)
                                    {
                                        if (!string.IsNullOrEmpty(_versions.body))
                                        {
                                            versions = new AnswerItemVersions(_versions.body);
                                        }
                                    }

                                    return ResultInfo.Ok;
                                });
                            }
                        }
                    }
                }
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, versions); });
                    }
                    else
                    {
                        answer(project, resInfo, versions);
                    }
                }
            };

            ResultInfo res = checkProject(project);
            if (!res.IsOk)
            {
                doAnswer(res, null);
                return;
            }

            res = checkProjectId(project, ref project_id);
            if (!res.IsOk)
            {
                doAnswer(res, null);
                return;
            }

            ///////////////////////////////////////////////////////////////////////////////

            if (from_cache)
            {
                if (project == null)
                {
                    doAnswer(new ResultInfo(Result.NotCloudProject, "Not cloud project"), null);
                    return;
                }

                AnswerItemVersions versions = null;
                // Cache-only read: versions stays null if nothing usable is stored for the pair.
                ResultInfo res_cache = project.cdesCache.try_transaction_rollback(dbc =>
                {
                    // Посмотереть в кеш
                    forgeItemVersions _versions = dbc.Table<forgeItemVersions>().Where(row => (row.project_id == project_id && row.item_id == item_id)).FirstOrDefault();
                    if (_versions != null)
                    {
                        if (!string.IsNullOrEmpty(_versions.body))
                        {
                            versions = new AnswerItemVersions(_versions.body);
                        }
                    }

                    return ResultInfo.Ok;
                });

                doAnswer(res_cache, versions);
                return;
            }

            // step is declared before it is assigned so that the lambda can call itself for the
            // next page.
            Action<AnswerItemVersions, long> step = null;

            // collection accumulates the pages. It is null on the first call; after that it is the
            // first page's object, and later pages are appended to it.
            step = (collection, page_number) =>
            {
                // Each call requests one page, with page[number] starting at 0 and page[limit]
                // fixed at 100.
                requestApi(project,
                      (args) =>
                      {
                          // https://developer.api.autodesk.com/data/v1/projects/{project_id}/items/{item_id}/versions
                          args.requestString = URL + string.Format(@"data/v1/projects/{0}/items/{1}/versions?page[number]={2}&page[limit]={3}", project_id, item_id, page_number, 100);
                          return args;
                      },
                      (resInfo, response) =>
                      {
                          if (resInfo.IsOk)
                          {
                              try
                              {
                                  AnswerItemVersions answerItemVersions = new AnswerItemVersions(response);
                                  if (collection == null)
                                  {
                                      collection = answerItemVersions;
                                  }
                                  else
                                  {
                                      collection.Append(answerItemVersions);
                                  }

                                  // Paging ends when the response's links.next is null. Example:
                                  // with 230 versions and next links on the first two pages, pages
                                  // 0, 1 and 2 are fetched, holding 100, 100 and 30 entries.
                                  // doAnswer then receives the page 0 object with the other two
                                  // appended.
                                  if (answerItemVersions.json["links"]["next"] == null)
                                  {
                                      doAnswer(resInfo, collection);
                                  }
                                  else
                                  {
                                      // The next page is requested only from inside the response
                                      // handler, so pages are fetched one after another, never in
                                      // parallel.
                                      step(collection, page_number + 1);
                                  }
                              }
                              catch (Exception e)
                              {
                                  Log.Write("Forge.RequestItemVersions.Error: {0} parse response: {1}", e.Message, response);
                                  // A parse error on any page drops the pages already collected
                                  // and reports EFileUnknown with a null answer.
                                  doAnswer(new ResultInfo(Result.EFileUnknown, "Forge.RequestItemVersions.Error parse response", e), null);
                              }
                          }
                          else
                          {
                              doAnswer(resInfo, null);
                          }
                      }
                      );
            };

            // Paging starts at page 0 with no collection.
            step(null, 0);
        }

        /*
         * Find items in folder by
         *  displayName:  https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-search-GET/#filtersattributesdisplayname
         *  extension:    https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-search-GET/#filtersattributesextensiontype 
         */
        static public void RequestFolderSearchNameContains(ralveto.Project project, string folder_id, string substring, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true)
        {
            // The substring is escaped before it is inserted into the query. type=items,versions makes
            // the search return both kinds of entries.
            List<string> filters = new List<string>();
            // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-search-GET/#filtersattributesdisplayname
            filters.Add($"filter[attributes.displayName]-contains={Uri.EscapeDataString(substring ?? string.Empty)}");
            filters.Add($"filter[type]=items,versions");
            // Filters are passed as ready-made query fragments. RequestFolderSearch joins them
            // with '&' and adds no escaping of its own, so each fragment must already be encoded,
            // as the displayName value is above.
            RequestFolderSearch(project, folder_id, filters, answer, answerToMainThread);
        }

        /// <summary>
        /// Runs a folder search with filters supplied by the caller and merges all result pages.
        /// Unlike the item requests, it neither reads nor writes the cache and takes no from_cache
        /// flag.
        /// </summary>
        static public void RequestFolderSearch(ralveto.Project project, string folder_id, List<string> filters, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true)
        {
            // This doAnswer only handles thread dispatch; there is no caching step.
            Action<ResultInfo, AnswerFolderContents> doAnswer = (resInfo, folder) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, resInfo, folder); });
                    }
                    else
                    {
                        answer(project, resInfo, folder);
                    }
                }
            };

            // This method has no project_id parameter. The id starts as null, and checkProjectId,
            // which receives it by ref, supplies the value used in the URL.
            string project_id = null;
            ResultInfo res = checkProject(project);
            if (!res.IsOk)
            {
                doAnswer(res, null);
                return;
            }

            res = checkProjectId(project, ref project_id);
            if (!res.IsOk)
            {
                doAnswer(res, null);
                return;
            }

            ///////////////////////////////////////////////////////////////////////////////

            Action<AnswerFolderContents, long> step = null;

            // https://developer.api.autodesk.com/data/v1/projects/{project_id}/folders/{folder_id}/search

            step = (collection, page_number) =>
            {
                requestApi(project,
                      (args) =>
                      {
                          // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-project_id-folders-folder_id-search-GET/
                          StringBuilder stringBuilder = new StringBuilder();
                          stringBuilder.Append(URL);
                          // The base part holds the page number and a fixed limit of 100. Example:
                          // filters "a=1" and "b=2" on page 0 give
                          // data/v1/projects/P/folders/F/search?page[number]=0&page[limit]=100&a=1&b=2
                          // after URL.
                          stringBuilder.Append(string.Format(@"data/v1/projects/{0}/folders/{1}/search?page[number]={2}&page[limit]={3}", project_id, folder_id, page_number, 100));
                          // Each filter is appended as given, after an '&', in list order. The
                          // list is enumerated again for every page request.
                          foreach (string filter in filters)
                          {
                              stringBuilder.Append("&");
                              stringBuilder.Append(filter);
                          }
                          args.requestString = stringBuilder.ToString();
                          return args;
                      },
                      (resInfo, response) =>
                      {
                          if (resInfo.IsOk)
                          {
                              try
                              {
                                  // Each page is parsed with the second argument set to true and
                                  // merged into collection, just as versions are merged in
                                  // RequestItemVersions.
                                  AnswerFolderContents folderAnswerContents = new AnswerFolderContents(response, true);
                                  if (collection == null)
                                  {
                                      collection = folderAnswerContents;
                                  }
                                  else
                                  {
                                      collection.Append(folderAnswerContents);
                                  }

                                  // The same stop rule applies: a page without links.next ends the
                                  // search and delivers the merged result, while a failure on any
                                  // page delivers null and drops the pages gathered so far.
                                  if (folderAnswerContents.json["links"]["next"] == null)
                                  {
                                      doAnswer(resInfo, collection);
                                  }
                                  else
                                  {
                                      step(collection, page_number + 1);
                                  }
                              }
                              catch (Exception e)
                              {
                                  Log.Write("Forge.RequestFolderSearch.Error: {0} parse response: {1}", e.Message, response);
                                  doAnswer(new ResultInfo(Result.EFileUnknown, "Forge.RequestFolderSearch.Error parse response", e), null);
                              }
                          }
                          else
                          {
                              doAnswer(resInfo, null);
                          }
                      }
                      );
            };

            // Paging starts at page 0 with no collection.
            step(null, 0);
        }

        /// <summary>
        /// Overload without a project_id. It passes null, which checkProjectId resolves, and leaves
        /// max_size at its default of -1.
        /// </summary>
        static public void RequestFileDownload(ralveto.Project project, VersionInfo version, Action<ralveto.Project, ResultInfo, string, FileExt> answer, 
                FileDownloadSrc src = FileDownloadSrc.CDE, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1) 
        {
            RequestFileDownloadInt(project, null, version, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Downloads one version's file into the cache folder, or returns the path at once when
        /// that file is already present. On success doAnswer also stamps access times on the cached
        /// item row and returns them as a FileExt.
        /// </summary>
        static public void RequestFileDownloadInt(ralveto.Project project, string project_id, VersionInfo version, Action<ralveto.Project, ResultInfo, string, FileExt> answer, 
                FileDownloadSrc src = FileDownloadSrc.CDE, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, 
                long max_size = -1)
        {
            // Besides the result and the local path, doAnswer gets a flag that the callers below
            // set for the existing-file answer and the no-connection answer, and clear everywhere
            // else.
            Action<ResultInfo, string, bool> doAnswer = (_resInfo, _path, fromCache) =>
            {
                FileExt fileExt = null;
                // Timestamps are updated only for a successful result on a usable project.
                // Failures reach the callback with a null FileExt.
                if (isProjectOk(project) && _resInfo.IsOk)
                {
                    project.cdesCache.try_transaction_commit((dbc) =>
                    {
                        forgeItemInfo itemInfo = dbc.Table<forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == version.item_id)).FirstOrDefault();
                        if (itemInfo != null)
                        {
                            if (!string.IsNullOrEmpty(itemInfo.body))
                            {
                                ItemInfo itemInfo1 = new ItemInfo(itemInfo.body);
                                var def_version = itemInfo1.version;
                                // The row is touched only when the requested version is the
                                // current version recorded in the cached item body; otherwise
                                // fileExt stays null. Example: if the cached body says version 5
                                // and the request is for version 3, no timestamp changes and the
                                // callback gets a null FileExt.
                                if (def_version.versionNumber == version.versionNumber)
                                {
                                    // CDE and Viewer downloads set opened_at, and Background
                                    // downloads set synced_at. Any other src value still saves the
                                    // row and builds the FileExt, but changes no timestamp.
                                    switch (src)
                                    {
                                        case FileDownloadSrc.CDE:
                                        case FileDownloadSrc.Viewer:
                                            {
                                                itemInfo.opened_at = DateTime.UtcNow;
                                            }
                                            break;
                                        case FileDownloadSrc.Background:
                                            {
                                                itemInfo.synced_at = DateTime.UtcNow;
                                            }
                                            break;
                                    }

                                    dbc.Update(itemInfo);
                                    // new DateTime(ticks, DateTimeKind.Utc) keeps each stored
                                    // value's ticks and only marks its Kind as UTC, which matches
                                    // the DateTime.UtcNow values that are written to these
                                    // columns.
                                    fileExt = new FileExt
                                    {
                                        mao = itemInfo.mao,
                                        updated_at = new DateTime(itemInfo.updated_at.Ticks, DateTimeKind.Utc),
                                        synced_at = new DateTime(itemInfo.synced_at.Ticks, DateTimeKind.Utc),
                                        opened_at = new DateTime(itemInfo.opened_at.Ticks, DateTimeKind.Utc)
                                    };
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, _resInfo, _path, fileExt); });
                    }
                    else
                    {
                        answer(project, _resInfo, _path, fileExt);
                    }
                }
            };

            // A missing, local or disposed project has nothing to download from, and each case is
            // reported as NotCloudProject.
            if (project == null || project.IsLocal)
            {
                doAnswer(new ResultInfo(Result.NotCloudProject, "Not cloud project"), null, false);
                return;
            }

            if(project.IsDisposed) {
                doAnswer(new ResultInfo(Result.NotCloudProject, "Project disposed"), null, false);
                return;
            }

            // A missing version is also reported as NotCloudProject. A version without
            // storage_href is reported as a deleted file, because there is no address to download
            // from.
            if (version == null)
            {
                doAnswer(new ResultInfo(Result.NotCloudProject, $"Forge.RequestFileDownload.version == null"), null, false);
                return;
            }

            if (string.IsNullOrEmpty(version.storage_href))
            {
                doAnswer(new ResultInfo(Result.EFileDeleted, $"Forge.RequestFileDownload.version.storage_href == null"), null, false);
                return;
            }

            ResultInfo res = checkProjectId(project, ref project_id);
            if (!res.IsOk)
            {
                doAnswer(res, null, false);
                return;
            }

            ///////////////////////////////////////////////////////////////////////////////
            // As pre CDE we are using the project_id from the API call, not from the files projectDomainId
            var cache = project.cdesCache;
            // The cached file name is built from project_id, item_id and the version id. The last
            // argument is false here and true in RequestThumbnailDownload.
            string fileName = cache.ForgeFileName(project_id, version.item_id, version.id, false);

            // All downloads for this service share one subfolder of the cache folder, named by
            // ExternalServiceName.
            string downloadFolder = Path.Combine(cache.Folder, ExternalServiceName);
            string download_path = Path.Combine(downloadFolder, fileName);

            try
            {
                // When the folder has to be created, no file can be in it yet, so the existence
                // check is made only for a folder that already exists. A file already at the path
                // counts as a finished download and is returned without a network call.
                if (!Directory.Exists(downloadFolder))
                {
                    Directory.CreateDirectory(downloadFolder);
                }
                else
                {
                    if (File.Exists(download_path))
                    {
                        doAnswer(ResultInfo.Ok, download_path, true);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // File system errors from the checks or from creating the folder are converted
                // into the reported result by RevisionControl.ProcessAsyncExceptionInfo.
                ResultInfo resInfo2 = RevisionControl.ProcessAsyncExceptionInfo(ex);
                doAnswer(resInfo2, null, false);
                return;
            }

            // есть ли HTTP(S) соединение ?
            if (!Web.LastConnected)
            {
                // не оповещаем - это штатное событие
                doAnswer(new ResultInfo(Result.WebCommunicationNotAvailable), null, true);
                return;
            }

            // The download arguments come from Web.DownloadFileTryArgs, and the request URL is the
            // version's storage_href exactly as received.
            Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();

            // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-projectId-versions-versionId-downloads-GET/
            // https://developer.api.autodesk.com/data/v1/projects/{projectId}/versions/{versionId}/downloads
            args.requestString = version.storage_href;

            args.metadata = new NameValueCollection();
            // A token is requested first. The Authorization header is added and the download
            // started only inside the token callback, so no request goes out without the bearer
            // token.
            requestToken(null, (resInfo, token) =>
            {
                if (resInfo.IsOk)
                {
                    args.metadata.Add("Authorization", $"Bearer {token}");

                    args.timeout = 0;
                    // progress, numAttemps and priority are passed through from the caller.
                    args.progress = progress;
                    args.numAttemps = numAttemps;
                    args.priority = priority;
                    // DownloadFileTry writes to download_path. The path is reported only on
                    // success, so a failed download yields a null path.
                    Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
                    {
                        doAnswer(dresInfo, dresInfo.IsOk ? download_path : null, false);
                    });
                }
                else
                {
                    doAnswer(resInfo, null, false);
                }
            });
        }

        /// <summary>
        /// Overload without a project_id; it passes null for checkProjectId to resolve.
        /// </summary>
        static public void RequestThumbnailDownload(ralveto.Project project, VersionInfo version, Action<ralveto.Project, ResultInfo, string> answer,
            FileDownloadSrc src = FileDownloadSrc.CDE, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            RequestThumbnailDownload(project, null, version, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Downloads a version's thumbnail into the same cache folder as the files, under a name
        /// built with the thumbnail flag set. On success it records thumbnail_opened_at on the
        /// cached item row when the version matches the cached current version.
        /// </summary>
        static public void RequestThumbnailDownload(ralveto.Project project, string project_id, VersionInfo version, Action<ralveto.Project, ResultInfo, string> answer,
                FileDownloadSrc src = FileDownloadSrc.CDE, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            Action<ResultInfo, string, bool> doAnswer = (_resInfo, _path, fromCache) =>
            {
                if (isProjectOk(project) && _resInfo.IsOk)
                {
                    project.cdesCache.try_transaction_commit((dbc) =>
                    {
                        forgeItemInfo itemInfo = dbc.Table<forgeItemInfo>().Where(row => (row.project_id == project_id && row.item_id == version.item_id)).FirstOrDefault();
                        if (itemInfo != null)
                        {
                            if (!string.IsNullOrEmpty(itemInfo.body))
                            {
                                ItemInfo itemInfo1 = new ItemInfo(itemInfo.body);
                                var def_version = itemInfo1.version;
                                // As with file downloads, only the current version recorded in the
                                // cached item body gets its thumbnail_opened_at stamped. The stamp
                                // is the same whatever the src value, and the callback receives no
                                // FileExt.
                                if (def_version.versionNumber == version.versionNumber)
                                {
                                    itemInfo.thumbnail_opened_at = DateTime.UtcNow;

                                    dbc.Update(itemInfo);
                                }
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        MainThreadActions.Add(() => { answer(project, _resInfo, _path); });
                    }
                    else
                    {
                        answer(project, _resInfo, _path);
                    }
                }
            };

            if (project == null || project.IsLocal)
            {
                doAnswer(new ResultInfo(Result.NotCloudProject, "Not cloud project"), null, false);
                return;
            }

            if (project.IsDisposed)
            {
                doAnswer(new ResultInfo(Result.NotCloudProject, "Project disposed"), null, false);
                return;
            }

            if (version == null)
            {
                doAnswer(new ResultInfo(Result.NotCloudProject, $"Forge.RequestThumbnailDownload.version == null"), null, false);
                return;
            }

            if (string.IsNullOrEmpty(version.storage_href))
            {
                doAnswer(new ResultInfo(Result.EFileDeleted, $"Forge.RequestThumbnailDownload.version.storage_href == null"), null, false);
                return;
            }

            ResultInfo res = checkProjectId(project, ref project_id);
            if (!res.IsOk)
            {
                doAnswer(res, null, false);
                return;
            }

            ///////////////////////////////////////////////////////////////////////////////

            var cache = project.cdesCache;
            bool thumbnail = true;
            // ForgeFileName is called with the thumbnail flag set to true.
            string fileName = cache.ForgeFileName(project_id, version.item_id, version.id, thumbnail);

            string downloadFolder = Path.Combine(cache.Folder, ExternalServiceName);
            string download_path = Path.Combine(downloadFolder, fileName);

            try
            {
                if (!Directory.Exists(downloadFolder))
                {
                    Directory.CreateDirectory(downloadFolder);
                }
                else
                {
                    // An existing thumbnail file is returned at once, without a request.
                    if (File.Exists(download_path))
                    {
                        doAnswer(ResultInfo.Ok, download_path, true);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ResultInfo resInfo2 = RevisionControl.ProcessAsyncExceptionInfo(ex);
                doAnswer(resInfo2, null, false);
                return;
            }

            // есть ли HTTP(S) соединение ?
            if (!Web.LastConnected)
            {
                // не оповещаем - это штатное событие
                doAnswer(new ResultInfo(Result.WebCommunicationNotAvailable), null, true);
                return;
            }

            // The request goes to the version's thumbnals_href and uses the same bearer-token flow
            // as file downloads.
            Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();

            // https://forge.autodesk.com/en/docs/data/v2/reference/http/projects-projectId-versions-versionId-downloads-GET/
            // https://developer.api.autodesk.com/data/v1/projects/{projectId}/versions/{versionId}/thumbnails
            args.requestString = version.thumbnals_href;

            args.metadata = new NameValueCollection();
            requestToken(null, (resInfo, token) =>
            {
                if (resInfo.IsOk)
                {
                    args.metadata.Add("Authorization", $"Bearer {token}");

                    args.timeout = 0;
                    args.progress = progress;
                    args.numAttemps = numAttemps;
                    args.priority = priority;
                    // Only a successful download reports download_path; a failure passes null.
                    Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
                    {
                        doAnswer(dresInfo, dresInfo.IsOk ? download_path : null, false);
                    });
                }
                else
                {
                    doAnswer(resInfo, null, false);
                }
            });
        }

        static public void RequestFileDownload(ralveto.Project project, string file_id, string version_id, Action<ralveto.Project, ResultInfo, string, string, VersionInfo, FileExt> answer,
            FileDownloadSrc src = FileDownloadSrc.CDE, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            // Forwards to the overload that takes a project_id. It passes (string)null so the call
            // binds to that signature, and -1 as the last argument.
            RequestFileDownload(project, (string)null, file_id, version_id, answer, src, answerToMainThread, timeout, progress, numAttemps, priority, -1);
        }
    }
}
