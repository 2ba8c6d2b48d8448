/*
 * Syncs a set of clash tests to IT one after another, reporting weighted progress and collecting
 * per-test statistics. Run brackets the work: it marks selection as changing, saves the tree model
 * selection, reloads unloaded links and calls SyncClashTests. It then restores the link load state
 * and the saved selection, stopping at the first failed step and returning that step's result. For
 * each eligible test, SyncClashTests loads the test, polls the ClashesAPI sync while feeding
 * GetProgressAndText output to the reporter, then closes the test. Unless an override is supplied,
 * it also commits the test and records its last synced result state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using aux;
using ClashDetection;

using UnityEngine;
using amazon.lib;
using static Evvirel.Clashes.ClashesAPI;
using vim.AppOp;

public class SyncClashTestsProcess : ClashAutomationProcessBase
{
    const float mainOperationPrc = 1;

    /// <summary>
    /// Passed unchanged to SyncITAsync for every test.
    /// </summary>
    bool reviewedOnlyForManualTest;

    /// <summary>
    /// When non-null, the commit and the last-synced-state update are skipped for every test.
    /// </summary>
    ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration;

    /// <summary>
    /// Weights of one test's phases within its share of the progress: checkout 0.04, sync 0.92 and
    /// commit 0.04, which add up to about 1.
    /// </summary>
    const float testCheckoutPrc = 0.04f;
    const float syncPrc = 0.91999996f;
    const float testCommitPrc = 0.04f;

    public override string operationName => localizedStrings.syncToIT;
    protected override string operationNameXofYTest => localizedStrings.syncToITXofY;
    public override ClashHelperShared.CD_Operation operationType => ClashHelperShared.CD_Operation.SYNC;

    public SyncClashTestsProcess(IReadOnlyCollection<IClashesTest> clashTests, bool reviewedOnlyForManualTest, ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration, bool breakOnAnyError) : base(clashTests, breakOnAnyError)
    {
        this.reviewedOnlyForManualTest = reviewedOnlyForManualTest;
        this.overrideClashIssueGeneration = overrideClashIssueGeneration;
    }

    public override async Task<ResultInfo> Run(Context ctx, IInteractableProgressReporter pr)
    {
        // Resources are captured before any step, so the finally block disposes them on every
        // exit, including thrown exceptions and skipped steps.
        DisposableCollection resources = CaptureResources(clashTests);

        try
        {
            bool skip = false;
            ProgressHelperShared.ReportOperation(pr, operationName);
            ClashHelper.SetIsChangingSelectionState(true);
            SaveTreeModelSelection();
            ResultInfo res = ResultInfo.Ok;

            // Each step runs only if all earlier ones succeeded. res keeps the first failing
            // result, and that is what Run returns.
            res = await ReloadTheLinksIfAnyUnloaded(ctx, pr);

            if (!res.IsOk)
            {
                skip = true;
            }

            ProgressHelperShared.ReportProgress(pr, 0);

            if (!skip)
            {
                res = await SyncClashTests(ctx, pr, clashTests, ClashTestsManager.eClashTestChangedField.None);
                skip = !res.IsOk;
            }

            if (!skip)
            {
                res = await RestoreLinksIsLoadState(ctx, pr);
                skip = !res.IsOk;
            }

            if (!skip)
            {
                res = await RestoreTreeModelSelection();
                skip = !res.IsOk;
            }

            // Cleared once the step chain ends, whether or not a step failed.
            ClashHelper.SetIsChangingSelectionState(false);

            if (!skip)
            {
                ProgressHelperShared.ReportProgress(pr, 1);
            }

            return res;
        }
        finally
        {
            resources?.Dispose();
        }
    }

    async Task<ResultInfo> SyncClashTests(Context ctx, IProgressReporter pr, IEnumerable<IClashesTest> tests, ClashTestsManager.eClashTestChangedField changedField)
    {
        StringBuilder detailBuilder = new StringBuilder();
        // This run's progress is laid on top of whatever the reporter showed on entry.
        float beforeCycleProgress = pr.Progress;
        foreach (var test in tests)
        {
            if (ctx.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            // The X of Y label is shown only when there are two or more tests.
            if (clashTests.Count >= 2)
            {
                ProgressHelperShared.ReportOperation(pr, string.Format(operationNameXofYTest, currentTestIndex + 1, clashTests.Count));
            }

            float alreadyCompletedTestsPersents = (float)currentTestIndex / clashTests.Count;

            // Overall progress is start + (finished tests + this test's phase fraction) / count.
            // Example: with four tests and currentTestIndex 1, a test that is checked out with
            // sync half done has phase 0.04 + 0.46 = 0.5, giving start + 0.25 + 0.125.
            void ReportTestProgress(bool isCheckedOut, float sync_Progress, bool isCommited, bool isLastSyncSet)
            {
                ProgressHelperShared.ReportProgress(pr, beforeCycleProgress + mainOperationPrc * (alreadyCompletedTestsPersents + GetClashTestMainProgress(isCheckedOut, sync_Progress, isCommited, isLastSyncSet) / clashTests.Count));
            }

            RunTestStat totalStat = new RunTestStat(test.Name);
            ClashTestsManager.eClashTestChangedField fieldForCurrentTest = changedField;

            // Only locked or local tests are synced. The rest are passed over with no stats, no
            // notification and no advance of currentTestIndex.
            if (TestIsLockedOrLocal(test))
            {
                ClashTestsManager.LoadClashResult loadResult = await TryToLoadClashTestAsync(ctx, pr, test, checkedOut => ReportTestProgress(checkedOut, 0f, false, false));
                amazon.lib.ResultInfo testResult = loadResult.Result;

                if (testResult.IsOk)
                {
                    currentTestProgress = new ProgressData(test.Name);

                    var operation = Evvirel.Clashes.ClashesAPI.Instance.SyncITAsync(
                        ctx.CancellationToken,
                        reviewedOnlyForManualTest,
                        overrideClashIssueGeneration,
                        currentTestProgress,
                        false);

                    // The sync is polled rather than awaited, so the progress text and bar refresh
                    // on each pass. Task.Yield lets other work run between passes.
                    while (!operation.IsCompleted)
                    {
                        GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out float testPrc);
                        ProgressHelperShared.ReportInformation(pr, detailBuilder.ToString());
                        ReportTestProgress(true, testPrc, false, false);
                        await Task.Yield();
                    }

                    testResult = operation.Result.Item1;
                    totalStat.Add(operation.Result.Item2);
                }

                // A cancel arriving during a successful sync still turns the result into
                // UserCancel.
                if (testResult.IsOk && ctx.CancellationToken.IsCancellationRequested)
                {
                    testResult = ResultInfo.UserCancel;
                }

                ReportTestProgress(true, 1f, false, false);

                System.Guid newLastSyncITResultState = System.Guid.Empty;

                // The result state is read while the test is still open, before CloseTest. It
                // stays Guid.Empty when the sync failed.
                if (testResult.IsOk)
                {
                    newLastSyncITResultState = api.CurrentRevision.ResultState;
                }

                // The test is closed only when loadResult reports that it was loaded here.
                if (loadResult.Loaded)
                {
                    api.CloseTest();
                }

                ResultInfo commitResult;

                // Without an override, the test is committed unless the run was cancelled. If the
                // sync succeeded, the captured state is then stored as the test's last IT synced
                // result state, and success adds LastITSyncResultState to the change notification.
                if (overrideClashIssueGeneration == null)
                {
                    if (!ctx.CancellationToken.IsCancellationRequested)
                    {
                        ProgressHelperShared.ReportInformation(pr, "\"" + test.Name + "\", " + aux.UserText.ClashDetection_Relinquish);

                        commitResult = await api.CommitTestAsync(ctx.CancellationToken, test);

                        ReportTestProgress(true, 1f, true, false);
                    }
                    else
                    {
                        commitResult = ResultInfo.UserCancel;
                    }

                    if (testResult.IsOk)
                    {
                        UnityEngine.Debug.Log("SYNC: SetTestLastITSyncedResultStateAsync");
                        testResult = await api.SetTestLastITSyncedResultStateAsync(ctx.CancellationToken, test, newLastSyncITResultState);
                        UnityEngine.Debug.Log($"SYNC: SetTestLastITSyncedResultStateAsync - {testResult.res}");

                        if (testResult.IsOk)
                        {
                            fieldForCurrentTest |= ClashTestsManager.eClashTestChangedField.LastITSyncResultState;
                        }

                        if (testResult.IsOk && ctx.CancellationToken.IsCancellationRequested)
                        {
                            testResult = amazon.lib.ResultInfo.UserCancel;
                        }
                    }
                }
                else
                {
                    commitResult = ResultInfo.Ok;
                }

                ReportTestProgress(true, 1f, true, true);

                // Every processed test, successful or not, notifies listeners, logs its outcome
                // and adds its stats before the index advances.
                clashTestsResources.NotifyClashTestChanged(test.GUID, fieldForCurrentTest);
                LogTheOutcome(testResult, commitResult);
                totalStat.TestResult = testResult;
                totalStat.RelinquishResult = commitResult;
                stats.Add(totalStat);

                currentTestIndex++;
            }
        }

        // Per-test failures stay in stats; the method itself returns only UserCancel or Ok.
        if (ctx.CancellationToken.IsCancellationRequested)
        {
            return amazon.lib.ResultInfo.UserCancel;
        }

        return amazon.lib.ResultInfo.Ok;
    }

    const float changingExistingIssuesPersents = 0.3f;
    const float newIssuesCreationPersents = 0.7f;

    static float GetClashTestMainProgress(bool isCheckedOut = false, float sync_Progress = 0f, bool isCommited = false, bool isLastSyncSet = false)
    {
        // Sums the weights of completed phases plus the sync fraction. For example, checked out
        // with sync at 1 and committed gives 0.04 + 0.92 + 0.04, about 1.
        float persents = 0f;
        if (isCheckedOut) { persents += testCheckoutPrc; }
        persents += sync_Progress * syncPrc;
        if (isCommited) { persents += testCommitPrc; }
        if (isLastSyncSet) { persents += syncPrc; }
        return persents;
    }


    public static void GetProgressAndText(ProgressData currentTestProgress, StringBuilder detailBuilder, LocalizedStrings loc, ref bool loggedError, out float Progress)
    {
        void AddClashTestName(StringBuilder strBuilder)
        { strBuilder.Append($"\"{currentTestProgress.clashTestName}\"."); }
        void AddLineUpdatingIssues(StringBuilder strBuilder)
        {
            // Advanced automation text takes priority. Otherwise a screenshot count is shown while
            // existing issues are still being updated. After that comes a created X of Y count
            // while new issues remain, and finally a generic processing line.
            if (currentTestProgress.RunningAdvancedAutomation)
            {
                strBuilder.Append(loc.runningAdvancedAutomation);
            }
            else if (currentTestProgress.changeExistingIssuesInIT_Progress < 1)
            {
                if (currentTestProgress.stats.screenshotsTaken > 0)
                { strBuilder.Append(string.Format(loc.closingUpdatingIssuesScreenshots, currentTestProgress.stats.screenshotsTaken)); }
                else
                { strBuilder.Append(loc.closingUpdatingIssues); }
            }
            else
            {
                if (currentTestProgress.toCreateNewIssues > currentTestProgress.createdNewIssues)
                { strBuilder.Append(string.Format(loc.creatingNewIssues, currentTestProgress.createdNewIssues, currentTestProgress.toCreateNewIssues)); }
                else
                { strBuilder.Append(loc.processing); }
            }
        }
        // Progress is 0 while loading and for any unexpected state; only PROCESSING_ISSUES
        // computes a fraction.
        Progress = 0f;
        detailBuilder.Clear();
        AddClashTestName(detailBuilder);
        detailBuilder.Append(" ");

        switch (currentTestProgress.state)
        {
            case ProgressState.LOADING_ISSUES:
                detailBuilder.Append(loc.loadingIssues);
                break;
            case ProgressState.PROCESSING_ISSUES:
                // 30% tracks changes to existing issues and 70% tracks new issue creation. With
                // nothing to create, half of that 70% is added. Example: existing changes at 1
                // with 3 of 6 created gives 0.3 + 0.35 = 0.65.
                Progress = changingExistingIssuesPersents * currentTestProgress.changeExistingIssuesInIT_Progress;

                if (currentTestProgress.toCreateNewIssues > 0)
                {
                    Progress += newIssuesCreationPersents * ((float)currentTestProgress.createdNewIssues / currentTestProgress.toCreateNewIssues);
                }
                else
                {
                    Progress += (newIssuesCreationPersents / 2);
                }

                detailBuilder.Append(" ");
                AddLineUpdatingIssues(detailBuilder);
                break;
            default:
                // loggedError is passed by reference from the caller, so an unexpected state is
                // logged only once while the flag stays set, not on every polling pass.
                if (!loggedError)
                {
                    loggedError = true;
                    UnityEngine.Debug.LogError($"unexpected progress state {currentTestProgress.state}");
                }
                break;
        }
    }

}
