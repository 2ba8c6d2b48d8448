/*
 * Adds to ClashTestsManager the multi-test operations (syncing with the issue tracker,
 * run-and-sync, locking, per-test actions) and the setters for individual test settings. Sync and
 * run-and-sync each check the API, show pre-operation warnings, optionally ask the user through
 * ClashTestsSyncPreviewPopup, and then hand off to ClashHelper. Most setters go through
 * SetClashTestValueGenericSync with a private Internal method that writes the value into the
 * test's revision customization and logs failures. The async void setters queue their API call on
 * SceneOperationsQueue and report only through resultHandler. On success they update
 * labelsTracker, fix issue-automation stamp references or notify listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using aux;
using UnityEngine;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using amazon.lib;
using ClashDetection.IssueAutomation;

namespace ClashDetection
{
    public partial class ClashTestsManager : IClashTestsManager
    {
        /// <summary>
        /// The API check and the warnings dialog run before any work is queued. A false result from
        /// either ends the method silently.
        /// </summary>
        public async Task SyncTestsWithIT(List<IClashesTest> clashTests, ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration = null)
        {
            // An empty list returns at once, so no popup or queued operation is ever started for
            // it.
            if (clashTests.Count < 1)
                return;

            if (!IsAPIExistAndOpened())
                return;

            if (!await TryToShowErrorsAndWarningsBeforeOperation(OperationCD.SYNC, clashTests, overrideClashIssueGeneration))
                return;

            // Gathers preview data on the scene operations queue. An exception is turned into
            // UNHANDLED_EXCEPTION with an empty message and null previews, so it falls through to
            // the error box below.
            var (result, error, previewDatas) = await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                "Get test stats before sync",
                async token => await PerformClashTestsAction(clashTests, overrideClashIssueGeneration, token),
                ex => (Result.UNHANDLED_EXCEPTION, string.Empty, null)
            );

            if (result == Result.OK)
            {
                bool isSyncPacked;
                bool isConfirmed;

                // Null preview data means nothing needs review, so the sync proceeds as confirmed
                // and packed without showing the popup.
                if (previewDatas != null)
                {
                    (isConfirmed, isSyncPacked) = await Singleton<ClashTestsSyncPreviewPopup>.Instance.OpenAsync(previewDatas);
                }
                else
                {
                    isConfirmed = true;
                    isSyncPacked = true;
                }

                if (isConfirmed)
                {
                    // The sync runs under the project-or-app cancellation token, not the queue
                    // token used for the preview.
                    await ClashHelper.RunSyncClashTestsProcessAsync(
                        clashTests,
                        isSyncPacked,
                        overrideClashIssueGeneration,
                        null,
                        ProjectHelperShared.ProjectOrAppCancellationToken,
                        null);
                }
            }
            else if(result != Result.USER_CANCEL)
            {
                await SingletonShared<IMessageBoxAsync>.Instance.ShowError(error, UserText.Cancel);
            }
        }

        /// <summary>
        /// Locks the tests, then loads each one in turn and runs the check on manually removed,
        /// closed or reopened issues. Returns OK only if every step succeeds. It stops at the first
        /// cancel or failure.
        /// </summary>
        private static async Task<(Result, string)> LockClashTestsAndCheckManualRemovedClosedReopenedIssues(CancellationToken token, List<IClashesTest> clashTests)
        {
            // localTests holds the tests that are not local, and only these are sent to
            // LockTestsAsync. If any test is local, the count differs, and the user must have the
            // right to create tests.
            var localTests = clashTests.FindAll(c => !c.IsLocal);
            if (localTests.Count != clashTests.Count && !api.IsEnableCreateTest())
                return (Result.UNHANDLED_EXCEPTION, UserText.ClashDetection_HasntRightsToCreateClashTest);

            var lockInfo = await api.LockTestsAsync(token, localTests);
            if (lockInfo.IsUserCancel)
                return (Result.USER_CANCEL, string.Empty);

            if (!lockInfo.IsOk)
            {
                // Picks the singular message with the test's name for one test, and otherwise the
                // plural message with the count. For example, three tests give the plural text
                // formatted with 3 and the lock's user info.
                string errorText = clashTests.Count == 1 ?
                    string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests[0].Name, lockInfo.UserInfo) :
                    string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, lockInfo.UserInfo);

                return (lockInfo.res, errorText);
            }

            foreach (IClashesTest test in clashTests)
            {
                // The loaded flag makes sure CloseTest is called only for a test that was actually
                // opened. It is called even when the issue check afterwards fails or is cancelled.
                bool loaded = false;

                var loadResult = await api.LoadTestAsync(token, test);
                if (loadResult.IsOk)
                {
                    loaded = true;

                    // loadResult is reused to hold the check's outcome, so the cancel and failure
                    // checks below cover both the load and the check.
                    ProgressData prgData = new ProgressData(test.Name);
                    (loadResult, _) = await api.CheckManualRemovedClosedReopenedIssuesAsync(token, prgData);
                }

                if (loaded)
                    api.CloseTest();

                if (loadResult.IsUserCancel)
                    return (Result.USER_CANCEL, string.Empty);

                if (!loadResult.IsOk)
                    return (loadResult.res, UserText.ClashDetection_CantLoadIssues);
            }

            return (Result.OK, string.Empty);
        }

        /// <summary>
        /// Unlike SyncTestsWithIT, there is no empty-list guard here. TrueForAll returns true for
        /// an empty list, so an empty list skips the popup and goes straight to the process.
        /// </summary>
        public async Task RunClashTestsAndSyncWithIT(List<IClashesTest> clashTests)
        {
            if (!IsAPIExistAndOpened())
                return;

            if (!await TryToShowErrorsAndWarningsBeforeOperation(OperationCD.CD_AND_SYNC, clashTests))
                return;

            bool isPack;
            bool isConfirmed;

            // When every test is set to sync all clashes, there is nothing to choose, so the popup
            // is skipped and the sync runs unpacked.
            if (clashTests.TrueForAll(t => t.Revision.Customization.IssueAutomation.IsSyncAllClashes))
            {
                isPack = false;
                isConfirmed = true;
            }
            else
            {
                (isConfirmed, isPack) = await Singleton<ClashTestsSyncPreviewPopup>.Instance.OpenForRunAndSyncAsync(clashTests);
            }

            if (isConfirmed)
            {
                await ClashHelper.RunClashDetectionAndSyncProcess(
                    clashTests,
                    isPack,
                    null,
                    ProjectHelperShared.ProjectOrAppCancellationToken,
                    null);
            }
        }

        /// <summary>
        /// Runs action on each test that is local or locked by the current user. Around the action
        /// it loads the test, closes it, optionally commits it and optionally records the last
        /// issue-tracker synced result state. Results are stored in order of processing, not by
        /// input position. Skipped tests leave trailing entries of the array at their default
        /// value. For example, with three tests where only the first and third qualify, indices 0
        /// and 1 are filled and index 2 stays default. callback runs once after all tests.
        /// </summary>
        private async Task<ActionWithTestsResult[]> DoActionWithClashTestsThatNeedToBeOpened(List<IClashesTest> tests, eClashTestChangedField changedField, CancellationToken token, Func<IClashesTest, CancellationToken, Task<ResultInfo>> action,
            Action callback, bool refreshTestLastITSyncedResultState = false, bool commitTests = false)
        {
            ActionWithTestsResult[] outResult = new ActionWithTestsResult[tests.Count];

            int currentIndex = 0;
            foreach (var test in tests)
            {
                var testAndRelinquishResult = new ActionWithTestsResult();
                // A per-test copy of the flags, so that adding LastITSyncResultState for one test
                // does not leak into the notifications for later tests.
                var fieldForCurrentTest = changedField;

                if (test.IsLocal || (test.IsLocked && test.IsLockedByMe))
                {
                    // Stays Guid.Empty unless the state is read below.
                    var newLastSyncITResultState = Guid.Empty;

                    var loadResult = await TryToLoadClashTestAsync(test, token);
                    var testResult = loadResult.Result;

                    // Checked both before and after the action, so a cancellation that arrives
                    // during loading or during the action turns a successful result into
                    // USER_CANCEL.
                    if (testResult.IsOk && token.IsCancellationRequested)
                        testResult = new ResultInfo(Result.USER_CANCEL);

                    if (testResult.IsOk)
                        testResult = await action?.Invoke(test, token);

                    if (testResult.IsOk && token.IsCancellationRequested)
                        testResult = new ResultInfo(Result.USER_CANCEL);

                    // The revision's result state is read here, while the test is still loaded,
                    // before CloseTest on the following lines.
                    if (testResult.IsOk && refreshTestLastITSyncedResultState)
                        newLastSyncITResultState = api.CurrentRevision.ResultState;

                    // Close only if this call actually loaded the test.
                    if (loadResult.Loaded)
                        api.CloseTest();

                    var relinquishResult = new ResultInfo(Result.OK);

                    // Commit runs whenever commitTests is set, even if the action failed or was
                    // cancelled. Its outcome is kept separately as the relinquish result.
                    if (commitTests)
                        relinquishResult = await api.CommitTestAsync(token, test);

                    // The recorded state is saved only after a successful action. Only a
                    // successful save adds LastITSyncResultState to the change flags sent to
                    // listeners.
                    if (testResult.IsOk && refreshTestLastITSyncedResultState)
                    {
                        testResult = await api.SetTestLastITSyncedResultStateAsync(token, test, newLastSyncITResultState);

                        if (testResult.IsOk)
                            fieldForCurrentTest |= eClashTestChangedField.LastITSyncResultState;
                    }

                    ClashAutomationProcessBase.LogTheOutcome(testResult, relinquishResult);
                    // Listeners are notified for every processed test, including ones whose action
                    // failed.
                    NotifyListenersOfClashTestChange(test.GUID, fieldForCurrentTest, eChangeFieldSource.Local);

                    testAndRelinquishResult.TestResult = testResult;
                    testAndRelinquishResult.RelinquishResult = relinquishResult;

                    outResult[currentIndex] = testAndRelinquishResult;
                    currentIndex++;
                }
            }

            callback?.Invoke();
            return outResult;
        }

        /// <summary>
        /// Locks the non-local tests and reports one overall result, always returning the full
        /// input list as the third element. If breakOnAnyError is set, any lock failure is fatal.
        /// Otherwise a failure is tolerated when the failed test is already locked by the current
        /// user.
        /// </summary>
        public async Task<(Result, string, IReadOnlyList<IClashesTest>)> RequestLockClashTests(CancellationToken token, IReadOnlyCollection<IClashesTest> clashTests, bool breakOnAnyError)
        {
            var localTests = clashTests.ToList().FindAll(c => !c.IsLocal);
            // Same rule as in the private lock-and-check method: local tests in the set need the
            // right to create tests.
            if (localTests.Count != clashTests.Count && !api.IsEnableCreateTest())
                return (Result.UNHANDLED_EXCEPTION, UserText.ClashDetection_HasntRightsToCreateClashTest, clashTests.ToList());

            var lockInfo = await api.LockTestsAsync(token, localTests, breakOnAnyError);
            if (lockInfo.IsUserCancel)
                return (Result.USER_CANCEL, string.Empty, clashTests.ToList());

            if (breakOnAnyError && !lockInfo.IsAllOk)
            {
                // The message is singular, with the first test's name, when the collection has one
                // test, and plural with the count otherwise.
                string errorText = clashTests.Count == 1 ?
                    string.Format(UserText.ClashDetection_CantCheckoutTest, clashTests.First().Name, lockInfo.result.UserInfo) :
                    string.Format(UserText.ClashDetection_CantCheckoutTests, clashTests.Count, lockInfo.result.UserInfo);

                return (Result.UNHANDLED_EXCEPTION, errorText, clashTests.ToList());
            }

            if (!breakOnAnyError && !lockInfo.IsAllOk)
            {
                // Each failure is logged. The first failed test not locked by the current user
                // ends the loop with a "can't get access" message naming that test.
                foreach(var item in lockInfo.FailureInfoList)
                {
                    Debug.LogError("Can't get access for test: " + item.sFailedTestGUID + item.issueFailedInfo.sError + item.issueFailedInfo.issueList.Count);
                    var failTest = clashTests.First(t => t.GUID == item.sFailedTestGUID);
                    if(failTest != null)
                    {
                        if(!failTest.IsLockedByMe)
                        {
                            return (Result.UNHANDLED_EXCEPTION, string.Format(UserText.ClashDetection_CantGetAccess, failTest.Name), clashTests.ToList());
                        }
                        
                    }
                }
            }

            return (Result.OK, string.Empty, clashTests.ToList());
        }

        #region Set Clash Test Values

        /// <summary>
        /// Grouping uses the generic setter with the Other change flag.
        /// </summary>
        public ResultInfo SetClashTestGrouping(IClashesTest clashTest, ClashesGrouping grouping, bool isFlushChanges = true)
        {
            return SetClashTestValueGenericSync(clashTest, SetClashTestGroupingInternal, grouping, isFlushChanges, eClashTestChangedField.Other);
        }

        /// <summary>
        /// Passes false as the second argument to SetGrouping. A failure is logged and still
        /// returned to the caller.
        /// </summary>
        private ResultInfo SetClashTestGroupingInternal(IClashesTest clashTest, ClashesGrouping grouping)
        {
            ResultInfo res = clashTest.Revision.Customization.SetGrouping(grouping, false);
            if (!res.IsOk)
            {
                Debug.LogError("Can't set grouping. Error: " + res.ToString());
            }

            return res;
        }

        public ResultInfo SetClashTestClashNaming(IClashesTest clashTest, SClashesTestClashNaming clashNaming, bool isFlushChanges = true)
        {
            // isFlushChanges is passed both to the generic setter and, through the lambda, to the
            // customization call itself.
            return SetClashTestValueGenericSync(clashTest, (t, v) => SetClashTestClashNamingInternal(t, v, isFlushChanges), clashNaming, isFlushChanges, eClashTestChangedField.Other);
        }

        private ResultInfo SetClashTestClashNamingInternal(IClashesTest clashTest, SClashesTestClashNaming clashNaming, bool isFlushChanges)
        {
            ResultInfo res = clashTest.Revision.Customization.SetClashNaming(clashNaming, isFlushChanges);
            if (!res.IsOk)
            {
                Debug.LogError("Can't set clash naming. Error: " + res.ToString());
            }

            return res;
        }

        public ResultInfo SetClashTestAutomation(IClashesTest clashTest, SClashesTestIssueAutomation automation, bool isFlushChanges = true)
        {
            return SetClashTestValueGenericSync(clashTest, (t, v) => SetClashTestAutomationInternal(t, v, isFlushChanges), automation, isFlushChanges, eClashTestChangedField.IssueAutomation);
        }

        /// <summary>
        /// Stamp references in the automation are repaired before the value is stored. The out
        /// value of TryFixStampRefs is discarded.
        /// </summary>
        private ResultInfo SetClashTestAutomationInternal(IClashesTest clashTest, SClashesTestIssueAutomation automation, bool isFlushChanges)
        {
            automation = IssueAutomationHelperShared.TryFixStampRefs(automation, out _);
            return clashTest.Revision.Customization.SetIssueAutomation(automation, isFlushChanges);
        }
        /// <summary>
        /// Bypasses the generic setter. It does its own API check and notifies listeners with the
        /// IssueAutomation flag only when the call succeeds and isFlushChanges is set.
        /// </summary>
        public ResultInfo SetClashTestAutomationLocationFiltersOnly(IClashesTest clashTest, SClashesTestIssueAutomation automation, bool isFlushChanges = true)
        {
            if (!IsAPIExistAndOpened())
                return cantGetAPIResult;

            var res = clashTest.Revision.Customization.SetLocationFiltersAutomation(automation, isFlushChanges);
            if (res.IsOk & isFlushChanges)
                NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.IssueAutomation, eChangeFieldSource.Local);

            return res;
        }

        public ResultInfo SetClashTestMetadata(IClashesTest clashTest, SClashesTestClashMetadata metaData, bool isFlushChanges = true)
        {
            return SetClashTestValueGenericSync(clashTest, (t, v) => SetClashTestMetadataInternal(t, v, isFlushChanges), metaData, isFlushChanges, eClashTestChangedField.Other);
        }

        private ResultInfo SetClashTestMetadataInternal(IClashesTest clashTest, SClashesTestClashMetadata metaData, bool isFlushChanges)
        {
            ResultInfo res = clashTest.Revision.Customization.SetClashMetadata(metaData, isFlushChanges);
            if (!res.IsOk)
            {
                Debug.LogError("Can't set metadata. Error: " + res.ToString());
            }

            return res;
        }

        /// <summary>
        /// With isCustom, the values go into a per-test level model. Otherwise they are written as
        /// project-wide defaults and applied, and the test receives a newly constructed level model
        /// without those values.
        /// </summary>
        public ResultInfo SetClashTestLevels(IClashesTest clashTest, bool isCustom, bool isUseLevelAbovePoint, ralveto.Project.Props5.EntityIdNamed descriptor)
        {
            ClashesTestLevelModel levelInfo = new ClashesTestLevelModel();

            if (isCustom)
            {
                levelInfo.IsUseLevelAboveClash = isUseLevelAbovePoint;
                levelInfo.LinkIdNamed = descriptor;
            }
            else
            {
                // Builds the project-level default level settings from the same two inputs.
                project.settings.LevelModel defaultValues = new()
                {
                    IsUseLevelAbovePoint = isUseLevelAbovePoint,
                    LinkIdNamed = descriptor
                };

                // ApplyChanges follows the assignment so the new defaults take effect.
                project.settings.VisualTabModelImpl.Instance.Level = defaultValues;
                project.settings.VisualTabModelImpl.Instance.ApplyChanges();
            }

            return SetClashTestLevels(clashTest, levelInfo);
        }

        /// <summary>
        /// Change flag LevelModel lets listeners tell level edits from other setting changes.
        /// </summary>
        public ResultInfo SetClashTestLevels(IClashesTest clashTest, ClashesTestLevelModel levels, bool isFlushChanges = true)

        {
            return SetClashTestValueGenericSync(clashTest, (t, v) => SetClashTestLevelsInternal(t, v, isFlushChanges), levels, isFlushChanges, eClashTestChangedField.LevelModel);
        }

        private ResultInfo SetClashTestLevelsInternal(IClashesTest clashTest, ClashesTestLevelModel levels, bool isFlushChanges)
        {
            ResultInfo res = clashTest.Revision.Customization.SetLevelModel(levels, isFlushChanges);
            if (!res.IsOk)
            {
                Debug.LogError("Can't set clash level. Error: " + res.ToString());
            }

            return res;
        }

        /// <summary>
        /// Same split as SetClashTestLevels. Custom values go into the test's grid model, and
        /// otherwise they become project defaults applied through VisualTabModelImpl. The test then
        /// gets a newly constructed grid model.
        /// </summary>
        public ResultInfo SetClashTestGrids(IClashesTest clashTest, bool isCustom, bool isStoreGridIntersectionsInProximity, float proximityOfGridIntersections, List<ralveto.Project.Props5.EntityIdNamed> descriptors)
        {
            ClashesTestGridModels gridInfo = new ClashesTestGridModels();

            if (isCustom)
            {
                gridInfo.IsStoreGridIntersectionsInProximity = isStoreGridIntersectionsInProximity;
                gridInfo.LinkIdNameds = descriptors;
                gridInfo.ProximityOfGridIntersections = proximityOfGridIntersections;
            }
            else
            {
                project.settings.GridModels defaultValues = new()
                {
                    IsStoreGridIntersectionsInProximity = isStoreGridIntersectionsInProximity,
                    LinkIdNameds = descriptors,
                    ProximityOfGridIntersections = proximityOfGridIntersections
                };

                project.settings.VisualTabModelImpl.Instance.Grids = defaultValues;
                project.settings.VisualTabModelImpl.Instance.ApplyChanges();
            }

            return SetClashTestGrids(clashTest, gridInfo);
        }

        public ResultInfo SetClashTestGrids(IClashesTest clashTest, ClashesTestGridModels grids, bool isFlushChanges = true)
        {
            // Uses the GridModels change flag for listeners.
            return SetClashTestValueGenericSync(clashTest, (t, v) => SetClashTestGridsInternal(t, v, isFlushChanges), grids, isFlushChanges, eClashTestChangedField.GridModels);
        }

        private ResultInfo SetClashTestGridsInternal(IClashesTest clashTest, ClashesTestGridModels grids, bool isFlushChanges)
        {
            ResultInfo res = clashTest.Revision.Customization.SetGridModels(grids, isFlushChanges);
            if (!res.IsOk)
            {
                Debug.LogError("Can't set grids. Error: " + res.ToString());
            }

            return res;
        }

        public ResultInfo SetClashTestClashIssueViewSettings(IClashesTest clashTest, SClashesTestIssueViewSettings settings, bool isFlushChanges = true)
        {
            // View settings are reported to listeners under the generic Other flag.
            return SetClashTestValueGenericSync(clashTest, (t, v) => SetClashTestClashIssueViewSettingsInternal(t, v, isFlushChanges), settings, isFlushChanges, eClashTestChangedField.Other);
        }

        private ResultInfo SetClashTestClashIssueViewSettingsInternal(IClashesTest clashTest, SClashesTestIssueViewSettings settings, bool isFlushChanges)
        {
            ResultInfo res = clashTest.Revision.Customization.SetIssueViewSettings(settings, isFlushChanges);
            if (!res.IsOk)
            {
                Debug.LogError("Can't set clash/issue view. Error: " + res.ToString());
            }

            return res;
        }

        /// <summary>
        /// Forwards the editors list to the API. There is no result check or listener notification
        /// here.
        /// </summary>
        private async Task SetClashTestEditorsAsync(CancellationToken token, IClashesTest clashTest, List<SClashesTestEditor> editors)
        {
            await api.SetTestEditorsAsync(token, clashTest, editors);
        }

        /// <summary>
        /// async void, so the outcome reaches the caller only through resultHandler. The rename
        /// itself runs on the scene operations queue.
        /// </summary>
        public async void SetClashTestName(IClashesTest clashTest, string name, bool isFlushChanges = true, Action<ResultInfo> resultHandler = null)
        {
            // An unchanged name makes no API call. The handler gets UNHANDLED_EXCEPTION with the
            // message "Same name".
            if (clashTest.Name == name)
            {
                resultHandler?.Invoke(new ResultInfo(Result.UNHANDLED_EXCEPTION, "Same name"));
                return;
            }

            if (IsAPIExistAndOpened())
            {
                ResultInfo res = await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                 "Renaming clash test",
                 cancellationToken => api.SetTestNameAsync(cancellationToken, clashTest, name)
             );

                if (!res.IsOk)
                {
                    Debug.LogError("Can't change clash test \"" + clashTest.Name + "\" name. Error : " + res.ToString());
                }
                else if (isFlushChanges)
                {
                    // After a successful rename with flushing on, stamp references in issue
                    // automation are fixed before listeners hear of the change.
                    FixIssueAutomationStampRefs(clashTest);
                    NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Other, eChangeFieldSource.Local);
                }

                resultHandler?.Invoke(res);
                return;
            }

            resultHandler?.Invoke(cantGetAPIResult);
        }

        /// <summary>
        /// Sets labels for several tests in one queued operation, with labels for each test taken
        /// from labelsGetter. It reports one ResultInfo per handled test. If the queued work
        /// throws, the handler receives null.
        /// </summary>
        public async void SetClashTestsLabels(IEnumerable<IClashesTest> clashTests, Func<IClashesTest, List<string>> labelsGetter, Action<List<ResultInfo>> resultHandler = null)
        {
            if (IsAPIExistAndOpened())
            {
                List<ResultInfo> results = await SceneOperationsQueue.Instance.EnqueueThreadingOperation<List<ResultInfo>>(
                    "Set clash test labels",
                    async cancellationToken =>
                    {
                        List<IClashesTest> affectedTests = new List<IClashesTest>();
                        List<ResultInfo>   results       = new List<ResultInfo>();
                        foreach (var clashTest in clashTests)
                        {
                            // On cancellation the loop stops, so the result list can be shorter
                            // than the input.
                            if (cancellationToken.IsCancellationRequested)
                                break;

                            // A null entry adds an error result and is skipped, so it does not
                            // abort the remaining tests.
                            if (clashTest == null)
                            {
                                results.Add(new ResultInfo(Result.UNHANDLED_EXCEPTION, "Clash test == null"));
                                continue;
                            }

                            var labels = labelsGetter.Invoke(clashTest);
                            var res    = await api.SetTestTagsAsync(cancellationToken, clashTest, labels);
                            if (!res.IsOk)
                            {
                                Debug.LogError("Can't set clash test \"" + clashTest.Name + "\" labels. Error : " + res.ToString());
                            }
                            else
                            {
                                FixIssueAutomationStampRefs(clashTest);
                                affectedTests.Add(clashTest);
                            }

                            // The labels tracker is refreshed for every non-null test, whether or
                            // not the API call succeeded.
                            labelsTracker.UpdateFrom(clashTest);
                            results.Add(res);
                        }

                        // Notifications are sent after the loop and only for tests whose labels
                        // were set successfully.
                        foreach (IClashesTest clashTest in affectedTests)
                        {
                            NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Labels, eChangeFieldSource.Local);
                        }

                        return results;
                    },
                    ex => null
                );

                resultHandler?.Invoke(results);
                return;
            }

            // Without an open API, the handler gets a single-element list holding the
            // can't-get-API result.
            resultHandler?.Invoke(new List<ResultInfo>(1)
            {
                cantGetAPIResult
            });
        }

        /// <summary>
        /// Single-test version of the label setter. Here notification and the stamp-reference fix
        /// also depend on isFlushChanges.
        /// </summary>
        public async void SetClashTestLabels(IClashesTest clashTest, List<string> labels, bool isFlushChanges = true, Action<ResultInfo> resultHandler = null)
        {
            if (IsAPIExistAndOpened())
            {
                var res = await SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                    "Set clash test labels",
                    cancellationToken => api.SetTestTagsAsync(cancellationToken, clashTest, labels)
                );

                // The tracker is updated before the result is checked, so it reflects the test's
                // state after both success and failure.
                labelsTracker.UpdateFrom(clashTest);

                if (!res.IsOk)
                {
                    Debug.LogError("Can't set clash test \"" + clashTest.Name + "\" labels. Error : " + res.ToString());
                }
                else if (isFlushChanges)
                {
                    FixIssueAutomationStampRefs(clashTest);
                    NotifyListenersOfClashTestChange(clashTest.GUID, eClashTestChangedField.Labels, eChangeFieldSource.Local);
                }

                resultHandler?.Invoke(res);
                return;
            }

            resultHandler?.Invoke(cantGetAPIResult);
        }

        /// <summary>
        /// The whole customization object is applied through the generic setter under the Other
        /// change flag.
        /// </summary>
        public ResultInfo SetClashTestCustomization(IClashesTest clashTest, ClashTestCustomization customizationInfo, bool isFlushChanges = true)
        {
            return SetClashTestValueGenericSync(clashTest, SetClashTestCustomizationInternal, customizationInfo, isFlushChanges, eClashTestChangedField.Other);
        }

        #endregion
    }
}
