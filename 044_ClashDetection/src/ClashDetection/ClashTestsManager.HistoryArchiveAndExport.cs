/*
 * Loads a clash test's results into the manager's clash lists, pages through test revision
 * history, reverts tests to revisions, lists and restores archived tests, and exports or imports
 * tests. Most public entry points put an async worker on
 * SceneOperationsQueue.Instance.EnqueueThreadingOperation and report back through callbacks, while
 * RequestGetClashTestResults and RevertRevisionsAsync are awaited by the caller. Loading results
 * turns on the API's current test: TryLoadClashTest keeps it when the GUID matches and otherwise
 * closes it and loads the requested one, and BuildClashTestResultData then rebuilds Clashes and
 * ClashesDict from api.CurrentResult. Excel export loads each test in turn, unless the single
 * requested test is already current, and collects serializable groups and clashes with issue and
 * authoring-tool-id data before ViewerMaster writes the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using DorviLin;
using UnityEngine;
using ralveto;
using Evvirel.Clashes;
using File = aux.FilePath;
using ClashDetection.ArchivedTestsScreen;

namespace ClashDetection
{
    public partial class ClashTestsManager : IClashTestsManager
    {
        #region API Level methods

        /// <summary>
        /// When the API is missing or not open, returns ErrorClashesAPIIsNull without touching
        /// anything; when the load fails, its result is returned and the lists are neither cleared
        /// nor rebuilt.
        /// </summary>
        public async Task<ResultInfo> RequestGetClashTestResults(CancellationToken token, TestPanel.ClashTestDataWrapper clashTest)
        {
            if (IsAPIExistAndOpened())
            {
                ResultInfo resultInfo = await TryLoadClashTest(token, clashTest);
                if (resultInfo.IsOk)
                {
                    // BuildClashTestResultData clears only ClashesDict and appends to Clashes, so
                    // this call comes before it.
                    ClearClashResultData();
                    BuildClashTestResultData();
                }
                return resultInfo;
            }

            return new ResultInfo(Result.ErrorClashesAPIIsNull, "RequestGetClashTestResults");
        }
        /// <summary>
        /// Returns Ok with no server call when the API's current test already has the requested
        /// GUID. Otherwise it closes the current test first and loads the wrapper's Data; a failed
        /// load is logged and its ResultInfo is passed back unchanged.
        /// </summary>
        private async Task<ResultInfo> TryLoadClashTest(CancellationToken token, TestPanel.ClashTestDataWrapper clashTest)
        {
            ClashesAPI.IClashesTest resultClashTest = api.CurrentTest;
            if (resultClashTest != null)
            {
                if (resultClashTest.GUID.Equals(clashTest.GUID))
                {
                    return ResultInfo.Ok;
                }
            }

            //clean existed analysis result
            CloseCurrentClashTest();

            ResultInfo resultInfo = await api.LoadTestAsync(token, clashTest.Data);
            if (!resultInfo.IsOk)
            {
                Debug.LogError($"TryLoadClashTest: {resultInfo.info} {resultInfo.ex}");
            }
            return resultInfo;
        }

        /// <summary>
        /// Works in three passes over the current result. Groups are added first so that every
        /// later clash carrying a GroupGUID can find its group in ClashesDict. Clashes come next,
        /// with grouped ones attached as children and kept off the top-level list. Last, each group
        /// gets ChildrenChangedHandler once all its children are in place.
        /// </summary>
        private void BuildClashTestResultData()
        {
            ClashesDict.Clear();

            foreach (var c in api.CurrentResult.Groups)
            {
                var group = new global::ClashDetection.ResultsPanel.ClashDetectionGroupDataWrapper();
                group.SetClashGroup(c, ResultsPanel.ResultPanelController.Context);

                // Groups and clashes share one dictionary keyed by GUID, so a later entry with an
                // equal GUID overwrites the earlier one.
                ClashesDict[group.GUID] = group;
                Clashes.Add(group);
            }

            foreach (var c in api.CurrentResult.Clashes)
            {
                var clashData = SpawnClashData(c);
                bool addToMainList = true;

                ClashesDict[clashData.GUID] = clashData;
                // Guid.Empty as GroupGUID marks a clash that belongs to no group.
                if (!c.GroupGUID.Equals(Guid.Empty))
                {
                    addToMainList = false;
                    // The pattern check also rejects a GUID that maps to a plain clash, not a
                    // group, and that case takes the fallback below.
                    if (ClashesDict.TryGetValue(c.GroupGUID, out var groupClash) &&
                        groupClash is ResultsPanel.ClashDetectionGroupDataWrapper groupData)
                    {
                        clashData.SetParent(groupData);
                        groupData.AddChild(clashData);
                    }
                    else
                    {
                        // A clash whose group can't be found goes to the top-level list so it
                        // still shows.
                        addToMainList = true;
                        Debug.LogError("Can't find group for subClash");
                    }

                    //just add to group
                }

                if (addToMainList)
                {
                    Clashes.Add(clashData);
                }
            }

            // Runs only after every clash is attached, so each group handles its full child set
            // once.
            foreach (var clash in Clashes)
            {
                if (clash.IsGroup)
                {
                    if (clash is ResultsPanel.ClashDetectionGroupDataWrapper groupData)
                    {
                        groupData.ChildrenChangedHandler();
                    }
                }
            }
        }


        /// <summary>
        /// Request to server clash tests
        /// </summary>
        public async void RequestGetHistoryTests(List<TestPanel.ClashTestDataWrapper> clashTests, string stampSync,
            GetHistoryHandler callback)
        {
            // HistoryDataContainer.From is handed to the queue along with the worker, and the
            // callback gets whatever container the queue yields. Being async void, this method
            // can't be awaited and its exceptions don't reach the caller.
            HistoryDataContainer container = await
                SceneOperationsQueue.Instance.EnqueueThreadingOperation<HistoryDataContainer>(
                    "Get clash test revision",
                    (token) => GetHistoryTestAsync(token, clashTests, stampSync),
                    HistoryDataContainer.From);

            callback?.Invoke(container);
        }

        /// <summary>
        /// Get Revisions of clashTests.
        /// </summary>
        /// <param name="clashTests">Tests for get revision's tests</param>
        /// <param name="stampSync">If =="" Get first revision, otherwise get tests from stampSync date</param>
        /// <returns>Container with the revisions and the request result</returns>
        public async Task<HistoryDataContainer> GetHistoryTestAsync(CancellationToken token, List<TestPanel.ClashTestDataWrapper> clashTests, string stampSync)
        {
            // Each wrapper's Data is cast to IClashesTest; an element whose Data isn't one throws
            // InvalidCastException.
            List<ClashesAPI.IClashesTest> listOfTests = clashTests.Select(c => (ClashesAPI.IClashesTest) c.Data).ToList();
            ClashesAPI.HistoryTestsResult result = await api.GetHistoryTestsAsync(token, listOfTests, stampSync);

            var container = new HistoryDataContainer() { ResultInfo = result.resInfo };

            if (result.resInfo.IsOk)
            {
                var list = new List<ClashTestRevision.RevisionData>();

                // Items for tests outside the requested list are dropped. FindIndex scans the
                // list, so the filter costs items times tests.
                foreach (ClashesAPI.HistoryTestItemResult item in result.Items)
                {
                    //only test for tests in select
                    if (clashTests.FindIndex(c => c.GUID.Equals(item.Test.GUID)) != -1)
                    {
                        var data = new ClashTestRevision.RevisionData(item.Test, item.StampSync);
                        list.Add(data);
                    }
                }
                container.ListOfRevisions = list;

                // The stamp comes from the last raw item, even one the filter above dropped; with
                // no items it is null.
                if (result.Items != null && result.Items.Count > 0)
                {
                    container.LastTimeStamp = result.Items[result.Items.Count - 1].StampSync;
                }
                else 
                {
                    container.LastTimeStamp = null;
                }

                // Example: page 0, limit 20, total 45 gives 20 < 45, so more is shown; page 2
                // gives 60 < 45, so it is hidden.
                container.ShowLoadMore = (result.page + 1) * result.limit < result.total; //if total==0 then showLoadMore==false
                return container;
            }
            Debug.LogError("Can't get revision. Error: " + result.resInfo.ToString());

            // On failure the container carries the error ResultInfo, ShowLoadMore is true, and
            // ListOfRevisions and LastTimeStamp stay at their defaults.
            container.ShowLoadMore = true;
            return container;
        }

        /// <summary>
        /// Request to server revert revision
        /// </summary>
        public void RevertRevision(ClashTestRevision.RevisionData revision)
        {
            // When the API is missing or not open, nothing is queued and the user gets no
            // feedback.
            if (IsAPIExistAndOpened())
            {
                SceneOperationsQueue.Instance.EnqueueThreadingOperation("Revert revision",
                    (token) => RevertRevisionAsync(token, revision));
            }
        }

        /// <summary>
        /// Request to vim's server for revert selected revision
        /// </summary>
        private async Task RevertRevisionAsync(CancellationToken token, ClashTestRevision.RevisionData revision)
        {
            // The default ResultInfo stands as the lock result when the lock step is skipped, so
            // its IsOk decides whether an already locked test goes on to restore.
            var result = new ResultInfo();
            var revisionAsList = new List<ClashesAPI.IClashesTest>(1) { revision.ClashTest };

            if (!revision.ClashTest.IsLocked)
            {
                result = await api.LockTestsAsync(token, revisionAsList);
            }

            if (!result.IsOk)
            {
                Debug.LogError($"Can't checkout test. Error: {result}");
                return;
            }

            // Cancellation is checked only between lock and restore, so a lock taken above stays
            // in place.
            if (token.IsCancellationRequested)
            {
                Debug.LogError("Canceled by user");
                return;
            }

            result = await api.RestoreTestsAsync(token, revisionAsList);
            if (!result.IsOk)
            {
                Debug.LogError("Can't restore test. Error : " + result.ToString());
            }
            else
            {
                // Only a successful restore notifies listeners and shows the message with the
                // revision number.
                NotifyListenersOfClashTestChange(revision.TestGUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(String.Format(UserText.ClashTestRevision_AfterRevisionMessage, revision.Number));
            }
        }

        /// <summary>
        /// Archiving runs first and its result is stored without being checked, so the revert goes
        /// on even if archiving failed. After that come the lock, the restore and, for revisions
        /// marked removed, a commit. Each early return sets RevertResult to the failing step's
        /// ResultInfo.
        /// </summary>
        public async Task<RevertRevisionsData> RevertRevisionsAsync(
            CancellationToken token, 
            List<ClashTestRevision.RevisionData> revisions, 
            List<TestPanel.ClashTestDataWrapper> testsToArchive)
        {
            var result = new RevertRevisionsData
            {
                ArchiveResult = await ArchiveTestsAsync(testsToArchive, token)
            };

            if (token.IsCancellationRequested)
            {
                result.RevertResult = new ResultInfo(Result.CancelRequestedException);
                return result;
            }

            var listOfRevisions = revisions.Select(c => c.ClashTest).ToList();
            var testsToLock = new List<ClashesAPI.IClashesTest>();
            // Only tests that are neither local nor locked are locked, and the lock uses the
            // manager's own wrapper Data found by GUID in ClashTests. A revision with no matching
            // wrapper isn't locked but is still restored below.
            foreach (var revisionData in listOfRevisions.Where(c => !c.IsLocal && !c.IsLocked))
            {
                var curDataWrapper = ClashTests.Find(c => c.GUID == revisionData.GUID);
                if (curDataWrapper != null)
                {
                    testsToLock.Add(curDataWrapper.Data);
                }
            }

            // The default ResultInfo stays as RevertResult when nothing needs locking and the
            // restore succeeds.
            result.RevertResult = new ResultInfo();
            if (testsToLock.Count > 0)
            {
                ResultInfo lockResult = await api.LockTestsAsync(token, testsToLock);
                if (!lockResult.IsOk)
                {
                    Debug.LogError($"Can't checkout test. Error: {lockResult}");
                    result.RevertResult = lockResult;
                    return result;
                }
            }

            if (token.IsCancellationRequested)
            {
                Debug.LogError("Canceled by user");
                result.RevertResult = new ResultInfo(Result.CancelRequestedException);
                return result;
            }

            // All revisions are restored in one call, local ones included.
            ResultInfo restoreResult = await api.RestoreTestsAsync(token, listOfRevisions);
            if (!restoreResult.IsOk)
            {
                Debug.LogError("Can't restore test. Error : " + restoreResult.ToString());
                result.RevertResult = restoreResult;
            }
            else
            {
                result.RevertedNotRemovedClashTests = new List<TestPanel.ClashTestDataWrapper>();
                foreach (var revision in listOfRevisions)
                {
                    if (guidToClashTestDict.TryGetValue(revision.GUID, out var clashTest))
                    {
                        // A revision marked removed is committed right after the restore. A failed
                        // commit is only logged and leaves RevertResult alone. Other revisions are
                        // handed back in RevertedNotRemovedClashTests, and revisions missing from
                        // guidToClashTestDict go to neither.
                        if (revision.Revision.IsRemoved)
                        {
                            ResultInfo commitResult = await api.CommitTestAsync(token, clashTest.Data);
                            if (!commitResult.IsOk)
                            {
                                Debug.LogError("Can't commit test. Error: " + commitResult.ToString());
                            }
                        }
                        else
                        {
                            result.RevertedNotRemovedClashTests.Add(clashTest);
                        }
                    }
                }

                // Every restored revision is announced, including ones missing from
                // guidToClashTestDict.
                foreach (var revision in listOfRevisions)
                {
                    NotifyListenersOfClashTestChange(revision.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
                }
            }
            return result;
        }

        public void RequestGetArchivedTests(Action<List<ArchivedTestData>> callback)
        {
            // The callback comes from the queued worker, not from this method.
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Getting removed clash tests",
                (token) => GetArchivedTestsAsync(token, callback));
        }

        private async Task GetArchivedTestsAsync(CancellationToken token, Action<List<ArchivedTestData>> callback)
        {
            // On success each removed test is wrapped as ArchivedTestData; on failure the callback
            // gets default, which is null for a list, so callers must handle null.
            ClashesAPI.RemovedTestsResult removedTestsResult = await api.GetRemovedTestsAsync(token);
            if (removedTestsResult.resInfo.IsOk)
            {
                var tests = new List<ArchivedTestData>();
                foreach (var test in removedTestsResult.Items)
                {
                    tests.Add(new ArchivedTestData(test));
                }

                callback?.Invoke(tests);
            }
            else
            {
                Debug.LogError("Can't get archived tests. Error: " + removedTestsResult.resInfo.ToString());
                callback?.Invoke(default);
            }
        }

        public void RequestRestoreArchivedTests(List<ClashesAPI.IClashesTest> tests, Action<ResultInfo> callback)
        {
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Restoring tests",
                (token) => RestoreArchivedTestsAsync(token, tests, callback));
        }

        /// <summary>
        /// The rights check covers every test before any server call, so one non-Admin test blocks
        /// them all. Restores then run one at a time and stop at the first failure or cancellation,
        /// which leaves earlier tests restored. Any error is shown in a popup, and the callback is
        /// invoked whatever the outcome.
        /// </summary>
        private async Task RestoreArchivedTestsAsync(CancellationToken token, List<ClashesAPI.IClashesTest> tests, Action<ResultInfo> callback)
        {
            var resInfo = ResultInfo.Ok;
            foreach (ClashesAPI.IClashesTest test in tests)
            {
                if (api.GetRights(test) != ClashesAPI.RightsEnum.Admin)
                {
                    resInfo = new ResultInfo(Result.ErrorClashesAPIWrongUserRights,
                        UserText.ClashDetection_ResultsPanel_Checkout_NotBlockedHasntRights);
                    break;
                }
            }
            if (!resInfo.IsOk)
            {
                Debug.LogError("User hasn't admin rights");
            }

            // A rights error or cancellation skips the restore loop, so no test is restored.
            if (token.IsCancellationRequested)
            {
                Debug.LogError("Canceled by user");
                resInfo = new ResultInfo(Result.CancelRequestedException);
            }
            else if (resInfo.IsOk)
            {
                foreach (ClashesAPI.IClashesTest test in tests)
                {
                    resInfo = await api.UnRemoveTestAsync(token, test);
                    if (!resInfo.IsOk)
                    {
                        Debug.LogError("Can't restore test. Error: " + resInfo);
                        break;
                    }
                    // Cancellation is checked after each restore, so the test just restored stays
                    // restored.
                    if (token.IsCancellationRequested)
                    {
                        Debug.LogError("Canceled by user");
                        resInfo = new ResultInfo(Result.CancelRequestedException);
                        break;
                    }
                }
            }

            if (!resInfo.IsOk)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(resInfo.ToString());
            }

            callback?.Invoke(resInfo);
        }

        public void ExportClashTests(List<TestPanel.ClashTestDataWrapper> clashTests)
        {
            // The dialog offers the native clash format and xlsx. The suggested name is the single
            // test's name, or the project title plus " clash tests" for several tests, with
            // invalid characters replaced.
            var extensions = new List<NativeDialogs.ExtensionFilter>()
            {
                new NativeDialogs.ExtensionFilter(clashTestFileExtension, "Evvirel Clashes"),
                new NativeDialogs.ExtensionFilter("xlsx", "Microsoft Excel")
            };
            string extensionString = NativeDialogs.MakeExtensionFilterString(extensions);
            string title = clashTests.Count == 1 ? clashTests[0].Name : LoadedProject.Instance.Title + " clash tests";
            string fileName = ProjectHelperShared.ReplaceInvalidCharsInFileOrFolderName(title); 
                
            NativeDialogs.ShowSaveFileDialog((success, result) =>
                {
                    if (success)
                    {
                        string path = result;
                        string folder = File.GetDirectory(path);
                        string fileNameW = File.GetFileNameWithoutExtension(path);
                        string fileNameWithExtension = File.GetFileName(path);
                        Binary.Create(folder);
                        // Holds the chosen folder and the name without its extension; the native
                        // branch builds its path from this.
                        SaveFileDialogResult saveDialogResult = new SaveFileDialogResult
                        {
                            ok = success,
                            filePath = folder,
                            fileName = fileNameW,
                        };
                        LoadingScreen.Singleton.ShowLoadingScreen("Export...");
                        Debug.LogWarning("Export has started");
                        SceneOperationsQueue.Instance.EnqueueThreadingOperation(aux.UserText.ExportState_Export,
                            (progress) =>
                            {
                                string extension = File.GetExtension(fileNameWithExtension);
                                // The branch is chosen by the saved path's extension. A path
                                // ending in .xlsx is written as Excel at exactly that path. Any
                                // other extension writes a native file named after the first test
                                // plus that extension, in the chosen folder. Example: saving as
                                // Report with the native extension for a test named A writes A
                                // plus that extension.
                                switch (extension)
                                {
                                    case ".xlsx":
                                        return ExportClashesToExcel(clashTests, path,
                                            new ProgressWithMessage(progress, LoadingScreen.Singleton));
                                    default:
                                        string filename = clashTests[0].Name + extension;
                                        return ExportClashTest(saveDialogResult.FullPath(filename));
                                }
                            },
                            () =>
                            {
                                // Hides the loading screen and shows the completion message; any
                                // exception raised here is only logged as a warning.
                                try
                                {
                                    LoadingScreen.Singleton.HideLoadingScreen();
                                    Debug.LogWarning("Export Has been COMPLETED");
                                    SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(UserText.ExportState_Export_is_completed);
                                }
                                catch (Exception e)
                                {
                                    Debug.LogWarning(e);
                                }
                            });
                    }
                }, fileName, extensionString, clashTestFileExtension);

            // Captures clashTests from the enclosing method. The export call is synchronous, so
            // the method returns a completed task, and a failure is only logged.
            Task ExportClashTest(string path)
            {
                Statistics.AddStat(vim.StatActionType.ExportClashTest);
                var result = api.Export(path, clashTests.ConvertAll(c => c.Data));
                if (!result.IsOk)
                {
                    Debug.LogError($"Can't export clash tests. Error: {result}");
                }
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Progress gives 80% to the tests, split into a load half and an extraction half, and
        /// jumps to 1 after writing. Example with 4 tests: the step is 0.8 / 4 / 2 = 0.1, so each
        /// test adds 0.2 and all four reach 0.8. When nothing is loaded, each test adds only 0.1,
        /// so progress reaches 0.4 before the jump to 1.
        /// </summary>
        private static async Task ExportClashesToExcel(
            List<TestPanel.ClashTestDataWrapper> clashTests,
            string path,
            ProgressWithMessage progress)
        {
            List<SClashesTestWrapper> tests = clashTests.ConvertAll(c => c.GetSerializable());
            var groups = new List<SGroupWrapper>();
            var clashWrappers = new List<SClashWrapper>();

            // A default token, so these loads can't be cancelled.
            CancellationToken ct = default;
            // The current result is reused only when exactly one test is requested, a result
            // exists, and the current test has that GUID; otherwise each test is loaded before its
            // data is read and closed after.
            bool loadTests = api.CurrentResult == null || clashTests.Count != 1 ||
                             api.CurrentTest == null || !api.CurrentTest.GUID.Equals(clashTests[0].GUID);
            float currentProgress = 0;
            float testProgress = 0.8f / clashTests.Count / 2;
            foreach (var test in clashTests)
            {
                progress.Message = String.Format(UserText.ProcessingClashTest, test.Name);
                if (loadTests)
                {
                    await api.LoadTestAsync(ct, test.Data);
                    progress.Report(currentProgress += testProgress);
                }
                await LoadDataFromTest(test, groups, clashWrappers);
                if (loadTests)
                {
                    api.CloseTest();
                }
                progress.Report(currentProgress += testProgress);
            }

            // Turns the callback-based Excel request into something this method can await.
            TaskCompletionSource<float> tcs = new ();
            progress.Message = UserText.WritingDataToFile;
            ViewerMaster.Instance.RequestExportClashesToExcel(
                vim.Marker.api.CurrentProjectReference(),
                LoadedProject.Instance.Title,
                tests,
                groups, 
                clashWrappers, 
                path, 
                resInfo =>
                {
                    // Completes with 1 whatever resInfo reports, then shows the path in the file
                    // explorer.
                    tcs.SetResult(1);
                    TypeHelperShared.TryShowPathInExplorer(path);
                });
            await tcs.Task;

            progress.Report(1);
        }

        /// <summary>
        /// Reads from api.CurrentResult, so the given test must be the one loaded. Each group is
        /// serialized, tagged with the test name, and filled with data from its linked issue.
        /// Clashes are serialized and get authoring tool ids for both entity sides. They are then
        /// sorted by ClashNumber and appended to clashWrappers.
        /// </summary>
        private static async Task LoadDataFromTest(
            TestPanel.ClashTestDataWrapper test,
            List<SGroupWrapper> groups,
            List<SClashWrapper> clashWrappers)
        {
            if (api.CurrentResult?.Groups != null)
            {
                foreach (ClashesAPI.IClashGroup group in api.CurrentResult?.Groups)
                {
                    var g = ((ClashesAPI.Group)group).GetSerializable();
                    g.TestName = test.Name;
                    // Issue fields are filled only for a group whose linked issue is loaded;
                    // otherwise they keep their defaults.
                    if (group.IssueGUID != Guid.Empty)
                    {
                        var issue = vim.Marker.api.GetLoaded(group.IssueGUID);
                        if (issue != null)
                        {
                            g.Deadline = ClashDetectionDataHelper.DateTimeToString(issue.Deadline);
                            g.Stamp = ClashDetectionDataHelper.GetStampNameForExport(IssueAutomation.IssueAutomationHelperShared.StampRef.TryCreate(Guid.Empty, issue.StampAbbr));
                            g.Assignee = Stamps.GetUserNameForExport(issue.Assigned);
                            g.Priority = (int)issue.Priority;
                            g.IssueId = (long)issue.Id;
                            var issueCustomStatus = issue.GetCustomStatus();
                            if (issueCustomStatus != null)
                            {
                                var customStatus = issueCustomStatus.Value;
                                g.IssueCustomStatus = CustomStatusHelper.GetNameLocalizedIfNeeded(customStatus);

                                var backgroundColor = customStatus.BackgroundColor.ToColor32();
                                var textColor = customStatus.TextColor.ToColor32();
                                
                                // Moves the Color32 channels into a System.Drawing ARGB int; for
                                // example a=255, r=255, g=0, b=0 gives 0xFFFF0000, which is -65536
                                // as an int.
                                g.IssueCustomStatusBackgroundColor = System.Drawing.Color.FromArgb(backgroundColor.a, backgroundColor.r, backgroundColor.g, backgroundColor.b).ToArgb();
                                g.IssueCustomStatusTextColor = System.Drawing.Color.FromArgb(textColor.a, textColor.r, textColor.g, textColor.b).ToArgb();
                            }
                        }
                    }
                    groups.Add(g);
                }
            }

            using (var logWatch = new ralveto.Utils.LogStopwatch("Retrieve clashes"))
            {
                var localClashes = new List<SClashWrapper>();
                var clashes = api.CurrentResult?.Clashes?.ToList();
                if (clashes != null)
                {
                    var relevantAttrib = new List<ralveto.db.AttribBase>
                    {
                        ralveto.db.EntityAttributes.EvvirelAuthoringToolIdAttrib
                    };
                    int count = clashes.Count();
                    // Two maps, one for side A (EntityIds(false)) and one for side B
                    // (EntityIds(true)), from entity id to every clash wrapper touching it. They
                    // let one batched attribute query per side be spread back to the clashes;
                    // count only sets their starting size.
                    Dictionary<ralveto.Project.Props5.EntityID, List<SClashWrapper>> relWrapper_EntityA = new (count);
                    Dictionary<ralveto.Project.Props5.EntityID, List<SClashWrapper>> relWrapper_EntityB = new (count);

                    // These lists may repeat an entity shared by several clashes and are passed on
                    // as they are.
                    List<ralveto.Project.Props5.EntityID> eids = new(count);
                    List<ralveto.Project.Props5.EntityID> beids = new(count);
                    foreach (var clash in clashes)
                    {
                        var sClashWrapper = ((ClashesAPI.Clash)clash).GetSerializable();
                        localClashes.Add(sClashWrapper);

                        List<ralveto.Project.Props5.EntityID> ents = clash.EntityIds(false);
                        eids.AddRange(ents);
                        foreach (ralveto.Project.Props5.EntityID eid in ents)
                        {
                            if (!relWrapper_EntityA.ContainsKey(eid))
                            {
                                relWrapper_EntityA[eid] = new();
                            }
                            relWrapper_EntityA[eid].Add(sClashWrapper);
                        }
                        List<ralveto.Project.Props5.EntityID> bents = clash.EntityIds(true);
                        beids.AddRange(bents);
                        foreach (ralveto.Project.Props5.EntityID beid in bents)
                        {
                            if (!relWrapper_EntityB.ContainsKey(beid))
                            {
                                relWrapper_EntityB[beid] = new();
                            }
                            relWrapper_EntityB[beid].Add(sClashWrapper);
                        }
                    }

                    // One query for side A. Every returned EntityID has to be among those
                    // requested, since the indexer throws KeyNotFoundException for an unknown key.
                    // Items without properties leave their clashes unchanged.
                    foreach (SceneBuilder.TreeModelResultQuickAttribValues.Item item in (await SceneBuilder.Instance.TreeModel.GetQuickAttribValuesAsync(eids, relevantAttrib)).Items)
                    {
                        if (item.Props.Count > 0)
                        {
                            foreach (SClashWrapper rel in relWrapper_EntityA[item.EntityID])
                            {
                                // The first value wins: a clash with several side-A entities keeps
                                // the id from the earliest returned item that has properties.
                                if (string.IsNullOrEmpty(rel.AuthoringToolId1))
                                {
                                    string val = item.Props.FirstOrDefault()?.Value?.ToString();
                                    rel.AuthoringToolId1 = val;
                                }
                            }
                        }
                    }
                    // Same lookup for side B, filling AuthoringToolId2 from the second map.
                    foreach (SceneBuilder.TreeModelResultQuickAttribValues.Item item in (await SceneBuilder.Instance.TreeModel.GetQuickAttribValuesAsync(beids, relevantAttrib)).Items)
                    {
                        if (item.Props.Count > 0)
                        {
                            foreach (SClashWrapper rel in relWrapper_EntityB[item.EntityID])
                            {
                                if (string.IsNullOrEmpty(rel.AuthoringToolId2))
                                {
                                    string val = item.Props.FirstOrDefault()?.Value?.ToString();
                                    rel.AuthoringToolId2 = val;
                                }
                            }

                        }
                    }
                }
                // Sorting happens per test, so clashes run in number order within each test and
                // tests follow each other in request order.
                localClashes.Sort((p, q) => p.ClashNumber.CompareTo(q.ClashNumber));
                clashWrappers.AddRange(localClashes);
            }
        }

        public void ImportClashTests(Action<List<TestPanel.ClashTestDataWrapper>> callback)
        {
            NativeDialogs.OpenSelectFileDialog((success, result) =>
            {
                if (success)
                {
                    // The popup is shown before the import is queued, and the completion message
                    // follows once the queued operation finishes.
                    SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(String.Format(UserText.ProcessingClashTest, "..."));
                    SceneOperationsQueue.Instance.EnqueueThreadingOperation(UserText.Import,
                        (progress) => DoImportClashTestsOld(progress, success, result, callback),
                        () => SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(UserText.Import_DataImported));
                }
            }, importFilter, true);
        }

        #endregion

        #region Main part methods

        public bool IsVisible(TestPanel.ClashTestDataWrapper test)
        {
            // Every test counts as visible while the API is missing or not open; otherwise the API
            // decides by GUID.
            return !IsAPIExistAndOpened() || api.IsVisible(test.GUID);
        }

        #endregion
    }
}
