/*
 * Provides the shared steps for clash-test automation operations: a subclass supplies the
 * operation name, type and Run, and calls these helpers from Run. The helpers load and lock clash
 * tests, check manually removed, closed or reopened issues, reload unloaded model links and later
 * restore their earlier load state, and save and restore the tree selection. Per-test outcomes
 * gather in stats, which SuccessfullyCompletedTests counts. Each restore step depends on state set
 * by its earlier counterpart, so ReloadTheLinksIfAnyUnloaded and SaveTreeModelSelection must run
 * before RestoreLinksIsLoadState and RestoreTreeModelSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using UnityEngine;

using static Evvirel.Clashes.ClashesAPI;
using amazon.lib;
using ClashDetection;
using static ClashHelperShared;
using static SceneBuilder;
using vim.AppOp;
using static ralveto.Project.Props5;

using ResultInfo = amazon.lib.ResultInfo;


public abstract class ClashAutomationProcessBase
{
	public abstract string operationName { get; }

	protected readonly bool breakOnAnyError;
	/// <summary>
	/// Each entry pairs a test result with its relinquish result.
	/// </summary>
	public readonly List<RunTestStat> stats = new List<RunTestStat>();
	protected IReadOnlyCollection<IClashesTest> clashTests;
	protected ProgressData currentTestProgress;
	protected int currentTestIndex = 0;

	/// <summary>
	/// Set by ReloadTheLinksIfAnyUnloaded. RestoreLinksIsLoadState restores links only when this is
	/// true, so a run that found every model already loaded leaves the load state alone.
	/// </summary>
	private bool reloadedLinks = false;
	protected bool loggedError = false;
	protected LocalizedStrings localizedStrings;
	protected DisposableClashTests clashTestsResources = null;
	/// <summary>
	/// The same set instance is passed to both the load helper and the restore helper, so both work
	/// on one collection.
	/// </summary>
	private readonly HashSet<EntityID> loadedLinks = new HashSet<EntityID>();
	private SmartSelection savedSelection;
	protected abstract string operationNameXofYTest { get; }
	protected Evvirel.Clashes.ClashesAPI api => Evvirel.Clashes.ClashesAPI.Instance;
	protected ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
	public abstract ClashHelperShared.CD_Operation operationType { get; }

	/// <summary>
	/// A test counts only when both results are exactly OK. LOCAL_SAVE is not treated as an error
	/// by IsError, but it still does not count here.
	/// </summary>
	public int SuccessfullyCompletedTests => stats.Count(s => s.TestResult.res == amazon.lib.Result.OK && s.RelinquishResult.res == amazon.lib.Result.OK);

	protected ClashAutomationProcessBase(IReadOnlyCollection<IClashesTest> clashTests, bool breakOnAnyError)
	{
		this.clashTests = clashTests;
		this.localizedStrings = LocalizedStrings.Get();
		this.breakOnAnyError = breakOnAnyError;
	}

	/// <summary>
	/// Bundles an undo/redo change accumulation, a camera keeper and the per-test resources into
	/// one collection, so the caller can dispose all of them together. As a side effect, it also
	/// stores the per-test resources in clashTestsResources.
	/// </summary>
	protected DisposableCollection CaptureResources(IEnumerable<IClashesTest> clashTests)
	{
		var cap = V50.UndoRedo3D.AccumulateChangesS();
		var keepCameraOnProgressScreen = new CameraOptimizer.KeepCameraOnProgressScreen();

		this.clashTestsResources = new DisposableClashTests(clashTests);

		var disposables = new List<IDisposable>
		{
			keepCameraOnProgressScreen,
			cap,
			clashTestsResources
		};
		return new DisposableCollection(disposables);
	}

	/// <summary>
	/// A test qualifies if it is local, or if it is locked and IsLockedByMe is true; a lock held by
	/// anyone else does not qualify.
	/// </summary>
	protected static bool TestIsLockedOrLocal(IClashesTest test) => test.IsLocal || (test.IsLocked == true && test.IsLockedByMe == true);

	protected static async Task<ClashDetection.ClashTestsManager.LoadClashResult> TryToLoadClashTestAsync(Context ctx, IProgressReporter pr, IClashesTest test, Action<bool> SetProgress)
	{
		ProgressHelperShared.ReportInformation(pr, $"\"{test.Name}\", {aux.UserText.Loading}");
		var loadRes = await ClashTestsManager.TryToLoadClashTestAsync(test, ctx.CancellationToken);
		// Progress is marked after the load finishes, whatever its result.
		SetProgress(true);
		return loadRes;
	}
	protected async Task<(ResultInfo, IReadOnlyList<IClashesTest>)> LockClashTests(Context ctx, IInteractableProgressReporter pr, IReadOnlyCollection<IClashesTest> clashTests, float lockTestsPrc)
	{
		ProgressHelperShared.ReportInformation(pr, aux.UserText.ClashDetection_ResultsPanel_CheckingOut);

		(var resCode, var message, var lockedClashTests) = await ClashTestsManager.Instance.RequestLockClashTests(ctx.CancellationToken, clashTests, breakOnAnyError);
		ProgressHelperShared.ReportProgress(pr, lockTestsPrc);
		// The same condition as IsError. A failure shows a confirmation, but the code is still
		// returned, so the caller decides whether to stop.
		if (resCode != Result.OK && resCode != Result.LOCAL_SAVE)
			await ProgressHelperShared.Confirmation(pr, message, aux.UserText.Cancel);

		return (new ResultInfo(resCode), lockedClashTests);
	}

	protected static async Task<(ResultInfo, IReadOnlyList<IClashesTest>)> CheckManualRemovedClosedReopenedIssues(Context ctx, IInteractableProgressReporter pr, IReadOnlyCollection<IClashesTest> clashTests, float checkManualIssuesPrc, bool breakOnAnyError)
	{
		ProgressHelperShared.ReportInformation(pr, aux.UserText.Loading);
		var res = await ClashTestsManager.CheckManualRemovedClosedReopenedIssuesInTests(clashTests, ctx.CancellationToken, breakOnAnyError);
		ProgressHelperShared.IncProgress(pr, checkManualIssuesPrc);
		// A user cancellation gets no dialog; any other failure does.
		if(res.Item1.IsOk == false && res.Item1.IsUserCancel == false)
			await ProgressHelperShared.Confirmation(pr, aux.UserText.ClashDetection_CantLoadIssues, aux.UserText.Cancel);

		return (res.Item1, res.Item2);
	}

	/// <summary>
	/// LOCAL_SAVE counts as success here.
	/// </summary>
	protected static bool IsError(ResultInfo resInfo)
    {
		if (resInfo.res != Result.OK && resInfo.res != Result.LOCAL_SAVE)
			return true;
		return false;
	}

	/// <summary>
	/// Logs at one of three levels. It logs an error if either result is an error, a warning if
	/// either is LOCAL_SAVE, and plain info otherwise. For example, a test result of OK with a
	/// commit result of LOCAL_SAVE logs a warning.
	/// </summary>
	public static void LogTheOutcome(ResultInfo testResult, ResultInfo commitResult)
	{
		if (IsError(testResult) || IsError(commitResult))
		{
			Debug.LogError($"Test result: {testResult}. Relinquish result: {commitResult}");
			if(testResult.ex?.Message!=null)
				Debug.LogError($"testResult exception: {testResult.ex?.Message}");
			if(commitResult.ex?.Message!=null)
				Debug.LogError($"commitResult exception: {commitResult.ex?.Message}");
		}
		else if (testResult.res == Result.LOCAL_SAVE || commitResult.res == Result.LOCAL_SAVE)
			Debug.LogWarning($"Test result: {testResult}. Relinquish result: {commitResult}");
		else
			Debug.Log($"Test result: {testResult}. Relinquish result: {commitResult}");
	}

	protected Task<ResultInfo> ReloadTheLinksIfAnyUnloaded(Context ctx, IInteractableProgressReporter pr)
	{
		// The flag is recomputed on every call, so only the latest check decides whether a restore
		// happens later.
		reloadedLinks = HelperV5.IsAllModelsLoaded() == false;
		if (reloadedLinks)
			return HelperV5.LoadAllModelsAsync(loadedLinks, operationName, ctx, pr);
		else
		{
			Debug.Log($"{operationName}: All models already loaded");
			return Task.FromResult(ResultInfo.Ok);
		}
	}

	protected Task<ResultInfo> RestoreLinksIsLoadState(Context ctx, IInteractableProgressReporter pr)
	{
		return reloadedLinks
			? HelperV5.RestoreModelsLoadedStateAsync(loadedLinks, operationName, ctx, pr)
			: Task.FromResult(ResultInfo.Ok);
	}

	protected void SaveTreeModelSelection() => savedSelection = treeModel.GetCurrentSelection();

	/// <summary>
	/// Without a saved selection this returns Ok. Otherwise Cancelled maps to UserCancel, and
	/// Failed or any other result maps to UnknownError.
	/// </summary>
	protected async Task<ResultInfo> RestoreTreeModelSelection()
	{
		if (savedSelection != null)
		{
			var res = await treeModel.SetIsSelectedAsync(savedSelection);
			switch (res)
			{ 
				case TreeModelResult.Ok:
					return ResultInfo.Ok;
				case TreeModelResult.Cancelled:
					return ResultInfo.UserCancel;
				case TreeModelResult.Failed:
					return new ResultInfo(Result.UnknownError);
				default:
					return new ResultInfo(Result.UnknownError);
			}
		}
		return ResultInfo.Ok;
	}

	public abstract Task<ResultInfo> Run(Context ctx, IInteractableProgressReporter pr);
}
