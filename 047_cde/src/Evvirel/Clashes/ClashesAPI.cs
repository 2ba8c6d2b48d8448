/*
 * Keeps a local cache of clash tests in step with a web service and pushes local edits back to it.
 * doUpdateAsync reads the last sync stamp from the cache and asks the server for changed tests. It
 * then fetches only the revisions, customizations and results whose GUIDs differ from those held
 * in mapClashesTests, and merges everything in one committed cache transaction, posting added and
 * removed notifications. Commit, archive, unarchive, lock, unlock and the header edits each send
 * one request and, unless told not to, run doUpdateAsync again to pull back the server's state.
 * doRestoreAsync replaces the local editable revision of chosen tests with a copy of a given cloud
 * revision. opUpdate runs at most one background update at a time, using UpdateCancellation as its
 * busy marker and semaphoreWeb as a gate, and hands the result to endUpdate on the main thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LitJson;
using SQLite;
using FTS;
using amazon.lib;
using aux;
using vim;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        #region APIclashes
        bool currentTestChanged = false;
        /// <summary>
        /// Acts only when existTest is the test now open; any other test, or a null on either side,
        /// leaves everything as it is. The optional flush writes the current result's pending
        /// changes before CloseTest runs, and postCurrentTestChanged then reports that no test is
        /// open.
        /// </summary>
        void tryCloseCurrentTest(ClashesTest existTest, bool isFlushChanges = false)
        {
            if (existTest != null && currentTest != null && currentTest == existTest)
            {
                // A read-only result is never flushed, even when isFlushChanges is true.
                if (isFlushChanges && currentResult != null && !currentResult.IsRO)
                {
                    currentResult.FlushChanges(true);
                }
                CloseTest();
                postCurrentTestChanged();
            }
        }
        #endregion //APIclashes

        #region constructors
        bool inited = false;
        public const string FileIdend = "RClashTests";
        public const int FileVersionMajor = 1;
        public const int FileVersionMinor = 0;

        static ClashesAPI instance = null;
        const int WAIT_FOR_SCREENSHOT_IN_SEC = 2;
        static EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 0, 0));
        const int screenshotWidth = 1536;
        const int screenshotHeight = 1152;
        public const int MAX_SUPPORTED_VERSION = 2;
        #endregion constructors

        #region doAfterTransaction
        Action doTestsAction = null;
        int actionsSleepCounter = 0;
        #endregion doAfterTransaction
        #region UpdateManager   
        /// <summary>
        /// Non-null from the moment opUpdate schedules an update, and opUpdate treats that as "an
        /// update is already running". beginUpdate passes this same instance on to endUpdate.
        /// </summary>
        CancellationTokenSource UpdateCancellation = null;
        CollectActions UpdateCollectActions;
        /// <summary>
        /// Set when opUpdate is called while an update is in flight. Only the latest caller's
        /// server stamp is kept, because each such call overwrites updateRequeredServerStamp, and
        /// callers other than opNotifier store null.
        /// </summary>
        bool updateRequered = false;
        string updateRequeredServerStamp = null;
        /// <summary>
        /// Used by the commit, archive, lock and header methods for their follow-up refresh. That
        /// refresh is bound to the project or app token rather than to the caller's token.
        /// </summary>
        async Task<ResultInfo> doUpdateAsync()
        {
            return await doUpdateAsync(ProjectHelperShared.ProjectOrAppCancellationToken);
        }
        /// <summary>
        /// Each stage builds its request arguments from the previous response: tests, then
        /// revisions, then customizations and results. The first stage that fails has its
        /// ResultInfo returned. All network calls happen outside any cache transaction, and only
        /// the final commit writes, so a failure at any earlier stage leaves the cache and
        /// mapClashesTests unchanged.
        /// </summary>
        async Task<ResultInfo> doUpdateAsync(CancellationToken cancellationToken) //daemon
        {
            Dictionary<Guid, ClashesTest> updateTests = new Dictionary<Guid, ClashesTest>();
            string stampSync = null;
            string userEmailSync = null;
            var Token = cancellationToken;
            // This read-only pass runs in a transaction that is rolled back, so it only snapshots
            // local state. Without a stored sync stamp in the cache's Param table, stampSync stays
            // null and updateTests stays empty, so the server is asked for a full list.
            var resTransactionCacheGet = cache.try_transaction_rollback((dbc) =>
            {
                userEmailSync = services.AccountController.UserEmail;
                var head_curProject = dbc.Find<Cache.ParamAsString>((int)Cache.ParamType.StampSync);
                if (head_curProject?.value != null)
                {
                    // The tests the cache holds, removed ones included, so a test already known
                    // locally is not fetched again as new.
                    foreach (var test in mapClashesTests.Values)
                    {
                        updateTests.Add(test.GUID, test);
                    }
                    stampSync = head_curProject.value;
                }
                return ResultInfo.Ok;
            }, false);
            if (!resTransactionCacheGet.IsOk)
                return resTransactionCacheGet;

            // A failed request returns here, before anything has been written locally.
            var resultUpdateTests = await web.UpdateTestsAsync(Token, stampSync);
            if (!resultUpdateTests.resInfo.IsOk)
                return resultUpdateTests.resInfo;

            var revisionArg = new List<WebApi.RequestRevisionItemArg>();
            var customsArg = new List<WebApi.RequestCustomizationItemArg>();
            var resultsArg = new List<WebApi.RequestResultItemArg>();

            // Removed entries are skipped in this loop and are handled inside the commit
            // transaction below.
            foreach (var resultUpdateTest in resultUpdateTests.Items)
            {
                if (!resultUpdateTest.IsRemoved)
                {
                    // Every test the server reports is created here from the server's header. A test
                    // already held locally is replaced by it in updateTests, so a changed test gets
                    // its new revision requested like a new one.
                    {
                        var test = new ClashesTest(resultUpdateTest.Test);
                        updateTests[resultUpdateTest.Test.GUID] = test;
                        mapClashesTests.TryGetValue(resultUpdateTest.Test.GUID, out ClashesTest map_test);
                        if (map_test != null)
                        {
                            // the server's header over the cache's row of the test and its revisions
                            test.internal_body.db_id = map_test.internal_body.db_id;
                            test.internal_body.cloud_rev_id = map_test.internal_body.cloud_rev_id;
                            test.internal_body.local_rev_id = map_test.internal_body.local_rev_id;
                        }
                        // For a test not yet in mapClashesTests this is null. A null Guid? never
                        // equals the reported RevisionGUID, so a new test always has its revision
                        // requested.
                        var map_testRevGUID = map_test?.cloud_revision?.GUID;
                        if (map_testRevGUID != resultUpdateTest.RevisionGUID)
                        {
                            {
                                // TestGUID is sent with the request so that each returned revision
                                // can be matched back to its entry in updateTests.
                                revisionArg.Add(new WebApi.RequestRevisionItemArg() { TestGUID = resultUpdateTest.Test.GUID, RevisionGUID = resultUpdateTest.RevisionGUID });
                            }
                        }
                        else
                        {
                            // an unchanged revision: the test keeps what it holds (only its header is new)
                            test.setCloudRevision(map_test.cloud_revision);
                            test.setLocalRevision(map_test.local_revision);
                        }
                    }
                }
            }

            if (revisionArg.Count > 0)
            {
                var resultRequestRevisions = await web.RequestRevisionsAsync(Token, revisionArg);
                if (!resultRequestRevisions.resInfo.IsOk)
                {
                    return resultRequestRevisions.resInfo;
                }
                foreach (var test_revision in resultRequestRevisions.Items)
                {
                    // A returned revision whose test is not in updateTests is ignored.
                    if (updateTests.TryGetValue(test_revision.TestGUID, out ClashesTest upd_test))
                    {
                        ClashesTestRevision revision = new ClashesTestRevision(test_revision.Revision);
                        upd_test.setCloudRevision(revision);
                        ClashesTestCustomization cur_custom = null;
                        ClashesTestResult cur_result = null;
                        // The parts are taken from mapClashesTests, the objects as they were
                        // before this update. The entry in updateTests is the freshly built test,
                        // whose new revision has no parts yet.
                        if (mapClashesTests.TryGetValue(upd_test.GUID, out ClashesTest cur_test))
                        {
                            cur_custom = cur_test.cloud_revision?.customization;
                            cur_result = cur_test.cloud_revision?.result;
                        }
                        // parts the test already holds are not downloaded again: the new revision takes them over
                        if (cur_custom != null && cur_custom.GUID == test_revision.Revision.Customization_GUID)
                            revision.setCustomization(cur_custom);
                        if (cur_result != null && cur_result.GUID == test_revision.Revision.Result_GUID)
                            revision.setResult(cur_result);
                        var cur_customGUID = cur_custom?.GUID;
                        // A part is requested only when its GUID differs from the held one and is
                        // not Guid.Empty. For example, with no held customization, cur_customGUID
                        // is null, which never equals a non-empty Customization_GUID, so the part
                        // is requested. A Guid.Empty part is never requested and stays null.
                        if (cur_customGUID != test_revision.Revision.Customization_GUID && test_revision.Revision.Customization_GUID != Guid.Empty)
                        {
                            {
                                customsArg.Add(new WebApi.RequestCustomizationItemArg() { TestGUID = upd_test.GUID, RevisionGUID = test_revision.Revision.GUID, CustomizationGUID = test_revision.Revision.Customization_GUID });
                            }
                        }
                        var cur_resultGUID = cur_result?.GUID;
                        if (cur_resultGUID != test_revision.Revision.Result_GUID && test_revision.Revision.Result_GUID != Guid.Empty)
                        {
                            {
                                resultsArg.Add(new WebApi.RequestResultItemArg() { TestGUID = upd_test.GUID, RevisionGUID = test_revision.Revision.GUID, ResultGUID = test_revision.Revision.Result_GUID });
                            }
                        }
                    }
                }
            }

            // Every test named in customsArg had its cloud revision set in the revision stage
            // above. The downloaded customization is therefore attached to that new revision.
            if (customsArg.Count > 0)
            {
                var resultRequestCustomizations = await web.RequestCustomizationAsync(Token, customsArg);
                if (!resultRequestCustomizations.resInfo.IsOk)
                {
                    return resultRequestCustomizations.resInfo;
                }
                foreach (var test_custom in resultRequestCustomizations.Items)
                {
                    if (updateTests.TryGetValue(test_custom.TestGUID, out ClashesTest upd_test))
                    {
                        upd_test.cloud_revision.setCustomization(new ClashesTestCustomization(test_custom.Customization));
                    }
                }
            }

            // Results are handled the same way as customizations: each is matched by TestGUID and
            // attached to the new cloud revision.
            if (resultsArg.Count > 0)
            {
                var resultRequestResults = await web.RequestResultAsync(Token, resultsArg);
                if (!resultRequestResults.resInfo.IsOk)
                {
                    return resultRequestResults.resInfo;
                }
                foreach (var test_result in resultRequestResults.Items)
                {
                    if (updateTests.TryGetValue(test_result.TestGUID, out ClashesTest upd_test))
                    {
                        upd_test.cloud_revision.setResult(new ClashesTestResult(test_result.Result));
                    }
                }
            }

            var changed = new Dictionary<ClashesTest, ChangedField>();
            // The removals run before the merges. A test that the response lists as removed but
            // also reports as live stays, because updateTests already holds it.
            var resTransactionCacheSet = cache.try_transaction_commit((dbc) =>
            {
                foreach (var resultUpdateTest in resultUpdateTests.Items)
                {
                    if (resultUpdateTest.IsRemoved)
                    {
                        if (!updateTests.ContainsKey(resultUpdateTest.Test.GUID))
                        {
                            if (mapClashesTests.TryGetValue(resultUpdateTest.Test.GUID, out ClashesTest map_test))
                            {
                                removeClashTest(map_test.GUID);
                                postRemovedTest(map_test);
                            }
                        }
                    }
                }
                foreach (var update_test in updateTests)
                {
                    ClashesTest upd_test = update_test.Value;
                    // locked by this user with nothing local yet: an editable copy of its cloud revision to work on,
                    // as a restore leaves one
                    if (upd_test.IsLockedByMe && upd_test.local_revision == null && upd_test.cloud_revision?.result != null)
                        upd_test.setLocalRevision(cache.CloneForEdit(upd_test.cloud_revision));
                    // An existing test keeps its object in mapClashesTests. Its body and cloud
                    // revision are replaced in place, so anything holding that object sees the new
                    // data.
                    if (mapClashesTests.TryGetValue(upd_test.GUID, out ClashesTest map_test))
                    {
                        map_test.setBody(upd_test.body);
                        map_test.setCloudRevision(upd_test.cloud_revision);
                        // A different local revision object is installed and given its start
                        // state. When the same object is kept, the else branch sets the start
                        // state only while its customization is not yet linked to a revision.
                        if (map_test.local_revision != upd_test.local_revision)
                        {
                            map_test.setLocalRevision(upd_test.local_revision);
                            if (map_test.local_revision != null)
                            {
                                map_test.local_revision.customization.setRevisionStartState(map_test.local_revision);
                                map_test.local_revision.result.setRevisionStartState(map_test.local_revision);
                            }
                        }
                        else if (map_test.local_revision != null && map_test.local_revision.customization.revision == null)
                        {
                            map_test.local_revision.customization.setRevisionStartState(map_test.local_revision);
                            map_test.local_revision.result.setRevisionStartState(map_test.local_revision);
                        }
                    }
                    else
                    {
                        // A new test is added only when its cloud revision carries both a
                        // customization and a result. Otherwise the problem is logged and the test
                        // is left out of mapClashesTests.
                        if (upd_test.cloud_revision?.customization != null)
                        {
                            if (upd_test.cloud_revision?.result != null)
                            {
                                if (upd_test.local_revision != null)
                                {
                                    upd_test.local_revision.customization.setRevisionStartState(upd_test.local_revision);
                                    upd_test.local_revision.result.setRevisionStartState(upd_test.local_revision);
                                }
                                addClashTest(upd_test);
                                postAddedTest(upd_test);
                            }
                            else
                            {
                                Log.Write("Not have cloud_revision.result error!");
                            }
                        }
                        else
                        {
                            Log.Write("Not have cloud_revision.customization error!");
                        }
                    }
                }

                foreach (var changetest in changed)
                {
                    postChangedTest(changetest.Key, changetest.Value);
                }
                // checkVisible runs once, after all removals and merges.
                checkVisible();

                return ResultInfo.Ok;
            }, false);
            // This is reached only after the transaction has committed. The removal and merge
            // steps run again here, with the re-link branch also skipping read-only customizations
            // and with no log for incomplete new tests.
            if (resTransactionCacheSet.IsOk)
            {
                foreach (var v in resultUpdateTests.Items)
                {
                    if (v.IsRemoved)
                    {
                        if (!updateTests.ContainsKey(v.Test.GUID))
                        {
                            if (mapClashesTests.TryGetValue(v.Test.GUID, out ClashesTest map_test))
                            {
                                removeClashTest(map_test.GUID);
                                postRemovedTest(map_test);
                            }
                        }
                    }
                }
                foreach(var update_test in updateTests)
                {
                    var upd_test = update_test.Value;
                    if (mapClashesTests.TryGetValue(upd_test.GUID, out var map_test))
                    {
                        map_test.setBody(upd_test.body);
                        map_test.setCloudRevision(upd_test.cloud_revision);
                        if (map_test.local_revision != upd_test.local_revision)
                        {
                            map_test.setLocalRevision(upd_test.local_revision);
                            if (map_test.local_revision != null)
                            {
                                map_test.local_revision.customization.setRevisionStartState(map_test.local_revision);
                                map_test.local_revision.result.setRevisionStartState(map_test.local_revision);
                            }
                        }
                        else if (map_test.local_revision != null && map_test.local_revision.customization.revision == null && !map_test.local_revision.customization.IsRO)
                        {
                            map_test.local_revision.customization.setRevisionStartState(map_test.local_revision);
                            map_test.local_revision.result.setRevisionStartState(map_test.local_revision);
                        }
                    }
                    else
                    {
                        if (upd_test.cloud_revision?.customization != null)
                        {
                            if (upd_test.cloud_revision?.result != null)
                            {
                                if (upd_test.local_revision != null)
                                {
                                    upd_test.local_revision.customization.setRevisionStartState(upd_test.local_revision);
                                    upd_test.local_revision.result.setRevisionStartState(upd_test.local_revision);
                                }
                                addClashTest(upd_test);
                                postAddedTest(upd_test);
                            }
                        }
                    }
                }
                foreach (var changetest in changed)
                {
                    postChangedTest(changetest.Key, changetest.Value);
                }
                checkVisible();
            }
            // The caller receives the commit transaction's outcome.
            return resTransactionCacheSet;
        }

        /// <summary>
        /// Brings each given test back to the cloud revision it carries. A new test object is built
        /// with the current body and a revision copied from that revision's body. Parts whose GUIDs
        /// differ from the current cloud revision are downloaded, and the result payloads are
        /// fetched concurrently. The old local revision is then deleted and replaced by an editable
        /// clone. Network failures return before the cache is touched.
        /// </summary>
        private async Task<ResultInfo> doRestoreAsync(CancellationTokenSource cancellation, List<ClashesTest> tests)
        {
            var Token = cancellation.Token;
            var updateTests = new Dictionary<Guid, ClashesTest>(tests.Count);
            {
                var customsArg = new List<WebApi.RequestCustomizationItemArg>();
                var resultsArg = new List<WebApi.RequestResultItemArg>();

                foreach (var test in tests)
                {
                    // If the list holds a test more than once, only its first occurrence counts. A
                    // test missing from mapClashesTests is skipped.
                    if (!updateTests.ContainsKey(test.GUID))
                    {
                        if (mapClashesTests.TryGetValue(test.GUID, out ClashesTest map_test))
                        {
                            var new_test = new ClashesTest(map_test.body);
                            // The revision the test is restored to comes from the passed test's
                            // cloud revision, not from mapClashesTests.
                            var rev = new ClashesTestRevision(test.cloud_revision.body);
                            new_test.setCloudRevision(rev);
                            var cur_custom = map_test.cloud_revision.customization;
                            var cur_result = map_test.cloud_revision.result;
                            // A part whose GUID matches the current cloud revision is not fetched.
                            // The transaction below fills it in from the old cloud revision
                            // instead.
                            if (cur_custom.GUID != rev.internal_body.Customization_GUID)
                            {
                                customsArg.Add(new WebApi.RequestCustomizationItemArg { TestGUID = new_test.GUID, RevisionGUID = rev.GUID, CustomizationGUID = rev.internal_body.Customization_GUID });
                            }
                            if (cur_result.GUID != rev.internal_body.Result_GUID)
                            {
                                resultsArg.Add(new WebApi.RequestResultItemArg { TestGUID = new_test.GUID, RevisionGUID = rev.GUID, ResultGUID = rev.internal_body.Result_GUID });
                            }
                            updateTests.Add(new_test.GUID, new_test);
                        }
                    }
                }

                if (customsArg.Count > 0)
                {
                    var resultRequestCustomizations = await web.RequestCustomizationAsync(Token, customsArg);
                    if (!resultRequestCustomizations.resInfo.IsOk)
                    {
                        return resultRequestCustomizations.resInfo;
                    }
                    foreach (var test_custom in resultRequestCustomizations.Items)
                    {
                        if (updateTests.TryGetValue(test_custom.TestGUID, out ClashesTest upd_test))
                        {
                            upd_test.cloud_revision.setCustomization(new ClashesTestCustomization(test_custom.Customization));
                        }
                    }
                }

                if (resultsArg.Count > 0)
                {
                    var resultRequestResults = await web.RequestResultAsync(Token, resultsArg);
                    if (!resultRequestResults.resInfo.IsOk)
                    {
                        return resultRequestResults.resInfo;
                    }
                    foreach (var test_result in resultRequestResults.Items)
                    {
                        if (updateTests.TryGetValue(test_result.TestGUID, out ClashesTest upd_test))
                        {
                            upd_test.cloud_revision.setResult(new ClashesTestResult(test_result.Result));
                        }
                    }
                }
            }

            // Downloads are started only for tests whose new revision holds a result. All
            // downloads share the token of the cancellation source passed in.
            var downloadTasks = new List<Task<ResultInfo>>();
            foreach (var upd_test in updateTests)
            {
                ClashesTest test = upd_test.Value;
                if (test.cloud_revision.result != null)
                {
                    if (mapClashesTests.TryGetValue(test.GUID, out ClashesTest map_test))
                    {
                        downloadTasks.Add(web.DownloadTaskResultAsync(Token, project, test.cloud_revision.result.body));
                    }
                }
            }
            // Tasks are taken in the order they finish. On the first failure the shared source is
            // cancelled and the remaining tasks are awaited before that failure is returned, so no
            // download is still running once this method returns.
            while (downloadTasks.Count > 0)
            {
                // ConfigureAwait(false) lets the rest of the method, including the cache
                // transaction, continue on a thread-pool thread rather than on the caller's
                // context.
                var task = await Task.WhenAny(downloadTasks).ConfigureAwait(false);
                downloadTasks.Remove(task);
                // The task has already completed, so reading Result does not block.
                var resTask = task.Result;
                if (!resTask.IsOk)
                {
                    if (downloadTasks.Count > 0)
                    {
                        if (!cancellation.IsCancellationRequested)
                        {
                            cancellation.Cancel();
                        }
                        await Task.WhenAll(downloadTasks).ConfigureAwait(false);
                    }
                    return resTask;
                }
            }
            var changed = new Dictionary<ClashesTest, ChangedField>();
            var resTransactionCacheGet = cache.try_transaction_commit((dbc) =>
            {
                foreach (var test in updateTests)
                {
                    ClashesTest upd_test = test.Value;
                    if (mapClashesTests.TryGetValue(upd_test.GUID, out ClashesTest map_test))
                    {                        
                        // If this test is the open one, it is closed before its local revision is
                        // deleted.
                        tryCloseCurrentTest(map_test);
                        var fieldChanged = ClashesAPI.ChangedField.None;
                        cache.Delete(map_test.local_revision, false, false);
                        var newrev = upd_test.cloud_revision;
                        var oldrev = map_test.cloud_revision;
                        // Each part left null reuses the old cloud revision's part. Each
                        // downloaded part adds its flag instead. For example, if only the result
                        // GUID differed, fieldChanged ends up as Result, plus Stats if Stat also
                        // differs.
                        if (newrev.customization == null)
                        {
                            newrev.setCustomization(oldrev.customization);
                        }
                        else
                        {
                            fieldChanged |= ChangedField.Customization;
                        }
                        if (newrev.result == null)
                        {
                            newrev.setResult(oldrev.result);
                        }
                        else
                        {
                            fieldChanged |= ChangedField.Result;
                        }
                        if (newrev.Stat != oldrev.Stat)
                        {
                            fieldChanged |= ChangedField.Stats;
                        }
                        // local_rev_id is copied from the clone's db_id before Update writes the
                        // test row, so the stored row refers to the new editable revision.
                        var editrev = (ClashesTestRevision)cache.CloneForEdit(newrev);
                        upd_test.setLocalRevision(editrev);
                        upd_test.internal_body.local_rev_id = upd_test.local_revision.internal_body.db_id;
                        cache.Update(ref upd_test.internal_body);
                        if (fieldChanged != ChangedField.None)
                        {
                            changed.Add(map_test, fieldChanged);
                        }
                    }
                }
                return ResultInfo.Ok;
            }, false);
            // Once the transaction has committed, map_test takes over the body and the new local
            // revision, and its start state is set. map_test keeps its existing cloud revision
            // object.
            if (resTransactionCacheGet.IsOk)
            {
                foreach (var test in updateTests)
                {
                    ClashesTest upd_test = test.Value;
                    if (mapClashesTests.TryGetValue(upd_test.GUID, out ClashesTest map_test))
                    {
                        map_test.setBody(upd_test.body);
                        ClashesTestRevision editrev = upd_test.local_revision;
                        map_test.setLocalRevision(editrev);
                        map_test.local_revision.customization.setRevisionStartState(map_test.local_revision);
                        map_test.local_revision.result.setRevisionStartState(map_test.local_revision);
                    }
                }
            }
            return resTransactionCacheGet;
        }        
        /// <summary>
        /// Builds one commit from the local revision on top of the current cloud revision, or on
        /// top of Guid.Empty when the test has none yet. An unchanged customization or result is
        /// referenced by its cloud GUID. A changed customization is sent in full. A changed result
        /// is uploaded first, and a failed upload returns before the commit is sent.
        /// </summary>
        private async Task<ResultInfo> doCommitAsync(CancellationToken cancellationToken, ClashesTest test, bool doUpdate = true)
        {
            var arg = new WebApi.RequestCommitTestArg();
            arg.Test = test;
            arg.OverRevisionGUID = test.cloud_revision?.GUID ?? Guid.Empty;
            arg.Revision = test.local_revision.body;
            // Equal states mean the customization was not edited, so only the existing cloud GUID
            // goes into the revision.
            if (test.cloud_revision?.CustomizationState == test.local_revision.CustomizationState)
            {
                arg.Revision.Customization_GUID = test.cloud_revision.customization.GUID;
            }
            else
            {
                arg.Revision.Customization_GUID = test.local_revision.customization.GUID;
                arg.Customization = new ClashesTestCustomization(test.local_revision.customization.body);
            }
            if (test.cloud_revision?.ResultState == test.local_revision.ResultState)
            {
                arg.Revision.Result_GUID = test.cloud_revision.result.GUID;
            }
            else
            {
                arg.Revision.Result_GUID = test.local_revision.result.GUID;
                var result = new ClashesTestResult(test.local_revision.result.body);
                // The result is uploaded before the commit request, so the commit refers to a
                // result the server already holds.
                var resCloudUpdRes = await web.UploadTaskResultAsync(cancellationToken, project, result);
                if (!resCloudUpdRes.IsOk)
                {
                    return resCloudUpdRes;
                }
                arg.Result = result;
            }
            var resCommit = await web.RequestCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk)
            {
                // After a timeout on a test that already had a cloud revision, a refresh runs to
                // pick up whatever the server stored. Its outcome is ignored, and the commit's
                // failure is returned.
                if (resCommit.res == Result.TimeOut && arg.OverRevisionGUID != Guid.Empty)
                {
                    await doUpdateAsync();
                }
                return resCommit;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Builds the same commit as doCommitAsync, but with the revision marked IsRemoved. It
        /// dereferences cloud_revision directly, so the test must already have a cloud revision.
        /// Unlike doCommitAsync, it does not refresh after a timeout.
        /// </summary>
        private async Task<ResultInfo> doArchiveAsync(CancellationToken cancellationToken, ClashesTest test, bool doUpdate = true)
        {
            var arg = new WebApi.RequestCommitTestArg();
            arg.Test = test;
            arg.OverRevisionGUID = test.cloud_revision.GUID;
            arg.Revision = test.local_revision.body;
            if (test.cloud_revision.CustomizationState == test.local_revision.CustomizationState)
            {
                arg.Revision.Customization_GUID = test.cloud_revision.customization.GUID;
            }
            else
            {
                arg.Revision.Customization_GUID = test.local_revision.customization.GUID;
                arg.Customization = new ClashesTestCustomization(test.local_revision.customization.body);
            }
            if (test.cloud_revision.ResultState == test.local_revision.ResultState)
            {
                arg.Revision.Result_GUID = test.cloud_revision.result.GUID;
            }
            else
            {
                arg.Revision.Result_GUID = test.local_revision.result.GUID;
                var result = new ClashesTestResult(test.local_revision.result.body);
                var resCloudUpdRes = await web.UploadTaskResultAsync(cancellationToken, project, result);
                if (!resCloudUpdRes.IsOk)
                {
                    return resCloudUpdRes;
                }
                arg.Result = result;
            }
            arg.Revision.IsRemoved = true;
            var res = await web.RequestCommitTestAsync(cancellationToken, arg);
            if (!res.IsOk)
            {
                return res;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Sends the cloud revision's body again under a new GUID with IsRemoved cleared. No
        /// customization or result is attached, so the new revision keeps the part GUIDs of the
        /// cloud revision.
        /// </summary>
        private async Task<ResultInfo> doUnArchiveAsync(CancellationToken cancellationToken, ClashesTest test, bool doUpdate = true)
        {
            var arg = new WebApi.RequestCommitTestArg();
            arg.Test = test;
            arg.OverRevisionGUID = test.cloud_revision.GUID;
            arg.Revision = test.cloud_revision.body;
            arg.Revision.GUID = Guid.NewGuid();
            arg.Revision.IsRemoved = false;
            var res = await web.RequestCommitTestAsync(cancellationToken, arg);
            if (!res.IsOk)
            {
                return res;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// After a successful lock, the refresh brings back the lock state. doUpdateAsync then
        /// gives tests locked by this user, which have a result but no local revision, an editable
        /// local copy.
        /// </summary>
        private async Task<ResultInfo> doLockAsync(CancellationToken cancellationToken, List<Guid> testGUIDs, bool doUpdate = true)
        {
            var res = await web.RequestLockAsync(cancellationToken, testGUIDs);
            if (!res.IsOk)
            {
                return res;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// force is passed through to the server unchanged. The refresh then brings back the new
        /// lock state.
        /// </summary>
        private async Task<ResultInfo> doUnLockAsync(CancellationToken cancellationToken, List<Guid> testGUIDs, bool force, bool doUpdate = true)
        {
            var res = await web.RequestUnLockAsync(cancellationToken, force, testGUIDs);
            if (!res.IsOk)
            {
                return res;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Returns the removed tests as standalone objects, each with its cloud revision, without
        /// adding them to mapClashesTests. On failure the error is returned with an empty list.
        /// </summary>
        private async Task<(ResultInfo, List<ClashesTest>)> doGetRemovedAsync(CancellationToken cancellationToken)
        {
            var resTests = new List<ClashesTest>();
            var resultRemovedTests = await web.RequestRemovedTestsAsync(cancellationToken);
            if (!resultRemovedTests.resInfo.IsOk)
            {
                return (resultRemovedTests.resInfo, resTests);
            }
            foreach (var updTest in resultRemovedTests.Items)
            {
                var test = new ClashesTest(updTest.Test);
                test.setCloudRevision(new ClashesTestRevision(updTest.Revision));
                resTests.Add(test);
            }
            return (ResultInfo.Ok, resTests);
        }
        /// <summary>
        /// A null iTests sends an empty GUID list. The paging fields are filled only on success.
        /// Each item pairs a test and its revision with the stamp the server gave that entry.
        /// </summary>
        private async Task<(ResultInfo, HistoryTestItemPage)> doGetHistoryAsync(CancellationToken cancellationToken, List<IClashesTest> iTests, string StampSync)
        {
            var args = new List<Guid>();
            if (iTests != null)
            {
                foreach (var iTest in iTests)
                {
                    args.Add(iTest.GUID);
                }
            }
            var page = new HistoryTestItemPage();
            page.list = new List<HistoryTestItem>();
            var resultHistoryTests = await web.RequestHistoryTestsAsync(cancellationToken, args, StampSync);
            if (!resultHistoryTests.resInfo.IsOk)
            {
                return (resultHistoryTests.resInfo, page);
            }
            page.limit = resultHistoryTests.limit;
            page.page = resultHistoryTests.page;
            page.total = resultHistoryTests.total;
            foreach (var hiTest in resultHistoryTests.Items)
            {
                var test = new ClashesTest(hiTest.Test);
                test.setCloudRevision(new ClashesTestRevision(hiTest.Revision));
                page.list.Add(new HistoryTestItem { Test = test, StampSync = hiTest.StampSync });
            }
            return (ResultInfo.Ok, page);
        }

        /// <summary>
        /// The header edits all send a two-item Prms list: "entity" followed by a JSON object with
        /// one property. For example, name "A" gives {"title":"A"}. Only the test header changes,
        /// and no revision is committed.
        /// </summary>
        private async Task<ResultInfo> doSetNameAsync(CancellationToken cancellationToken, ClashesTest test, string name, bool doUpdate = true)
        {
            var headArg = new WebApi.RequestHeadCommitTestArg();
            headArg.Test = test;
            headArg.Prms = new List<string>(2);
            headArg.Prms.Add("entity");
            var jsn = new JsonWriter();
            jsn.WriteObjectStart();
            jsn.WritePropertyName("title");
            jsn.Write(name);
            jsn.WriteObjectEnd();
            headArg.Prms.Add(jsn.ToString());
            var headRes = await web.RequestHeadCommitTestAsync(cancellationToken, headArg);
            if (!headRes.IsOk)
            {
                return headRes;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// TagsToJson writes the value of "tags" into the same writer, between WriteObjectStart and
        /// WriteObjectEnd.
        /// </summary>
        private async Task<ResultInfo> doSetTagsAsync(CancellationToken cancellationToken, ClashesTest test, List<string> tags, bool doUpdate = true)
        {
            var headArg = new WebApi.RequestHeadCommitTestArg();
            headArg.Test = test;
            headArg.Prms = new List<string>(2);
            headArg.Prms.Add("entity");
            var jsn = new JsonWriter();
            jsn.WriteObjectStart();
            jsn.WritePropertyName("tags");
            SClashesTestExtensions.TagsToJson(tags, jsn);
            jsn.WriteObjectEnd();
            headArg.Prms.Add(jsn.ToString());
            var headRes = await web.RequestHeadCommitTestAsync(cancellationToken, headArg);
            if (!headRes.IsOk)
            {
                return headRes;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// The editors are sent under the property name "members".
        /// </summary>
        private async Task<ResultInfo> doSetEditorsAsync(CancellationToken cancellationToken, ClashesTest test, List<SClashesTestEditor> editors, bool doUpdate = true)
        {
            var headArg = new WebApi.RequestHeadCommitTestArg();
            headArg.Test = test;
            headArg.Prms = new List<string>(2);
            headArg.Prms.Add("entity");
            var jsn = new JsonWriter();
            jsn.WriteObjectStart();
            jsn.WritePropertyName("members");
            SClashesTestExtensions.EditorsToJson(editors, jsn);
            jsn.WriteObjectEnd();
            headArg.Prms.Add(jsn.ToString());
            var headRes = await web.RequestHeadCommitTestAsync(cancellationToken, headArg);
            if (!headRes.IsOk)
            {
                return headRes;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// The flag is sent as a number: isPublic true gives {"visibility":1}, and false gives
        /// {"visibility":0}.
        /// </summary>
        private async Task<ResultInfo> doSetPublicAsync(CancellationToken cancellationToken, ClashesTest test, bool isPublic, bool doUpdate = true)
        {
            var headArg = new WebApi.RequestHeadCommitTestArg();
            headArg.Test = test;
            headArg.Prms = new List<string>(2);
            headArg.Prms.Add("entity");
            var jsn = new JsonWriter();
            jsn.WriteObjectStart();
            jsn.WritePropertyName("visibility");
            jsn.Write(isPublic ? 1 : 0);
            jsn.WriteObjectEnd();
            headArg.Prms.Add(jsn.ToString());
            var headRes = await web.RequestHeadCommitTestAsync(cancellationToken, headArg);
            if (!headRes.IsOk)
            {
                return headRes;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// The uuid is sent as given under "lastItSynced".
        /// </summary>
        private async Task<ResultInfo> doSetLastItSyncedAsync(CancellationToken cancellationToken, ClashesTest test, string uuid, bool doUpdate = true)
        {
            var headArg = new WebApi.RequestHeadCommitTestArg();
            headArg.Test = test;
            headArg.Prms = new List<string>(2);
            headArg.Prms.Add("entity");
            var jsn = new JsonWriter();
            jsn.WriteObjectStart();
            jsn.WritePropertyName("lastItSynced");
            jsn.Write(uuid);
            jsn.WriteObjectEnd();
            headArg.Prms.Add(jsn.ToString());
            var headRes = await web.RequestHeadCommitTestAsync(cancellationToken, headArg);
            if (!headRes.IsOk)
            {
                return headRes;
            }
            if (doUpdate)
            {
                return await doUpdateAsync();
            }
            return ResultInfo.Ok;
        }
        #endregion APIclashes logic

        #region net parsers
        /// <summary>
        /// Opening a project, going online and a server notification all lead to opUpdate. Only the
        /// notifier passes a server stamp.
        /// </summary>
        private void opProjectOpen()
        {
            opUpdate(null);
        }

        private void opOnlineOn()
        {
            opUpdate(null);
        }

        private void opNotifier(string serverSamp)
        {
            opUpdate(serverSamp);
        }
        /// <summary>
        /// Nothing runs for a missing or local project, or when the API is read-only. While
        /// UpdateCancellation is set, the call is only recorded in updateRequered and not run.
        /// </summary>
        private void opUpdate(string serverSamp)
        {
            if (project == null || project.IsLocal)
            {
                return;
            }
            if (IsRO)
            {
                return;
            }
            if (UpdateCancellation != null)
            {
                updateRequered = true;
                updateRequeredServerStamp = serverSamp;
                return;
            }
            UpdateCancellation = new CancellationTokenSource();
            // The task is not awaited, so opUpdate returns at once. If the semaphore wait throws,
            // for example when the source is cancelled, the update is not started.
            Task.Run(async () =>
            {
                try
                {
                    await semaphoreWeb.WaitAsync(UpdateCancellation.Token);
                }
                catch
                {
                    return;
                }
                // A fresh CollectActions is created for each update before beginUpdate runs.
                UpdateCollectActions = new CollectActions();
                beginUpdate();
            });
        }
        /// <summary>
        /// The source is captured in a local variable, so endUpdate receives the instance this
        /// update ran with. The result is queued to MainThreadActions, so endUpdate runs on the
        /// main thread.
        /// </summary>
        private async void beginUpdate()
        {
            var cancellation = UpdateCancellation;
            ResultInfo resUpdate = await doUpdateAsync(cancellation.Token);
            MainThreadActions.Add(() =>
            {
                endUpdate(resUpdate, cancellation);
            });
        }
        #endregion runtime
    }
}
