using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evvirel;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using amazon.lib;
using aux;
using ClashDetection;
using ui.screens;
using vim;
using System.Data;

namespace ClashDetection
{
public partial class ClashTestsManager : IClashTestsManager
{
    /// <summary>
    /// Discards each test's local changes and, when relinquishing, commits the test so it is
    /// released. A failure on one test does not stop the loop; only the last failure is kept in the
    /// result passed to the callback. A commit failure is reported with the same discard error code
    /// and message.
    /// </summary>
    async Task ApplyChangesAndCommitIfNeeded(CancellationToken token, List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests, bool relinquishTests, Action<ResultInfo> callback)
    {
        var result = new ResultInfo();
        foreach (var clashTest in clashTests)
        {
            var discardResult = api.ClearTestLocalChanges(clashTest.Data);
            if (!discardResult.IsOk)
            {
                Debug.LogError($"Can't discard local changed for {clashTest.Name}. Error: {discardResult}");
                result = new ResultInfo(amazon.lib.Result.CantDiscardLocalChanges, "Can't discard local changes");
            }

            // The commit runs even when the discard for the same test failed.
            if (relinquishTests)
            {
                var commitResult = await api.CommitTestAsync(token, clashTest.Data);
                if (!commitResult.IsOk)
                {
                    Debug.LogError($"Can't relinquish clash test - {clashTest.Name}. Error: {commitResult}");
                    result = new ResultInfo(amazon.lib.Result.CantDiscardLocalChanges, "Can't discard local changes");
                }
            }

            // Cancellation is checked only after a test has been fully processed, so the current
            // test is never left half done. Tests after that point are skipped, but every test
            // still gets the change notification below.
            if (token.IsCancellationRequested)
                break;
        }

        // Listeners are notified in a separate pass, after all discards and commits, so that none
        // of them sees a mix of processed and unprocessed tests.
        foreach (var clashTest in clashTests)
        {
            NotifyListenersOfClashTestChange(clashTest, eClashTestChangedField.Other, eChangeFieldSource.Local);
        }

        callback?.Invoke(result);
    }

#if REPEAT_OF_CLASHTESTSMANAGER_EXPORTCLASHTESTS // repeat of ClashTestsManager.HistoryArchiveAndExport.cs ExportClashTests (the fuller copy is built)
    public void ExportClashTests(List<ClashDetection.TestPanel.ClashTestDataWrapper> clashTests)
    {
        ui.screens.BrowserScreen.OpenExportClashTestsBrowser(delegate (bool confirm, string path)
        {
            if (confirm)
            {
                Statistics.AddStat(vim.StatActionType.ExportClashTest);
                // The ".xlsx" path runs the spreadsheet export as a task and reports progress.
                // Every other extension goes through the synchronous api.Export.
                if (path.EndsWith("xlsx"))
                {
                    ProgressScreen.OperationName = UserText.ExportingClashesToExcel;
                    ProgressScreen.Information = null;
                    ProgressScreen.Run(ProgressCoroutine(), null, null, false);

                    // The progress screen drives this iterator. It yields the current progress
                    // value and message until the export task completes, then ends. Because of
                    // that, the screen closes when the task finishes, whether or not it succeeded.
                    IEnumerable<float> ProgressCoroutine()
                    {
                        var progress = new ProgressWithMessage(1);
                        var task = ExportClashesToExcel(clashTests, path, progress);
                        while (!task.IsCompleted)
                        {
                            ProgressScreen.Information = progress.Message;
                            yield return progress.Value;
                        }
                    }
                }
                else
                {
                    var result = api.Export(path, clashTests.ConvertAll(c => c.Data));
                    if (!result.IsOk)
                    {
                        UnityEngine.Debug.LogError($"Can't export clash tests. Error: {result}");
                    }
                }
            }
        }, ACollaborationToolsData.ExportClashTestsExtension, "", true);
    }
#endif

#if REPEAT_OF_CLASHTESTSMANAGER_IMPORTCLASHTESTS // repeat of ClashTestsManager.HistoryArchiveAndExport.cs ImportClashTests (the file dialog the clash screen opens; it runs DoImportClashTestsOld below)
    public void ImportClashTestsOld(Action<List<ClashDetection.TestPanel.ClashTestDataWrapper>> callback)
    {
        ui.screens.BrowserScreen.OpenImportClashTestBrowser(delegate (bool success, string[] arrayOfFiles)
        {
            // The import runs on the scene operations queue, which provides the cancellation
            // token. It is enqueued even when the browser was cancelled; DoImportClashTestsOld
            // then does nothing.
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Importing clash tests", InternalAction);
            Task InternalAction(CancellationToken token)
            {
                return DoImportClashTestsOld(token, success, arrayOfFiles, callback);
            }
        }, ACollaborationToolsData.ImportClashTestsExtension);
    }
#endif

    /// <summary>
    /// A file that cannot be read is logged and skipped. An imported test is added only after it
    /// has been made public and its editors set to null. If either call fails, that test is skipped
    /// and the rest continue. The callback receives only the tests that were added, and may receive
    /// an empty list.
    /// </summary>
    async Task DoImportClashTestsOld(CancellationToken token, bool confirm, string[] files, Action<List<ClashDetection.TestPanel.ClashTestDataWrapper>> callback)
    {
        if (confirm)
        {
            Statistics.AddStat(vim.StatActionType.ImportClashTest);
            var newClashTests = new List<ClashDetection.TestPanel.ClashTestDataWrapper>();
            foreach (var file in files)
            {
                var result = api.Import(file, out List<IClashesTest> clashTests);
                if (!result.IsOk)
                {
                    Debug.LogError($"Can't import file {file}. Error: {result}");
                    continue;
                }

                foreach (var test in clashTests)
                {
                    var setIsPublicResult = await api.SetTestPublicAsync(token, test, true);
                    if (!setIsPublicResult.IsOk)
                    {
                        Debug.LogError($"Can't set public");
                        continue;
                    }
                    var setEditorsResult = await api.SetTestEditorsAsync(token, test, null);
                    if (!setEditorsResult.IsOk)
                    {
                        Debug.LogError($"Can't set editors");
                        continue;
                    }
                    ClashDetection.TestPanel.ClashTestDataWrapper clashTestWrapper = CreateClashTestWrapperAndAddToList(test);
                    {
                        if (clashTestWrapper != null)
                        {
                            newClashTests.Add(clashTestWrapper);
                            OnClashTestAdded?.Invoke(clashTestWrapper);
                        }
                    }
                }
            }

            callback?.Invoke(newClashTests);
        }
    }

	/// <summary>
	/// Creates a public test and applies the defaults in a fixed order. CallOperationIfResultIsOk
	/// passes an earlier failure through, so the first failing step stops the later ones. The
	/// customisation changes are written with false, meaning no flush, and are then flushed once at
	/// the end. The method returns null if the API is not open, if creation fails, or if any step
	/// fails. A failure in the default steps is not logged here.
	/// </summary>
	async Task<ClashDetection.TestPanel.ClashTestDataWrapper> DoAddClashTest(CancellationToken token, string name, TestTypeCategoryEnum clashTypeCategory, TestTypeEnum type)
	{
		var resultInfo = new ResultInfo();
        if (IsAPIExistAndOpened())
		{
            resultInfo = api.CreateTest(name, clashTypeCategory, out var clashTest);
			if (resultInfo.IsOk)
			{
                resultInfo = await api.SetTestPublicAsync(token, clashTest, true);
                if(resultInfo.IsOk)
                {
                    // The same rule sets both the ignore-clashes data and the clashing type, so
                    // the two cannot disagree.
                    var clashTestRule = GetDefaultRule(type);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestCustomization(clashTest, GetNewCustomizationInfo(), false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestClashIssueViewSettings(clashTest, defaultViewSettings, false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestGrouping(clashTest, defaultGrouping, false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestClashNaming(clashTest, GetDefaultClashNaming(), false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestAutomation(clashTest, defaultAutomation, false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestMetadata(clashTest, defaultMetadata, false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestIgnoreClashesData(clashTest, new ClashDetection.IgnoreClashes.IgnoreClashesData(clashTestRule), false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => SetClashTestClashingType(clashTest, clashTestRule, false), resultInfo);
                    resultInfo = CallOperationIfResultIsOk(() => api.FlushCustomizationsChanges(), resultInfo);

                    if (resultInfo.IsOk)
                    {
                        ClashDetection.TestPanel.ClashTestDataWrapper clashTestWrapper = CreateClashTestWrapperAndAddToList(clashTest);
                        if (clashTestWrapper != null)
                        {
                            OnClashTestAdded?.Invoke(clashTestWrapper);
                        }
                        return clashTestWrapper;
                    }
				}
				else
				{
                    Debug.LogError($"Can't set test to public. Error: {resultInfo}");
				}
			}
			else
			{
				Debug.LogError($"Can't create test. Error: {resultInfo}");
			}
		}

        return null;

        // Only RequiredObject tests get their own naming; every other category uses the default
        // naming.
        SClashesTestClashNaming GetDefaultClashNaming()
        {
            if (clashTypeCategory == TestTypeCategoryEnum.RequiredObject)
                return defaultNamingRequiredObject;
            return defaultNamingOldClashType;
        }

        // A new test starts with no search sets on either side.
        ClashTestCustomization GetNewCustomizationInfo() =>
            new ClashTestCustomization(new List<ralveto.Project.Props5.Search.SetRef>(), new List<ralveto.Project.Props5.Search.SetRef>());
	}

    /// <summary>
    /// Each copy is named "&lt;name&gt;(Copy)" and keeps the source's category, visibility and
    /// tags. A failure while creating the copy, setting visibility or setting tags stops the whole
    /// loop, and copies made before that are kept. The callback still receives the copies created
    /// so far.
    /// </summary>
    async Task DoDuplicateTests(CancellationToken token, List<IClashesTest> clashTests, Action<List<ClashDetection.TestPanel.ClashTestDataWrapper>> callback)
    {
        var resultInfo = new ResultInfo();
        if (IsAPIExistAndOpened())
        {
            var createdClashes = new List<ClashDetection.TestPanel.ClashTestDataWrapper>();
            foreach (var test in clashTests)
            {
                var clashTypeCategory = GetCategory(test);
                resultInfo = api.CreateTest($"{test.Name}(Copy)", clashTypeCategory, out IClashesTest newClashTest);

                if (resultInfo.IsOk)
                {
                    resultInfo = await api.SetTestPublicAsync(token, newClashTest, test.IsPublic);
                    if (!resultInfo.IsOk)
                    {
                        Debug.LogError($"Can't set is public for test. Error: {resultInfo}");
                        break;
                    }
                    // resultInfo is still the successful visibility result when the source has no
                    // tags, so the check below passes.
                    if (test.Tags is not null)
                        resultInfo = await api.SetTestTagsAsync(token, newClashTest, test.Tags.ToList());
                    if (!resultInfo.IsOk)
                    {
                        Debug.LogError($"Can't set labels for test. Error: {resultInfo}");
                        break;
                    }
                    // The customisation is copied step by step, and the first failure skips the
                    // remaining steps. That failure is only logged: the copy is still flushed and
                    // added with part of its customisation missing.
                    if (test.Revision is not null && test.Revision.Customization is not null)
                    {
                        resultInfo = ApplyCustomizationInfoToAPICustomization(newClashTest, test.Revision.Customization, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestClashingType(newClashTest, test.Revision.Customization.Rule, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestMetadata(newClashTest, test.Revision.Customization.ClashMetadata, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestLevels(newClashTest, test.Revision.Customization.LevelModel, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestGrids(newClashTest, test.Revision.Customization.GridModels, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestGrouping(newClashTest, test.Revision.Customization.Grouping, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestClashNaming(newClashTest, test.Revision.Customization.ClashNaming, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestClashIssueViewSettings(newClashTest, test.Revision.Customization.IssueViewSettings, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestAutomation(newClashTest, test.Revision.Customization.IssueAutomation, false);
                        if (resultInfo.IsOk)
                            resultInfo = SetClashTestIgnoreClashesData(newClashTest, new ClashDetection.IgnoreClashes.IgnoreClashesData(test), false);
                    }

                    if (!resultInfo.IsOk)
                    {
                        Debug.LogError($"Can't correct duplicate test {test.Name}. Error: {resultInfo}");
                    }

                    api.FlushCustomizationsChanges();
                    // The copy is inserted right after its source. If the source is not in
                    // ClashTests, FindIndex returns -1, so the index is 0 and the copy goes to the
                    // top of the list.
                    int testIndex = ClashTests.FindIndex(t => t.Data == test) + 1;
                    ClashDetection.TestPanel.ClashTestDataWrapper newClash = CreateClashTestWrapperAndInsertIntoList(newClashTest, testIndex);

                    if (newClash != null)
                    {
                        OnClashTestAdded?.Invoke(newClash);
                        createdClashes.Add(newClash);
                    }
                }
                else
                {
                    Debug.LogError($"Can't duplicate clash test. {resultInfo}");
                    break;
                }
            }
            callback?.Invoke(createdClashes);
        }
    }

#if OLDER_DIALOG_LAYER // nothing calls it; written for a dialog layer the tree does not hold (dialogManager, stats comparison dialogs); the clash screens sync through SyncTestsWithIT in ClashTestsManager.TestSettings.cs
    async Task DoSynchronize(CancellationToken token)
    {
        StatsComparisonDialog = null;
        List<SyncPreviewData> stats = new();
        // The CI sync calls this once per test. It records one preview entry per call, and its
        // result is passed straight back to the sync.
        Func<IClashesTest, CancellationToken, Task<ResultInfo>> CISyncCallback = delegate (IClashesTest test, CancellationToken token)
        {
            var (resultInfo, stat) = api.GetSyncPreviewData(token);
            stats.Add(stat);
            return Task.FromResult(resultInfo);
        };
        await api.SynchronizeWithCIAsync(token, CISyncCallback);

        // One preview opens the single-test comparison, and more than one opens the all-tests
        // comparison. With none, a localised message box with a single button is shown instead.
        if (stats.Count > 0)
        {
            ui.screens.ProgressScreen.Instance.CloseWindow();
            if (stats.Count == 1)
                StatsComparisonDialog = new SingleTestStatsComparisonDialog(stats[0]);
            else
                StatsComparisonDialog = new AllTestsStatsComparisonDialog(stats);
            ui.screens.ProgressScreen.Instance.CloseWindow();
            dialogManager.OpenDialog(StatsComparisonDialog);
        }
        else
        {
            dialogManager.OpenDialog(new MessageBoxDialog(iGUI.LocalizationSystem.instance.GetLocalizedString(96), iGUI.LocalizationSystem.instance.GetLocalizedString(98), new List<DialogButton>() { new DialogButton(iGUI.LocalizationSystem.instance.GetLocalizedString(29), 0) }));
        }
    }
#endif
}
}
