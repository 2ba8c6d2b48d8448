/*
 * Runs clash detection and then issue sync on each given clash test, reporting weighted progress
 * throughout. Run saves the tree selection and reloads unloaded links. It then locks the tests,
 * checks manually removed, closed or reopened issues, runs and syncs, restores link load state and
 * restores the selection, each step only when every earlier one succeeded. For each locked or
 * local test, RunAndSyncClashTests loads it, polls the detection task and then the sync task,
 * closes and commits the test, and uploads the new last-synced result state. The loop updates the
 * fields currentTestIndex, currentTestProgress and stats as it goes.
 */
using ClashDetection;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

using vim.AppOp;
using amazon.lib;
using static ralveto.Project.Props5;
using static Evvirel.Clashes.ClashesAPI;
using aux;

public class ClashDetectionAndSyncProcess : ClashAutomationProcessBase
{
	/// <summary>
	/// Shares of the whole operation: 0.03 for locking and 0.03 for the manual-issue check, leaving
	/// mainOperationPrc = 0.94 for the per-test loop.
	/// </summary>
	const float lockTestsPrc = 0.03f;
	const float checkManualIssuesPrc = 0.03f;
	const float mainOperationPrc = 1f - (lockTestsPrc + checkManualIssuesPrc);
	readonly bool reviewedOnlyForManualTest;

	/// <summary>
	/// Shares of one test's slice: checkout 0.04, detection 0.3, commit 0.04 and last-sync upload
	/// 0.04, so sync gets 1 - 0.42 = 0.58. Constants can be used before they are declared, so this
	/// order doesn't matter.
	/// </summary>
	const float testCheckoutPrc = 0.04f;
	const float clashDetectionPrc = 0.3f;
	const float syncPrc = 1f - testCheckoutPrc - clashDetectionPrc - testCommitPrc - testUploadLastSyncPrc;
	const float testCommitPrc = 0.04f;
	const float testUploadLastSyncPrc = 0.04f;

	public override string operationName => localizedStrings.runAndSync;
	protected override string operationNameXofYTest => localizedStrings.runAndSyncXofY;

	public override ClashHelperShared.CD_Operation operationType => ClashHelperShared.CD_Operation.RUN_SYNC;

	public ClashDetectionAndSyncProcess(System.Collections.Generic.IReadOnlyCollection<IClashesTest> clashTests, bool reviewedOnlyForManualTest, bool breakOnAnyError) : base(clashTests, breakOnAnyError)
	{
		this.reviewedOnlyForManualTest = reviewedOnlyForManualTest;
	}

	public override async Task<ResultInfo> Run(Context ctx, IInteractableProgressReporter pr)
	{
		// Disposed when Run returns, whichever path it takes.
		using var resources = CaptureResources(clashTests);
		ProgressHelperShared.ReportOperation(pr, operationName);
		// The selection-changing flag is cleared below whether or not a step failed, but the tree
		// selection is restored only when every earlier step succeeded.
		ClashHelper.SetIsChangingSelectionState(true);

		SaveTreeModelSelection();

		ResultInfo result = await ReloadTheLinksIfAnyUnloaded(ctx, pr);
		bool anyError = !result.IsOk;

		ProgressHelperShared.ReportProgress(pr, 0);

		// Each step reassigns result, so Run returns the first failure, or the last step's
		// success.
		if (!anyError)
		{
			(result, clashTests) = await LockClashTests(ctx, pr, clashTests, lockTestsPrc);
			anyError = !result.IsOk;
		}

		if (!anyError)
		{
			(result, clashTests) = await CheckManualRemovedClosedReopenedIssues(ctx, pr, clashTests, checkManualIssuesPrc, breakOnAnyError);
			anyError = !result.IsOk;
		}

		if (!anyError)
		{
			result = await RunAndSyncClashTests(ctx, pr, clashTests, ClashTestsManager.eClashTestChangedField.ResultState);
			anyError = !result.IsOk;
		}

		if (!anyError)
		{
			result = await RestoreLinksIsLoadState(ctx, pr);
			anyError = !result.IsOk;
		}

		if (!anyError)
		{
			result = await RestoreTreeModelSelection();
			anyError = !result.IsOk;
		}

		ClashHelper.SetIsChangingSelectionState(false);

		if (!anyError)
		{
			ProgressHelperShared.ReportProgress(pr, 1);
		}

		return result;
	}

	async Task<ResultInfo> RunAndSyncClashTests(Context ctx, IProgressReporter pr, IEnumerable<IClashesTest> tests, ClashTestsManager.eClashTestChangedField changedField)
	{
		var detailBuilder = new StringBuilder();
		// Progress already reached by the lock and issue-check steps; every per-test report adds
		// to this base.
		var beforeCycleProgress = pr.Progress;
		foreach (var test in tests)
		{
			if (ctx.CancellationToken.IsCancellationRequested)
				break;

			// The "X of Y" title is shown only when there are two or more tests.
			if (clashTests.Count >= 2)
				ProgressHelperShared.ReportOperation(pr, string.Format(operationNameXofYTest, currentTestIndex + 1, clashTests.Count));

			// Share of the loop already done, e.g. index 1 of 4 tests gives 0.25.
			var alreadyCompletedTestsPersents = currentTestIndex / (float)clashTests.Count;

			RunTestStat totalStat = new RunTestStat(test.Name);
			var fieldForCurrentTest = changedField;			
			// Tests that are neither locked nor local are skipped: they add no stat and don't
			// advance currentTestIndex.
			if (ClashAutomationProcessBase.TestIsLockedOrLocal(test))
			{
				// The callback reports the checkout share as soon as the test is checked out.
				var loadResult = await ClashAutomationProcessBase.TryToLoadClashTestAsync(ctx, pr, test,
					checkedOut => ReportProgress(checkedOut));
				ResultInfo testResult = loadResult.Result;
				if (testResult.IsOk)
				{
					currentTestProgress = new ProgressData(test.Name);
					// Polls instead of awaiting so the text and bar refresh after every yield;
					// Result is read only once IsCompleted is true, so it doesn't block.
					var task_CD = Evvirel.Clashes.ClashesAPI.Instance.RunTestAsync(ctx.CancellationToken, true, currentTestProgress);
					while (!task_CD.IsCompleted)
					{
						ClashDetectionProcess.GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out var Progress);

						ProgressHelperShared.ReportInformation(pr, detailBuilder.ToString());
						ReportProgress(true, Progress, 0);
						await Task.Yield();
					}

					testResult = task_CD.Result.Item1;
					totalStat.Add(task_CD.Result.Item2);
				}

				// A cancellation that arrives after a successful step still marks the test as
				// canceled.
				if(testResult.IsOk && ctx.CancellationToken.IsCancellationRequested)
				{
					testResult = new ResultInfo(Result.Cancelation);
				}

				// Detection's share is reported as full even when loading or detection failed, so
				// the sync phase starts from that point.
				ReportProgress(true, 1f);


				if (testResult.IsOk)
				{
					currentTestProgress = new ProgressData(test.Name);
					var task_ITSync = Evvirel.Clashes.ClashesAPI.Instance.SyncITAsync(ctx.CancellationToken, reviewedOnlyForManualTest, null, currentTestProgress, true);
					while (!task_ITSync.IsCompleted)
					{
						SyncClashTestsProcess.GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out var Progress);

						ProgressHelperShared.ReportInformation(pr, detailBuilder.ToString());
						ReportProgress(true, 1f, Progress, false);
						await Task.Yield();
					}
					testResult = task_ITSync.Result.Item1;
					totalStat.Add(task_ITSync.Result.Item2);
				}

				if (testResult.IsOk && ctx.CancellationToken.IsCancellationRequested)
				{
					testResult = new ResultInfo(Result.Cancelation);
				}

				// Read while the test is still open, before CloseTest and the commit; it stays
				// Guid.Empty unless detection and sync succeeded.
				System.Guid newLastSyncITResultState = System.Guid.Empty;
				if (testResult.IsOk)
				{
					newLastSyncITResultState = api.CurrentRevision.ResultState;
				}

				ReportProgress(true, 1f, 1f);

				// Only a test that this method loaded is closed here.
				if (loadResult.Loaded)
				{
					api.CloseTest();
				}

				ResultInfo committingResult;
				// The commit runs whether or not detection and sync succeeded; only cancellation
				// skips it.
				if (!ctx.CancellationToken.IsCancellationRequested)
				{
					ProgressHelperShared.ReportInformation(pr, "\"" + test.Name + "\", " + UserText.ClashDetection_Relinquish);
					committingResult = await api.CommitTestAsync(ctx.CancellationToken, test);
					ReportProgress(true, 1f, 1f, true);
				}
				else
				{
					committingResult = new ResultInfo(Result.Cancelation);
				}

				// The last-synced state is uploaded after the commit, and on success the
				// LastITSyncResultState flag is added to the change notification.
				if (testResult.IsOk)
				{
					testResult = await api.SetTestLastITSyncedResultStateAsync(ctx.CancellationToken, test, newLastSyncITResultState);

					if (testResult.IsOk)
					{
						fieldForCurrentTest |= ClashTestsManager.eClashTestChangedField.LastITSyncResultState;
					}

					if (testResult.IsOk && ctx.CancellationToken.IsCancellationRequested)
					{
						testResult = new ResultInfo(Result.Cancelation);
					}
				}

				ReportProgress(true, 1f, 1f, true, true);

				// Listeners are notified for every processed test, including failed ones.
				clashTestsResources.NotifyClashTestChanged(test.GUID, fieldForCurrentTest);

				ClashAutomationProcessBase.LogTheOutcome(testResult, committingResult);

				// Per-test outcomes go only into stats; a failed test neither stops the loop nor
				// changes what the method returns.
				totalStat.TestResult = testResult;
				totalStat.RelinquishResult = committingResult;
				stats.Add(totalStat);
				currentTestIndex++;
			}


			// Maps one test's stage into overall progress as base + 0.94 * (done + stage / count).
			// Example: for the second of two tests, with detection done and sync at 0.5, stage =
			// 0.04 + 0.3 + 0.29 = 0.63 and progress = base + 0.94 * (0.5 + 0.315) ≈ base + 0.766.
			void ReportProgress(bool isCheckedOut, float CD_progress = 0f, float sync_Progress = 0f, bool isCommited = false, bool isLastSyncSet = false)
			{
				ProgressHelperShared.ReportProgress(pr,
					beforeCycleProgress + mainOperationPrc * (alreadyCompletedTestsPersents +
					GetClashTestMainProgress(isCheckedOut, CD_progress, sync_Progress, isCommited, isLastSyncSet) / clashTests.Count)
				);
			}
		}

		// Returns UserCancel on cancellation and Ok otherwise.
		if (ctx.CancellationToken.IsCancellationRequested)
		{
			return ResultInfo.UserCancel;
		}

		return ResultInfo.Ok;
	}

	/// <summary>
	/// Sums the shares of the stages one test has reached; with every stage complete it gives 0.04
	/// + 0.3 + 0.58 + 0.04 + 0.04 = 1.
	/// </summary>
	static float GetClashTestMainProgress(bool isCheckedOut = false, float CD_progress = 0, float sync_Progress = 0, bool isCommited = false, bool isLastSyncSet = false)
	{
		float mainProgress = 0;

		if (isCheckedOut)
		{
			mainProgress += testCheckoutPrc;
		}

		mainProgress += CD_progress * clashDetectionPrc;
		mainProgress += sync_Progress * syncPrc;

		if (isCommited)
		{
			mainProgress += testCommitPrc;
		}

		if (isLastSyncSet)
		{
			mainProgress += testUploadLastSyncPrc;
		}

		return mainProgress;
	}
}
