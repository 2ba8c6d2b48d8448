/*
 * Runs clash detection without sync on each given clash test and turns the detection engine's
 * progress data into a bar value and status text. Run first reloads unloaded links. On success it
 * locks the tests, checks manually removed, closed or reopened issues, runs detection, and
 * restores link load state and tree selection, stopping at the first failure. RunClashTests loads
 * each locked or local test, polls the detection task, closes and commits the test and records
 * per-test stats. GetProgressAndText is public and static, and the run-and-sync process calls it
 * for its own detection phase.
 */
using ClashDetection;
using static Evvirel.Clashes.ClashesAPI;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using vim.AppOp;
using static ralveto.Utils;
using amazon.lib;
using aux;

public class ClashDetectionProcess : ClashAutomationProcessBase
{
	/// <summary>
	/// Whole-operation shares: 0.04 for locking and 0.04 for the issue check, leaving 0.92 for the
	/// test loop.
	/// </summary>
	const float lockTestsPrc = 0.04f;
	const float checkManualIssuesPrc = 0.04f;
	const float mainOperationPrc = 1f - (lockTestsPrc + checkManualIssuesPrc);

	/// <summary>
	/// Per-test shares: checkout 0.04 and commit 0.04, leaving 0.92 for detection.
	/// </summary>
	const float testCheckoutPrc = 0.04f;
	const float clashDetectionPrc = 1f - testCheckoutPrc - testCommitPrc;
	const float testCommitPrc = 0.04f;

	/// <summary>
	/// Shares inside detection as mapped by GetProgressAndText: loading issues 0.1, grouping 0.1
	/// and existing issues 0.2, leaving 0.6 for clashing.
	/// </summary>
	const float loadingIssuesPrc = 0.1f;
	const float clashingPrc = 1f - loadingIssuesPrc - groupingPrc - existingIssuesPrc;
	const float groupingPrc = 0.1f;
	const float existingIssuesPrc = 0.2f;
	
	public override string operationName => localizedStrings.clashDetection;
	protected override string operationNameXofYTest => localizedStrings.clashDetectionXofY;

	public override ClashHelperShared.CD_Operation operationType => ClashHelperShared.CD_Operation.RUN;

	public ClashDetectionProcess(IReadOnlyCollection<IClashesTest> clashTests, bool breakOnAnyError) : base(clashTests, breakOnAnyError)
	{
	}

	public override async Task<ResultInfo> Run(Context ctx, IInteractableProgressReporter pr)
	{
		// Disposed when Run returns, on every path.
		using var resources = CaptureResources(clashTests);

		ProgressHelperShared.ReportOperation(pr, this.operationName);
		ClashHelper.SetIsChangingSelectionState(true);

		SaveTreeModelSelection();

		ResultInfo result = await ReloadTheLinksIfAnyUnloaded(ctx, pr);
		bool anyError = !result.IsOk;

		ProgressHelperShared.ReportProgress(pr, 0);

		// The selection-changing flag is cleared in both branches, including when reloading the
		// links fails.
		if (!anyError)
		{
			(result, clashTests) = await LockClashTests(ctx, pr, clashTests, lockTestsPrc);
			anyError = !result.IsOk;

			if (!anyError)
			{
				(result, clashTests) = await CheckManualRemovedClosedReopenedIssues(ctx, pr, clashTests, checkManualIssuesPrc, breakOnAnyError);
				anyError = !result.IsOk;
			}
			
			if (!anyError)
			{
				result = await RunClashTests(ctx, pr, clashTests, ClashTestsManager.eClashTestChangedField.ResultState);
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
		}
		else
		{
			// The reload failure stays the returned result; the outcome of restoring the selection
			// is ignored.
			await RestoreTreeModelSelection();
			ClashHelper.SetIsChangingSelectionState(false);
		}

		return result;
	}

	async Task<ResultInfo> RunClashTests(Context ctx, IProgressReporter pr, IReadOnlyCollection<IClashesTest> tests, ClashTestsManager.eClashTestChangedField changedField)
	{
		using LogStopwatch sw = new("RunClashTests");
		var detailBuilder = new StringBuilder();

		// Progress already reached by locking and the issue check; every per-test report adds to
		// this base.
		var beforeCycleProgress = pr.Progress;
		foreach (var test in tests)
		{
			if (ctx.CancellationToken.IsCancellationRequested)
				break;

			if (this.clashTests.Count >= 2)
				ProgressHelperShared.ReportOperation(pr, string.Format(operationNameXofYTest, currentTestIndex + 1, this.clashTests.Count));

			// Share of the loop already finished, e.g. 2 of 5 tests done gives 0.4.
			var alreadyCompletedTestsPrc = currentTestIndex / (float)this.clashTests.Count;

			RunTestStat totalStat = new RunTestStat(test.Name);
			var fieldForCurrentTest = changedField;
			// Tests that are neither locked nor local are skipped without a stat and without
			// advancing currentTestIndex.
			if (TestIsLockedOrLocal(test))
			{
				var loadResult = await TryToLoadClashTestAsync(ctx, pr, test,
				checkedOut => ReportProgress(checkedOut));
				ResultInfo testResult = loadResult.Result;
				if (testResult.IsOk)
				{
					currentTestProgress = new ProgressData(test.Name);
					// Polls instead of awaiting so the text and bar refresh after each yield;
					// Result is read only after completion, so it doesn't block.
					var task1 = Evvirel.Clashes.ClashesAPI.Instance.RunTestAsync(ctx.CancellationToken, false, currentTestProgress);
					while (!task1.IsCompleted)
					{
						GetProgressAndText(currentTestProgress, detailBuilder, localizedStrings, ref loggedError, out var Progress);

						ProgressHelperShared.ReportInformation(pr, detailBuilder.ToString());
						ReportProgress(true, Progress);
						await Task.Yield();
					}

					testResult = task1.Result.Item1;
					totalStat.Add(task1.Result.Item2);
				}

				if (testResult.IsOk && ctx.CancellationToken.IsCancellationRequested)
				{
					testResult = new ResultInfo(Result.Cancelation);
				}

				// Detection's share is reported as full even when loading or detection failed.
				ReportProgress(true, 1f);

				if (loadResult.Loaded)
				{
					api.CloseTest();
				}

				ResultInfo committingResult;
				// The commit runs whatever the detection outcome; only cancellation skips it.
				if (!ctx.CancellationToken.IsCancellationRequested)
				{
					ProgressHelperShared.ReportInformation(pr, "\"" + test.Name + "\", " + UserText.ClashDetection_Relinquish);
					committingResult = await api.CommitTestAsync(ctx.CancellationToken, test);
					ReportProgress(true, 1f, true);
				}
				else
				{
					committingResult = new ResultInfo(Result.Cancelation);
				}

				// Listeners are notified for every processed test, whether it succeeded or not.
				clashTestsResources.NotifyClashTestChanged(test.GUID, fieldForCurrentTest);

				ClashAutomationProcessBase.LogTheOutcome(testResult, committingResult);

				totalStat.TestResult = testResult;
				totalStat.RelinquishResult = committingResult;

				stats.Add(totalStat);
				currentTestIndex++;
			}

			// Example: for test 2 of 2 with detection at 0.5, stage = 0.04 + 0.46 = 0.5 and
			// progress = base + 0.92 * (0.5 + 0.25) = base + 0.69.
			void ReportProgress(bool isCheckedOut, float CD_progress = 0f, bool isCommited = false)
			{
				ProgressHelperShared.ReportProgress(pr, beforeCycleProgress + mainOperationPrc * (alreadyCompletedTestsPrc + GetClashTestMainProgress(isCheckedOut, CD_progress, isCommited) / this.clashTests.Count));
			}
		}

		// Test failures show only in stats; the method returns Ok unless the run was canceled.
		if (ctx.CancellationToken.IsCancellationRequested)
		{
			return ResultInfo.UserCancel;
		}

		return ResultInfo.Ok;
	}

	/// <summary>
	/// With every stage done, the result is 0.04 + 0.92 + 0.04 = 1.
	/// </summary>
	static float GetClashTestMainProgress(bool isCheckedOut = false, float CD_progress = 0, bool isCommited = false)
	{
		float mainProgress = 0;

		if (isCheckedOut)
		{
			mainProgress += testCheckoutPrc;
		}

		mainProgress += CD_progress * clashDetectionPrc;

		if (isCommited)
		{
			mainProgress += testCommitPrc;
		}

		return mainProgress;
	}

	/// <summary>
	/// Rebuilds detailBuilder from scratch on each poll as the quoted test name, a period and the
	/// text for the state. It also sets Progress to the detection-phase fraction between 0 and 1
	/// for that state. LOADING_ISSUES and unknown states leave Progress at 0.
	/// </summary>
	public static void GetProgressAndText(ProgressData currentTestProgress, StringBuilder detailBuilder, LocalizedStrings loc, ref bool loggedError, out float Progress)
	{
		Progress = 0;

		detailBuilder.Clear();

		AddClashTestName(detailBuilder);

		detailBuilder.Append(" ");

		switch (currentTestProgress.state)
		{
			case ProgressState.LOADING_ISSUES:
				detailBuilder.Append(loc.loadingIssues);
				break;

			case ProgressState.CLASH_DETECTION:
				// Restoring weighs 30% and clashing 70% of the clashing share, and squaring makes
				// clashing advance slowly at first. Example: restoring 1 and clashing 0.5 give 0.1
				// + 0.6 * (0.3 + 0.175) = 0.385.
				Progress = loadingIssuesPrc + clashingPrc * (0.3f * currentTestProgress.restoring_Progress + 0.7f * Mathf.Pow((float)currentTestProgress.clashing.Value, 2));
				detailBuilder.Append(loc.detecting);
				detailBuilder.Append(" ");
				AddLineClashesFound(detailBuilder);
				break;

			case ProgressState.GROUPING:
				// Starts at 0.7 once clashing ends and reaches 0.8 when grouping completes.
				Progress = loadingIssuesPrc + clashingPrc + groupingPrc * currentTestProgress.grouping_Progress;
				AddLineClashesFound(detailBuilder);
				detailBuilder.Append(" ");
				detailBuilder.Append(loc.grouping);
				break;

			case ProgressState.PROCESSING_ISSUES:
				// PROCESSING_ISSUES reports a fixed 0.8; its 0.2 share never advances here.
				Progress = loadingIssuesPrc + clashingPrc + groupingPrc;
				AddLineClashesFound(detailBuilder);
				detailBuilder.Append(" ");
				AddLineUpdatingIssues(detailBuilder);
				break;

			default:
				// loggedError is the caller's flag, so an unexpected state is logged once rather
				// than on every poll.
				if (!loggedError)
				{
					loggedError = true;
					UnityEngine.Debug.LogError("unexpected progress state " + currentTestProgress.state.ToString());
				}
				break;
		}



		void AddClashTestName(StringBuilder strBuilder)
		{
			strBuilder.Append("\"" + currentTestProgress.clashTestName + "\".");
		}

		void AddLineUpdatingIssues(StringBuilder strBuilder)
		{
			// The screenshot count is shown only when at least one screenshot was taken.
			if (currentTestProgress.stats.screenshotsTaken > 0)
			{
				strBuilder.Append(string.Format(loc.closingUpdatingIssuesScreenshots, currentTestProgress.stats.screenshotsTaken.ToString()));
			}
			else
			{
				strBuilder.Append(loc.closingUpdatingIssues);
			}
		}

		void AddLineClashesFound(StringBuilder strBuilder)
		{
			// Shows both counts when they differ, e.g. 10 found with 3 new; otherwise it shows
			// only the new count.
			if (currentTestProgress.progressClashesFound != currentTestProgress.progressNewClashesFound)
			{
				strBuilder.Append(string.Format(loc.clashesFoundSomeNew, currentTestProgress.progressClashesFound.ToString(), currentTestProgress.progressNewClashesFound.ToString()));
			}
			else
			{
				strBuilder.Append(string.Format(loc.newClashesFound, currentTestProgress.progressNewClashesFound.ToString()));
			}
		}
	}
}
