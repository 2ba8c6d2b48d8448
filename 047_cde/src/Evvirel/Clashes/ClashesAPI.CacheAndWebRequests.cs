/*
 * Keeps the local SQLite cache of clash tests in step with the server and builds the batched web
 * requests that sync them. The Cache part clones a revision into a new editable local copy, resets
 * a local revision to its cloud state, opens and closes the per-project database, and declares the
 * table row classes and parameter ids. The WebApi part turns the callback-based Web.RequestTry
 * into tasks and builds two request patterns on it. Paged listings fetch page 0 first to learn
 * total and limit, then fetch the other pages concurrently; id lists are split into chunks of 32.
 * Concurrent calls share a per-call SemaphoreSlim that lets five run at once, and merged results
 * keep the first error they meet.
 */
using amazon.lib;
using ralveto;
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Threading.Tasks;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Web = amazon.lib.Web;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI : SingletonFT<ClashesAPI>
    {
        private partial class Cache
        {
            /// <summary>
            /// Builds an editable copy of a revision with new GUIDs for the revision, its
            /// customization and its result, and inserts all three rows. The result and
            /// customization are inserted before the revision body, because the revision stores
            /// their GUIDs and db_ids. The returned revision is fully linked, and its parts have
            /// their start state recorded.
            /// </summary>
            public ClashesTestRevision CloneForEdit(ClashesTestRevision origin)
            {
                // The result starts as a new empty body with only a fresh GUID. It does not take
                // the origin's result body, so only the result file is carried over.
                var resultBody = new SClashesTestResult
                {
                    GUID = Guid.NewGuid(),
                };
                // The file location is derived from the new GUID, so the copy gets its own file
                // and does not share the origin's file.
                resultBody.FileLocation.MakeNew(resultBody.GUID);
                // Insert takes the body by ref. Its db_id is read later for result_db_id, so this
                // call must come before that line.
                Insert(ref resultBody);
                var result = new ClashesTestResult(resultBody);

                {
                    // The origin's result file is copied to the new location only if it exists. If
                    // there is no file, the clone's result has no file either, and no error is
                    // raised.
                    var temp2 = origin.result.body.FileLocation.FullLocalPath(project);
                    var temp1 = resultBody.FileLocation.FullLocalPath(project);
                    if (File.Exists(temp2))
                        File.Copy(temp2, temp1, true);
                }

                // The customization keeps the origin's content but gets a new GUID and is made
                // writable. This lets a read-only origin customization be edited in the clone.
                var customBody = origin.customization.body;
                customBody.GUID = Guid.NewGuid();
                customBody.IsRO = false;
                Insert(ref customBody);
                var custom = new ClashesTestCustomization(customBody);

                var body = origin.body;
                // db_id is reset so the inserted revision row does not carry the origin's id.
                body.db_id = 0;
                body.GUID = Guid.NewGuid();
                // These four links point the new revision at the customization and result rows
                // inserted above.
                body.Customization_GUID = customBody.GUID;
                body.Result_GUID = resultBody.GUID;
                body.custom_db_id = customBody.db_id;
                body.result_db_id = resultBody.db_id;
                // Marks the body as locally created before it is stored.
                body.FillLocalCreated();
                Insert(ref body);

                var revision = new ClashesTestRevision(body);
                revision.setResult(result);
                revision.setCustomization(custom);
                // The start state is set only after setResult and setCustomization, so the
                // revision it records is already fully wired.
                custom.setRevisionStartState(revision);
                result.setRevisionStartState(revision);

                return revision;
            }

            /// <summary>
            /// Throws away local edits by rebuilding the revision from the cloud body while keeping
            /// every identity field of the local row. The later Update therefore overwrites the
            /// existing local rows and does not create new ones. The changes out-parameter reports
            /// which parts differed: Customization, Result and Stats, combined as flags.
            /// </summary>
            public ClashesTestRevision ClearLocalChanges(ClashesTest origin, out ChangedField changes)
            {
                // The content comes from the cloud revision. The next six lines copy back the
                // local db_id, GUID, and customization and result ids and GUIDs.
                var clear = origin.cloud_revision.body;
                clear.db_id = origin.local_revision.internal_body.db_id;
                clear.GUID = origin.local_revision.internal_body.GUID;
                clear.custom_db_id = origin.local_revision.internal_body.custom_db_id;
                clear.Customization_GUID = origin.local_revision.internal_body.Customization_GUID;
                clear.result_db_id = origin.local_revision.internal_body.result_db_id;
                clear.Result_GUID = origin.local_revision.internal_body.Result_GUID;
                var revision = new ClashesTestRevision(clear);

                changes = ChangedField.None;

                // The cloud customization is written over the local customization row only when
                // the two states differ. Otherwise the local customization object is reused
                // unchanged.
                if (origin.local_revision.CustomizationState != origin.cloud_revision.CustomizationState)
                {
                    var temp1 = origin.cloud_revision.customization.body;
                    temp1.db_id = origin.local_revision.customization.internal_body.db_id;
                    temp1.GUID = origin.local_revision.customization.internal_body.GUID;
                    // IsRO is cleared after this Update, so the write does not include that
                    // change. Only the in-memory customization built on the next lines gets it.
                    Update(ref temp1);
                    temp1.IsRO = false;
                    var custom = new ClashesTestCustomization(temp1);

                    revision.setCustomization(custom);
                    changes |= ChangedField.Customization;
                }
                else
                {
                    revision.setCustomization(origin.local_revision.customization);
                }

                // When the results differ, only the file is replaced. The result body stays the
                // local one, so its GUID and file location keep pointing at the local row.
                if (origin.local_revision.ResultState != origin.cloud_revision.ResultState)
                {
                    var cloudFile = origin.cloud_revision.result.body.FileLocation.FullLocalPath(project);
                    var localFile = origin.local_revision.result.body.FileLocation.FullLocalPath(project);
                    // The local file is deleted first. If the cloud file is missing, the local
                    // result is left with no file at all, not with the old local data.
                    if (File.Exists(localFile))
                        File.Delete(localFile);
                    if (File.Exists(cloudFile))
                        File.Copy(cloudFile, localFile, true);

                    var result = new ClashesTestResult(origin.local_revision.result.body);
                    revision.setResult(result);
                    changes |= ChangedField.Result;
                }
                else
                {
                    revision.setResult(origin.local_revision.result);
                }

                // A difference in Stat only sets the flag. Stats are not stored separately, so
                // they are refreshed by the revision body update below.
                if (origin.local_revision.Stat != origin.cloud_revision.Stat)
                    changes |= ChangedField.Stats;

                // The revision row is written only if something differed, so calling this on an
                // unchanged test does not touch the database.
                if (changes != ChangedField.None)
                    Update(ref revision.internal_body);
                return revision;
            }

            /// <summary>
            /// Binds the cache to a project's database. Any previous project is closed first, so at
            /// most one database is open per cache.
            /// </summary>
            public ResultInfo OpenProject(Project project)
            {
                CloseProject();

                // The read-only flag is set before the open is attempted, so it changes even when
                // opening fails.
                IsRO = LoadedProject.AllChangeOperationsDisabled();

                // On failure, project stays null after the CloseProject call above, and the error
                // is returned as is.
                var resInfo = OpenDB(project.GetProjectReference(), out sqlc);
                if (!resInfo.IsOk)
                    return resInfo;

                this.project = project;

                return ResultInfo.Ok;
            }

            public void CloseProject()
            {
                // The project reference is cleared before the database is closed.
                project = null;
                CloseDB();
            }

            /// <summary>
            /// ParamAsInt, ParamAsString and ParamAsBlob all map to the same Param table. A
            /// parameter's value can be read or written as int, string or bytes, depending on which
            /// class is used for its id.
            /// </summary>
            [SQLite.Table("Param")]
            public class ParamAsInt
            {
                [SQLite.PrimaryKey]
                public int id { get; set; }

                public int value { get; set; }
            }

            [SQLite.Table("Param")]
            public class ParamAsString
            {
                [SQLite.PrimaryKey]
                public int id { get; set; }

                public string value { get; set; }
            }

            [SQLite.Table("Param")]
            public class ParamAsBlob
            {
                [SQLite.PrimaryKey]
                public int id { get; set; }

                public byte[] value { get; set; }
            }

            /// <summary>
            /// One row per test, holding the ids of its cloud revision and its local revision plus
            /// the test body stored as bytes.
            /// </summary>
            [SQLite.Table("ClashesTest")]
            public class dbClashesTest
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement]
                public long id { get; set; }
                public long cloud_rev_id { get; set; }
                public long local_rev_id { get; set; }

                public byte[] body { get; set; }
            }

            /// <summary>
            /// Revision rows refer to their customization and result rows by id; the revision
            /// itself is stored as bytes.
            /// </summary>
            [SQLite.Table("ClashesTestRevision")]
            public class dbClashesTestRevision
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement]
                public long id { get; set; }
                public long custom_id { get; set; }
                public long result_id { get; set; }

                public byte[] body { get; set; }
            }

            [SQLite.Table("ClashesTestCustomization")]
            public class dbClashesTestCustomization
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement]
                public long id { get; set; }

                public byte[] body { get; set; }
            }

            [SQLite.Table("ClashesTestResult")]
            public class dbClashesTestResult
            {
                [SQLite.PrimaryKey, SQLite.AutoIncrement]
                public long id { get; set; }

                public byte[] body { get; set; }
            }

            /// <summary>
            /// Ids for rows in the Param table. Members without a value follow on, so StampSync is
            /// 2 and UserEmailSync is 3.
            /// </summary>
            public enum ParamType
            {
                ClashesFormat = 1,
                StampSync,
                UserEmailSync,

                SIZE = 0x20
            }
        }


        private partial class WebApi
        {
            /// <summary>
            /// Turns the callback-based Web.RequestTry into a task that completes with the
            /// callback's result and data. The task itself never faults. Errors arrive as a
            /// ResultInfo, so callers must check IsOk.
            /// </summary>
            Task<(ResultInfo, LitJson.JsonData)> RequestTryAsync(CancellationToken cancellationToken, Web.Methods method, params string[] prms)
            {
                var request_tcs = new TaskCompletionSource<(ResultInfo, LitJson.JsonData)>();

                ProgressAsync progressCancel = new ProgressAsync(null, true);
                // Cancelling the token asks the request's progress object to cancel. It does not
                // complete the task, which still waits for the callback.
                var registered = cancellationToken.Register(() =>
                    {
                        progressCancel.CancelRequest();
                    });

                var args = new Web.SendRequestAsyncArgs(true)
                {
                    progress = progressCancel
                };

                Web.RequestTry(method, args, (res, data, sync) =>
                    {
                        // The cancellation registration is disposed once the request has answered,
                        // so a later cancel of the same token no longer reaches this request.
                        registered.Dispose();
                        request_tcs.SetResult((res, data));
                    }, prms);

                return request_tcs.Task;
            }

            /// <summary>
            /// Fetches and parses one page of the test list changed since prevStampSync. The shared
            /// semaphore caps concurrent page requests, and it is held only during the network
            /// call. Parsing happens after it is released.
            /// </summary>
            async Task<UpdateTestsResult> UpdatePageTestsAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit, string prevStampSync, int page)
            {
                // The error status is a default. It is overwritten by the request's result.
                var result = new UpdateTestsResult
                {
                    resInfo = new ResultInfo(Result.ERROR, null, null),
                    Items = new List<UpdateTestItemResult>(),
                };

                await semaphoreLimit.WaitAsync();

                (ResultInfo resInfo, LitJson.JsonData data) =
                    await RequestTryAsync(cancellationToken, Web.Methods.clashTestList,
                    Web.PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "synchronized", prevStampSync ?? "",
                    "page", page.ToString());

                semaphoreLimit.Release();

                result.resInfo = resInfo;

                // Parsing happens only when the request succeeded. Otherwise data is not read, and
                // the request error is returned with an empty Items list.
                if (resInfo.IsOk)
                {
                    try
                    {
                        result.limit = data["limit"].GetInt();
                        result.total = data["total"].GetInt();
                        result.page = data["page"].GetInt();
                        result.LastStampSync = data["synchronized"].GetString();
                        var test_jsons = data["entities"];
                        // A missing entities field gives an empty page without an error.
                        if (test_jsons != null)
                        {
                            int count = test_jsons.Count;
                            for (int i = 0; i < count; i++)
                            {
                                var test_json = test_jsons[i];
                                var testResult = new UpdateTestItemResult
                                {
                                    RevisionGUID = Utils.fromJson(test_json["latestRevisionUuid"]),
                                    IsRemoved = test_json["isRemoved"].GetInt() != 0,
                                    Test = new SClashesTest()
                                };
                                SClashesTestExtensions.FromJson(ref testResult.Test, test_json);
                                result.Items.Add(testResult);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        // A parse failure turns the result into ERROR_DATA. Items already added
                        // before the exception stay in the list.
                        result.resInfo = new ResultInfo(Result.ERROR_DATA, ex.Message, ex);
                    }
                }

                return result;
            }


            /// <summary>
            /// Collects every test changed since prevStampSync across all pages. Page 0 is fetched
            /// alone to learn total and limit, then the remaining pages run concurrently, at most
            /// five at a time. If page 0 fails, its error is returned with no items.
            /// </summary>
            public async Task<UpdateTestsResult> UpdateTestsAsync(CancellationToken cancellationToken, string prevStampSync)
            {
                var semaphoreLimit = new SemaphoreSlim(5, 5);

                var mainResult = new UpdateTestsResult
                {
                    resInfo = ResultInfo.Ok,
                    Items = new List<UpdateTestItemResult>(),
                };

                var result = await UpdatePageTestsAsync(cancellationToken, semaphoreLimit, prevStampSync, 0);
                if (!result.resInfo.IsOk)
                {
                    mainResult.resInfo = result.resInfo;
                    return mainResult;
                }
                else
                {
                    // Page 0's result becomes the main result, so its Items list, limit, total and
                    // LastStampSync are the ones returned. Later pages only append items.
                    mainResult = result;
                }

                // For example, total 250 and limit 100 give 250/100 + 1 = 3 pages, numbered 0 to
                // 2.
                int page_count = mainResult.total / mainResult.limit + 1;

                if (page_count > 1)
                {
                    int count = page_count;
                    var resTasks = new List<Task<UpdateTestsResult>>();
                    for (int i = 1; i < count; i++)
                    {
                        resTasks.Add(UpdatePageTestsAsync(cancellationToken, semaphoreLimit, prevStampSync, i));
                    }

                    // Task.WhenAll returns results in request order, so items are appended in page
                    // order. A failed page adds no items, and only the first failure is kept as
                    // the status. Items from later successful pages are still merged.
                    var results = await Task.WhenAll(resTasks);
                    foreach (var testsRes in results)
                    {
                        var resInfo = testsRes.resInfo;
                        if (resInfo.IsOk)
                        {
                            mainResult.Items.AddRange(testsRes.Items);
                        }
                        else
                        {
                            if (mainResult.resInfo.IsOk)
                            {
                                mainResult.resInfo = testsRes.resInfo;
                            }
                        }
                    }
                }

                return mainResult;
            }

            /// <summary>
            /// Requests revisions in chunks of 32 items, sending all chunks concurrently under a
            /// limit of five. Merged results are in chunk order. The first failing chunk's status
            /// is kept while the items of successful chunks are still returned.
            /// </summary>
            public async Task<RequestRevisionsResult> RequestRevisionsAsync(CancellationToken cancellationToken, List<RequestRevisionItemArg> items)
            {
                var semaphoreLimit = new SemaphoreSlim(5, 5);

                var mainResult = new RequestRevisionsResult
                {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestRevisionItemResult>(),
                };

                int count = items.Count;
                // The chunk count is rounded up. For example, 70 items give 2 full chunks plus one
                // of 6, so 3 chunks. An empty list gives no chunks and an Ok result with no items.
                int pages = count / 32;
                if (count % 32 > 0)
                    pages++;

                var resTasks = new List<Task<RequestRevisionsResult>>();

                int i = 0;
                for (int page = 0; page < pages; page++)
                {
                    var values = new List<RequestRevisionItemArg>();
                    for (int page_values = 0; page_values < 32 && i < count; page_values++, i++)
                    {
                        values.Add(items[i]);
                    }
                    // This overload takes the chunk and the shared semaphore and sends one request
                    // per chunk.
                    resTasks.Add(RequestRevisionsAsync(cancellationToken, values, semaphoreLimit));
                }

                {
                    var results = await Task.WhenAll(resTasks);
                    foreach (var revisionsRes in results)
                    {
                        var resInfo = revisionsRes.resInfo;
                        if (resInfo.IsOk)
                        {
                            mainResult.Items.AddRange(revisionsRes.Items);
                        }
                        else
                        {
                            if (mainResult.resInfo.IsOk)
                            {
                                mainResult.resInfo = revisionsRes.resInfo;
                            }
                        }
                    }
                }

                return mainResult;
            }

            /// <summary>
            /// Fetches customizations with the same 32-item chunking, five-at-a-time concurrency
            /// and first-error merge as RequestRevisionsAsync.
            /// </summary>
            public async Task<RequestCustomizationResult> RequestCustomizationAsync(CancellationToken cancellationToken, List<RequestCustomizationItemArg> items)
            {
                var semaphoreLimit = new SemaphoreSlim(5, 5);

                var mainResult = new RequestCustomizationResult
                {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestCustomizationItemResult>(),
                };

                int count = items.Count;
                int pages = count / 32;
                if (count % 32 > 0)
                    pages++;

                var resTasks = new List<Task<RequestCustomizationResult>>();

                int i = 0;
                for (int page = 0; page < pages; page++)
                {
                    var values = new List<RequestCustomizationItemArg>();
                    for (int page_values = 0; page_values < 32 && i < count; page_values++, i++)
                    {
                        values.Add(items[i]);
                    }
                    resTasks.Add(RequestCustomizationAsync(cancellationToken, values, semaphoreLimit));
                }

                {
                    var results = await Task.WhenAll(resTasks);
                    foreach (var revisionsRes in results)
                    {
                        var resInfo = revisionsRes.resInfo;
                        if (resInfo.IsOk)
                        {
                            mainResult.Items.AddRange(revisionsRes.Items);
                        }
                        else
                        {
                            if (mainResult.resInfo.IsOk)
                            {
                                mainResult.resInfo = revisionsRes.resInfo;
                            }
                        }
                    }
                }

                return mainResult;
            }

            /// <summary>
            /// Fetches results with the same chunking and merge as the methods above. The per-chunk
            /// overload here is RequestResult, which takes the semaphore before the token.
            /// </summary>
            public async Task<RequestResultResult> RequestResultAsync(CancellationToken cancellationToken, List<RequestResultItemArg> items)
            {
                var semaphoreLimit = new SemaphoreSlim(5, 5);

                var mainResult = new RequestResultResult
                {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestResultItemResult>(),
                };

                int count = items.Count;
                int pages = count / 32;
                if (count % 32 > 0)
                    pages++;

                var resTasks = new List<Task<RequestResultResult>>();

                int i = 0;
                for (int page = 0; page < pages; page++)
                {
                    var values = new List<RequestResultItemArg>();
                    for (int page_values = 0; page_values < 32 && i < count; page_values++, i++)
                    {
                        values.Add(items[i]);
                    }
                    resTasks.Add(RequestResult(values, semaphoreLimit, cancellationToken));
                }

                {
                    var results = await Task.WhenAll(resTasks);
                    foreach (var revisionsRes in results)
                    {
                        var resInfo = revisionsRes.resInfo;
                        if (resInfo.IsOk)
                        {
                            mainResult.Items.AddRange(revisionsRes.Items);
                        }
                        else
                        {
                            if (mainResult.resInfo.IsOk)
                            {
                                mainResult.resInfo = revisionsRes.resInfo;
                            }
                        }
                    }
                }

                return mainResult;
            }

            /// <summary>
            /// Locks tests in chunks of 32 GUIDs, sent one after another. It stops at the first
            /// failed chunk and returns that status. Chunks sent before the failure are not
            /// unlocked again.
            /// </summary>
            public async Task<ResultInfo> RequestLockAsync(CancellationToken cancellationToken, List<Guid> testGUIDs)
            {
                var value_count = testGUIDs.Count;
                int pages = value_count / 32;
                // pages is one above the number of full chunks. The loop also stops once all GUIDs
                // are used, so 64 GUIDs send just 2 requests, and an empty list sends none and
                // returns Ok.
                pages++;

                int i = 0;
                var resInfo = ResultInfo.Ok;
                for (int p = 0; p < pages && resInfo.IsOk && i < value_count; p++)
                {
                    // Each chunk is sent as a JSON array of GUID strings in the entities
                    // parameter.
                    var values = new LitJson.JsonWriter();
                    values.WriteArrayStart();
                    for (int page_values = 0; page_values < 32 && i < value_count; page_values++, i++)
                    {
                        values.Write(testGUIDs[i].ToString());
                    }
                    values.WriteArrayEnd();
                    var values_str = values.ToString();

                    (resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.clashTestLock,
                            Web.PROJECT_UUID_TAG, Instance.project.Params.uuid,
                            "version", "2",
                            "entities", values_str);
                }

                return resInfo;
            }

            /// <summary>
            /// Unlocks tests with the same sequential 32-GUID chunking and stop-on-first-error rule
            /// as RequestLockAsync. force is sent as "1" or "0".
            /// </summary>
            public async Task<ResultInfo> RequestUnLockAsync(CancellationToken cancellationToken, bool force, List<Guid> testGUIDs)
            {
                var value_count = testGUIDs.Count;
                int pages = value_count / 32;
                pages++;

                int i = 0;
                var resInfo = ResultInfo.Ok;
                for (int p = 0; p < pages && resInfo.IsOk && i < value_count; p++)
                {
                    var values = new LitJson.JsonWriter();
                    values.WriteArrayStart();
                    for (int page_values = 0; page_values < 32 && i < value_count; page_values++, i++)
                    {
                        values.Write(testGUIDs[i].ToString());
                    }
                    values.WriteArrayEnd();
                    var values_str = values.ToString();

                    (resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.clashTestUnlock,
                            Web.PROJECT_UUID_TAG, Instance.project.Params.uuid,
                            "force", force ? "1" : "0",
                            "entities", values_str);
                }

                return resInfo;
            }

            /// <summary>
            /// Fetches and parses one page of removed tests. Each entity carries its test and a
            /// nested revision object. The semaphore is held only during the network call.
            /// </summary>
            async Task<RequestRemovedTestsResult> RequestPageRemovedTestsAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit, int page)
            {
                var result = new RequestRemovedTestsResult
                {
                    resInfo = new ResultInfo(Result.ERROR, null, null),
                    Items = new List<RequestRemovedTestItemResult>(),
                };

                await semaphoreLimit.WaitAsync();

                (ResultInfo resInfo, LitJson.JsonData data) =
                    await RequestTryAsync(cancellationToken, Web.Methods.clashTestRemoved,
                    Web.PROJECT_UUID_TAG, Instance.project.Params.uuid,
                    "page", page.ToString());

                semaphoreLimit.Release();

                result.resInfo = resInfo;

                if (resInfo.IsOk)
                {
                    try
                    {
                        result.limit = data["limit"].GetInt();
                        result.total = data["total"].GetInt();
                        result.page = data["page"].GetInt();
                        var test_jsons = data["entities"];
                        if (test_jsons != null)
                        {
                            int count = test_jsons.Count;
                            for (int i = 0; i < count; i++)
                            {
                                var test_json = test_jsons[i];
                                var item = new RequestRemovedTestItemResult
                                {
                                    Test = new SClashesTest(),
                                    Revision = new SClashesTestRevision(),
                                };
                                SClashesTestExtensions.FromJson(ref item.Test, test_json);
                                SClashesTestRevisionExtensions.FromJson(ref item.Revision, test_json["revision"]);
                                // The revision is tied to its test through the test's GUID, which
                                // is read from the parent entity.
                                item.Revision.Test_GUID = item.Test.GUID;

                                result.Items.Add(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        // A parse failure becomes ERROR_DATA. Items parsed before the exception
                        // are kept.
                        result.resInfo = new ResultInfo(Result.ERROR_DATA, ex.Message, ex);
                    }
                }

                return result;
            }


            /// <summary>
            /// Collects every removed test across all pages. Page 0 is fetched first to learn total
            /// and limit, and the other pages run concurrently, at most five at a time. The merge
            /// keeps the first error and the items of successful pages.
            /// </summary>
            public async Task<RequestRemovedTestsResult> RequestRemovedTestsAsync(CancellationToken cancellationToken)
            {
                var semaphoreLimit = new SemaphoreSlim(5, 5);

                // This error default is replaced by page 0's result on both paths below.
                var mainResult = new RequestRemovedTestsResult
                {
                    resInfo = new ResultInfo(Result.ERROR, null, null),
                    Items = new List<RequestRemovedTestItemResult>(),
                };

                var result = await RequestPageRemovedTestsAsync(cancellationToken, semaphoreLimit, 0);
                if (!result.resInfo.IsOk)
                {
                    mainResult.resInfo = result.resInfo;
                    return mainResult;
                }
                else
                {
                    mainResult = result;
                }

                // The page count is rounded up. For example, total 250 and limit 100 give 2 and a
                // remainder, so 3 pages; total 200 gives exactly 2.
                int page_count = mainResult.total / mainResult.limit;
                if (mainResult.total % mainResult.limit > 0)
                    page_count++;
                if (page_count > 1)
                {
                    int count = page_count;
                    var resTasks = new List<Task<RequestRemovedTestsResult>>();
                    for (int i = 1; i < count; i++)
                    {
                        resTasks.Add(RequestPageRemovedTestsAsync(cancellationToken, semaphoreLimit, i));
                    }

                    // Results come back in page order. A failed page adds nothing, and only the
                    // first failure sets the status.
                    var results = await Task.WhenAll(resTasks);
                    foreach (var testsRes in results)
                    {
                        var resInfo = testsRes.resInfo;
                        if (resInfo.IsOk)
                        {
                            mainResult.Items.AddRange(testsRes.Items);
                        }
                        else
                        {
                            if (mainResult.resInfo.IsOk)
                            {
                                mainResult.resInfo = testsRes.resInfo;
                            }
                        }
                    }
                }

                return mainResult;
            }
        }
    }
}
