using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ClashDetection.IgnoreClashes;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using project.settings;
using Evvirel.Clashes;
using UnityEngine;
using Debug = UnityEngine.Debug;
using ModelStateHelper = aux.ModelStateHelper;
using static ClashHelper;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    public partial class ClashTestsManager : IClashTestsManager
    {
        /// <summary>
        /// Rebuilds the current test's statistics from scratch: loose clashes first, then each
        /// group with its children. Listeners are notified even if storing the stats failed, and
        /// the failed result is returned to the caller.
        /// </summary>
        public ResultInfo RecalculateCurrentTestStats(IEnumerable<ClashBase> groups, IEnumerable<ClashesAPI.IClash> clashes)
        {
            if (!IsAPIExistAndOpened())
                return cantGetAPIResult;

            var stats = new SClashesTestStat();
            foreach (var clash in clashes)
                stats.ClashesUpdateStep(clash);
            foreach (var group in groups)
                stats.ClashesUpdateStep(group.ClashGroupData, group.Children.Select(c => c.ClashData));

            var result = api.SetCurrentTestStats(stats);
            if (!result.IsOk)
                Debug.LogError("Can't set curret test stats. Error: " + result);

            NotifyListenersOfClashTestChange(api.CurrentTest.GUID, eClashTestChangedField.ClashStats, eChangeFieldSource.Local);

            return result;
        }

        /// <summary>
        /// async void, so callers cannot await it or observe exceptions. The result arrives only
        /// through the callback, and it is null when any creation step fails.
        /// </summary>
        public async void CreateClashTest(string name, TestTypeEnum type, Action<ClashTestDataWrapper> callback)
        {
            var clashTypeCategory = GetCategory(type);

            var newTestDataWrapperTask =
                await SceneOperationsQueue.Instance.EnqueueThreadingOperation<ClashTestDataWrapper>(
                    "Creating clash test",
#if REPEAT_OF_DOADDCLASHTEST // an older creation sequence over an API the tree does not hold; DoAddClashTest in ClashTestsManager.InternalActions.cs creates through ClashesAPI.CreateTest
                    async (token) =>
                    {
                        // The category result is not checked. Test creation goes ahead even if
                        // adding the category failed.
                        var categoryResult =
                            await api.AddCategory(clashTypeCategory, api.ProjectData.Entities);

                        var data = new SClashesTestData(
                            name: name,
                            global: false,
                            cat: clashTypeCategory,
                            testType: type,
                            def: new SClashesTestDefine());

                        // The steps must run in this order: the test first, then its rule, system
                        // entities and editor. The editor is attached last, and each failure
                        // returns null without undoing earlier steps.
                        var testResult = await api.AddTestAndSetPropsAsync(data);
                        if (!testResult.IsOk)
                        {
                            Debug.LogError("Can't add clash test: " + testResult);
                            return null;
                        }

                        var ruleResult = await api.AddRuleAsync();
                        if (!ruleResult.IsOk)
                        {
                            Debug.LogError("Can't add rule for clash test: " + ruleResult);
                            return null;
                        }

                        var systemResult = InitClashSystemEntities();
                        if (!systemResult.IsOk)
                        {
                            Debug.LogError("Can't add system for clash test: " + systemResult);
                            return null;
                        }

                        var editorResult = await api.AddEditorAsync();
                        if (!editorResult.IsOk)
                        {
                            Debug.LogError("Can't add editor for clash test: " + editorResult);
                            return null;
                        }

                        testResult = api.SetTestEditors(new List<IClashesTestEditor> { editorResult.Value });
                        if (!testResult.IsOk)
                        {
                            Debug.LogError("Can't set editor for clash test: " + testResult);
                            return null;
                        }

                        // The wrapper is built from the result of setting editors, so it reflects
                        // the test after the editor was attached.
                        return new ClashTestDataWrapper(testResult.Value);
                    },
#else
                    token => DoAddClashTest(token, name, clashTypeCategory, type),
#endif
                    _ => null);

            callback?.Invoke(newTestDataWrapperTask);
        }

        /// <summary>
        /// Chains ResultInfo steps. The function runs only when the previous result is ok,
        /// otherwise the first failure passes through unchanged.
        /// </summary>
        private ResultInfo CallOperationIfResultIsOk(Func<ResultInfo> func, ResultInfo currentInfo)
        {
            if (!currentInfo.IsOk)
                return currentInfo;

            return func.Invoke();
        }

        public void DuplicateClashTests(List<ClashTestDataWrapper> clashTestToDuplicate,
            Action<List<ClashTestDataWrapper>> callback)
        {
            // Only the underlying data is captured before queueing, so the background operation
            // does not hold the wrappers.
            var tests = clashTestToDuplicate.ConvertAll(test => test.Data);
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Duplicate clash test",
                token => DoDuplicateTests(token, tests, callback));
        }

        public void ImportSettingsFromClashTestToClashTests(List<ClashTestDataWrapper> clashTests, ImportClashTestSettings.Result result)
        {
            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Import clash test",
                token => ImportSettingsFromClashTestToClashTestsAsync(token, clashTests, result));
        }

        private async Task ImportSettingsFromClashTestToClashTestsAsync(CancellationToken token, List<ClashTestDataWrapper> clashTests, ImportClashTestSettings.Result result)
        {
            Dictionary<string, string> addParams = new Dictionary<string, string>();

            var changedFields = eClashTestChangedField.None;

            foreach (ClashTestDataWrapper clashTest in clashTests)
            {
                if (result.ClashingType)
                {
                    SetClashTestClashingType(clashTest.Data, result.SelectedTest.Data.Revision.Customization.Rule, false);
                    changedFields |= eClashTestChangedField.Other;
                }

                if (result.LevelsModel)
                {
                    SetClashTestLevels(clashTest.Data, result.SelectedTest.Data.Revision.Customization.LevelModel, false);
                    changedFields |= eClashTestChangedField.LevelModel;
                }

                if (result.GridsModels)
                {
                    SetClashTestGrids(clashTest.Data, result.SelectedTest.Data.Revision.Customization.GridModels, false);
                    changedFields |= eClashTestChangedField.GridModels;
                }
                
                if (result.GroupingAndGroupNamings)
                {
                    SetClashTestGrouping(clashTest.Data, result.SelectedTest.Data.Revision.Customization.Grouping, false);
                    changedFields |= eClashTestChangedField.Other;
                }
                
                if (result.ClashNaming)
                {
                    SetClashTestClashNaming(clashTest.Data, result.SelectedTest.Data.Revision.Customization.ClashNaming, false);
                    changedFields |= eClashTestChangedField.Other;
                }

                if (result.Metadata)
                {
                    SetClashTestMetadata(clashTest.Data, result.SelectedTest.Data.Revision.Customization.ClashMetadata, false);
                    changedFields |= eClashTestChangedField.Other;
                }

                if (result.ClashViewIssueScreenshot)
                {
                    SetClashTestClashIssueViewSettings(clashTest.Data, result.SelectedTest.Data.Revision.Customization.IssueViewSettings, false);
                    changedFields |= eClashTestChangedField.Other;
                }

                if (result.IssueAutomation)
                {
                    SetClashTestAutomation(clashTest.Data, result.SelectedTest.Data.Revision.Customization.IssueAutomation, false);
                    changedFields |= eClashTestChangedField.IssueAutomation;
                }

                // only locations filter
                if (!result.IssueAutomation &&  result.AdvancedAutomationLocationsFilters)
                {
                    SetClashTestAutomationLocationFiltersOnly(clashTest.Data, result.SelectedTest.Data.Revision.Customization.IssueAutomation, false);
                    changedFields |= eClashTestChangedField.IssueAutomation;
                }

                // When the source test has no tags, nothing happens even if Labels is selected.
                // This means a target's labels are never cleared.
                if ((result.Labels) && result.SelectedTest.Data.Tags != null)
                {
                    // Labels are merged, not replaced. The target keeps its own tags, and source
                    // tags are appended only if not already present. A copy is made so the
                    // wrapper's list is not edited in place.
                    var tags = clashTest.Data.Tags == null ? new List<string>() : new List<string>(clashTest.Data.Tags);
                    foreach (var tag in result.SelectedTest.Data.Tags)
                    {
                        if (!tags.Contains(tag))
                            tags.Add(tag);
                    }

                    await api.SetTestTagsAsync(token, clashTest.Data, tags);
                    changedFields |= eClashTestChangedField.Labels;
                }

                if (result.ClashTestEditors)
                {
                    await SetClashTestEditorsAsync(token, clashTest.Data, result.SelectedTest.Data.Editors?.ToList());
                    changedFields |= eClashTestChangedField.Other;
                }
                
                if (result.IgnoreClashes)
                {
                    SetClashTestIgnoreClashesData(clashTest.Data, new IgnoreClashesData(result.SelectedTest.Data),false);
                    changedFields |= eClashTestChangedField.Other;
                }

                // Cancellation is checked only after every setting for the current test has been
                // applied. A cancel mid-loop therefore leaves earlier tests fully updated and
                // later ones untouched, and it skips the statistic for the current test.
                if ((token.IsCancellationRequested))
                {
                    Debug.LogError("Canceled by user");
                    break;
                }

                // One statistics entry is recorded per target test. The dictionary is reused, so
                // it is cleared first to drop the previous test's keys.
                addParams.Clear();
                addParams["ClashingType"] = BoolToString(result.ClashingType);
                addParams["Grouping"] = BoolToString(result.GroupingAndGroupNamings);
                addParams["ClashNaming"] = BoolToString(result.ClashNaming);
                addParams["Metadata"] = BoolToString(result.Metadata);
                addParams["ViewScreenshot"] = BoolToString(result.ClashViewIssueScreenshot);
                addParams["Automation"] = BoolToString(result.IssueAutomation);
                addParams["Editors"] = BoolToString(result.ClashTestEditors);
                addParams["Levels"] = BoolToString(result.LevelsModel);
                addParams["Grids "] = BoolToString(result.GridsModels);
                Statistics.AddStat(vim.StatActionType.ImportClashTestSettings, addParams);
            }

            // Each setter above is called with false, and all pending customization changes are
            // written once here instead of per test. Changes are flushed even after a cancel, so
            // partly imported tests are still saved.
            api.FlushCustomizationsChanges();

            // Listeners are notified for every test in the list with the union of the fields
            // changed across all tests, including tests never reached after a cancel.
            foreach (var clashTest in clashTests)
            {
                NotifyListenersOfClashTestChange(clashTest, changedFields, eChangeFieldSource.Local);
            }
        }

        /// <summary>
        /// Returns true when the operation may proceed. A blocking error shows an error box and
        /// resolves false. Warnings alone ask the user and resolve to their choice. A clean check
        /// resolves true immediately.
        /// </summary>
        private Task<bool> ShowErrorAndWarning(OperationCD op, IEnumerable<IClashesTest> clashTests,
            ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration)
        {
            var tcs = new TaskCompletionSource<bool>();
            // Only the message and flags are used here. The list of error-free tests is ignored,
            // so any single blocking test stops the whole operation.
            var (_, message, block, warn) = CollectErrorsAndWarnings(op, clashTests, overrideClashIssueGeneration);

            if (block)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError(message, aux.UserText.Cancel,
                    () => tcs.SetResult(false));
            }
            else if (warn)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, aux.UserText.Skip, aux.UserText.Cancel,
                    continueCD => tcs.SetResult(continueCD));
            }
            else
            {
                tcs.SetResult(true);
            }

            return tcs.Task;
        }
        
        /// <summary>
        /// Validates each test for the given operation. A blocking error sets block, and a warning
        /// sets warn. The combined user message, formatted per test, is returned alongside the
        /// tests that have no blocking errors.
        /// </summary>
        public static (List<IClashesTest> testListNoErrors, string message, bool block, bool warn) CollectErrorsAndWarnings(
            OperationCD op, IEnumerable<IClashesTest> clashTests,
            ClashesTestResult.OverrideClashIssueGeneration overrideClashIssueGeneration = null)
        {
            int maxErroStrings = 5;
            bool block = false;
            bool warn = false;

            // Level and grid ids come from the visual tab model and may be null when no instance
            // exists. The checks below receive them as they are.
            var levelId = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            var gridIds = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
            
            StringBuilder resultMessage = new StringBuilder();
            StringBuilder blockMessage = new StringBuilder();
            StringBuilder warnMessage = new StringBuilder();

            void AddToResultMessage(string newLine)
            {
                if (resultMessage.Length != 0) resultMessage.Append("\n\n");

                resultMessage.Append(newLine);
            }
            
            List<IClashesTest> testListNoErrors = new List<IClashesTest>();

            foreach (var test in clashTests)
            {
                int errorsCount = 0;
                int warningsCount = 0;
                // The per-test builders are reused across iterations and must be cleared, or one
                // test's errors would be attributed to the next.
                blockMessage.Clear();
                warnMessage.Clear();
                var customization = test.Revision.Customization;

                var rules = customization.Grouping.Items;
                var levels = customization.LevelModel.LinkIdNamed;
                var grids = customization.GridModels.LinkIdNameds;
                var zones = VisualTabModelImpl.Instance?.Zones.SearchSetRef;

                // The null-conditional chain plus "?? false" makes a test with no revision,
                // result, groups or clashes count as having no linked issue.
                var hasIssueLink = (test?.Revision?.Result?.Groups?.Any(group => group.HasLinkedIssue()) ?? false) ||
                                   (test?.Revision?.Result?.Clashes?.Any(clash => clash.HasLinkedIssue()) ?? false);
                               
                void AddBlockingMessage(string errorText)
                {
                    // A blank line separates messages inside one test. The counters also decide
                    // the "N errors" text shown later.
                    if (errorsCount != 0) blockMessage.Append("\n\n");
                    
                    errorsCount++;
                    block = true;
                    blockMessage.Append(errorText);
                }

                void AddWarningMessage(string errorText)
                {
                    if (warningsCount != 0) warnMessage.Append("\n\n");
                    
                    warningsCount++;
                    warn = true;
                    warnMessage.Append(errorText);
                }
                // message for every test separately
                if (!IsClashTestVersionCorrect(test))
                    AddBlockingMessage(UserText.GetLocalizedString("ClashDetection.CheckoutError.WrongVersionMessage.Single"));

                if (op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC)
                {
                    if (!RuntimeProperties.Instance.IsCreateIssueOperationEnabled.Value)
                        AddBlockingMessage(aux.UserText.GetLocalizedString(
                            "You have not been granted permission to create issues on this project. Please contact project administrator"));
                }
                
                // Both search set sides, false and true, must be non-empty for every operation,
                // otherwise the test is blocked.
                if (ListUtil.IsNullOrEmpty(test.Revision.Customization.SearchSets(false)) ||
                    ListUtil.IsNullOrEmpty(test.Revision.Customization.SearchSets(true)))
                {
                    AddBlockingMessage(CheckoutErrorSearchsetsEmptyKey.LocalizeString());
                }

                if (op == OperationCD.CLASH_DETECTION || op == OperationCD.CD_AND_SYNC)
                {
                    var (searchesAB, searchErrorMsg) = ModelStateHelper.GetSearchsetABWarning_CD(customization.SearchSets(false),customization.SearchSets(true));
                    if (searchesAB)
                        AddBlockingMessage(searchErrorMsg);

                    if ((test.Revision.Customization.IgnoreRules?.Count ?? 0) > 0)
                    {
                        var ignoreCaptionSs = ModelStateHelper.GetIgnoreClashesSearchSetWarningCaption(test.Revision.Customization.IgnoreRules);
                        if (!string.IsNullOrEmpty(ignoreCaptionSs))
                            AddBlockingMessage(aux.UserText.IgnoreClashes_CantRunClashDetectionCaption +
                                               "\n" + ignoreCaptionSs +
                                               "\n" + aux.UserText.CD_ReferToIgnoreClashes);
                    }
                }

                // Grouping by level, grid or zone is validated only for operations that produce
                // groups: detection, regroup, or detection with sync.
                if (op == OperationCD.CLASH_DETECTION || op == OperationCD.REGROUP || op == OperationCD.CD_AND_SYNC)
                {
                    if (rules?.Exists(rule => rule.type == SClashesTestGrouping.TypeEnum.Level) ?? false)
                    {
                        var (containsErrLevels, strLevelsList, _) = ModelStateHelper.GetCantUseLevelsWarning(levels, levelId);
                        if (containsErrLevels)
                            AddBlockingMessage(aux.UserText.CantGroupByLevel + " " + strLevelsList + " " + aux.UserText.CD_PleaseReferToGrouping);
                    }

                    if (rules?.Exists(rule => rule.type == SClashesTestGrouping.TypeEnum.Grid) ?? false)
                    {
                        var (containsErrGrids, strGridsList, containsVisualGridIds) =
                            ModelStateHelper.GetCantUseGridsWarning(grids, gridIds);
                        if (containsErrGrids)
                            AddBlockingMessage(aux.UserText.CantGroupByGrid + " " + strGridsList + " " + aux.UserText.CD_PleaseReferToGrouping);
                    }

                    if (rules?.Exists(rule => rule.type == SClashesTestGrouping.TypeEnum.Zone) ?? false)
                    {
                        var (containsErrZones, strZonesList, _) =
                            ModelStateHelper.GetCantUseZonesWarning(zones);
                        if (containsErrZones)
                            AddBlockingMessage(aux.UserText.CantGroupByZone + " " + strZonesList + " " + aux.UserText.CD_PleaseReferToGrouping);
                    }
                }
                
                // The screenshot appearance template is checked for plain clash detection only
                // when the test already has an issue linked to a group or clash. Sync and
                // CD_AND_SYNC always check it.
                if (op == OperationCD.CLASH_DETECTION && hasIssueLink || op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC)
                {
                    var appearenceTemplate = customization.IssueViewSettings.IssueScreenshotSettings.Appearence;
                    var (anyMissed, namesMissedOrErr) = ModelStateHelper.GetAppearenceTemplateWarning_CD_Sync(appearenceTemplate);
                    if (anyMissed)
                        AddBlockingMessage(namesMissedOrErr);
                }

                if (op == OperationCD.CLASH_DETECTION || op == OperationCD.REGROUP || op == OperationCD.CD_AND_SYNC)
                {
                    var (metaLvlsWarn, unusedLevels, strLevelsList, _) = ModelStateHelper.GetLevelInfoMetadataWarning(customization.ClashMetadata, levels, levelId);
                    // A metadata warning is raised only when the metadata asks for the value and
                    // the referenced items are also unusable.
                    if (metaLvlsWarn && unusedLevels)
                        AddWarningMessage(aux.UserText.LevelsMetaWontBeCalculated + " " + strLevelsList + " " + aux.UserText.CD_PleaseReferToMetadata);

                    var (metaGridsWarn, unusedGrids, strGridsList, _) =
                        ModelStateHelper.GetGridInfoMetadataWarning(customization.ClashMetadata, grids, gridIds);
                    if (metaGridsWarn && unusedGrids)
                        AddWarningMessage(aux.UserText.GridsMetaWontBeCalculated + " " + strGridsList + " " + aux.UserText.CD_PleaseReferToMetadata);

                    var (metaZonesWarn, unusedZones, strZonesList, _) =
                        ModelStateHelper.GetZoneInfoMetadataWarning(customization.ClashMetadata, zones);
                    if (metaZonesWarn && unusedZones)
                        AddWarningMessage(aux.UserText.ZonesMetaWontBeCalculated + " " + strZonesList + " " + aux.UserText.CD_PleaseReferToMetadata);
                }

                if (op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC)
                {
                    var automation = customization.IssueAutomation;
                    var template = overrideClashIssueGeneration?.template;

                    if (automation.TryGetITSyncBlockers(template, out var automationErrors))
                        AddBlockingMessage(aux.UserText.ClashDetection_CantCreateIssues + "\n" +
                                           automationErrors + "\n" +
                                           aux.UserText.CD_ReferToAutomation);

                    if (automation.TryGetITSyncWarnings(template, levelId, out var automationWarnings))
                        AddWarningMessage(automationWarnings + "\n" +
                                          aux.UserText.CD_ReferToAutomation);
                        
                }
                
                if (op == OperationCD.SYNC || op == OperationCD.CD_AND_SYNC)
                {
                    var viewSettings = customization.IssueViewSettings;
                    if (viewSettings.SectionBoxFitAroundAsEnum() ==
                        ClashHelperShared.SectionBoxFitAround.Level)
                    {
                        // The shared builder is returned when the scope ends. All level-extent
                        // problems are gathered into it and reported as a single blocking message.
                        using var _ = new SharedStringBuilder(out var message);
                        
                        var (any, messageForUser, _) = (test.GetClashTestLevelModelsError());
                        if (any) message.AppendLine(messageForUser);

                        // RestoreHorizontalExtendModel may modify the view settings while
                        // validating. It reports through the out flag whether the referenced model
                        // was deleted.
                        viewSettings.RestoreHorizontalExtendModel(out var horizontalExtendModelDeleted);
                        if (horizontalExtendModelDeleted)
                            message.AppendLine(UserText.ClashDetection_CantSyncIT_HorizontalExtendsModelDeleted);

                        if (message.Length > 0)
                        {
                            message.AppendLine(UserText.CD_ReferToIssueViewSettings);
                            AddBlockingMessage(message.ToString());
                        }
                    }
                }
                
                // Only the first five tests that have any errors or warnings get their full
                // message text. Every later test gets just its name and counts, so the popup stays
                // short. For example, with seven failing tests, tests six and seven show only
                // "Name: N errors".
                if (maxErroStrings > 0)
                {
                    if (errorsCount > 0 || warningsCount > 0)
                    {
                        // The budget is spent only by a test that actually produced messages.
                        // Tests with nothing to report leave it untouched.
                        maxErroStrings--;
                        
                        if (errorsCount > 0)
                            AddToResultMessage(test.Name + ": " + string.Format(aux.UserText.ErrorsFromat, errorsCount) + "\n\n" + $"{blockMessage}");
                        
                        if (warningsCount > 0)
                            AddToResultMessage(test.Name + ": " + string.Format(aux.UserText.WarningsFormat, warningsCount) + "\n\n" + $"{warnMessage}");
                    }
                }
                else
                {
                    if (errorsCount > 0)
                        AddToResultMessage(test.Name + ": " + string.Format(aux.UserText.ErrorsFromat, errorsCount));
                    
                    if (warningsCount > 0)
                        AddToResultMessage(test.Name + ": " + string.Format(aux.UserText.WarningsFormat, warningsCount));
                }

                // A test with warnings but no blocking errors still counts as runnable and goes
                // into testListNoErrors.
                if (errorsCount == 0)
                    testListNoErrors.Add(test);
            }
            return (testListNoErrors, resultMessage.ToString(), block, warn);
        }

        public async Task RunClashTests(List<IClashesTest> clashTests)
        {
            using var sw = new ralveto.Utils.LogStopwatch("ClashDetectionProcess");

            if (!IsAPIExistAndOpened()) return;
            // Detection starts only if validation allowed it. It runs under the project-or-app
            // cancellation token rather than a queue token.
            if (await TryToShowErrorsAndWarningsBeforeOperation(OperationCD.CLASH_DETECTION, clashTests))
                await RunClashDetectionProcessAsync(clashTests, null,
                    aux.ProjectHelperShared.ProjectOrAppCancellationToken, null);
        }


        public async Task RegroupClashTests(List<IClashesTest> clashTests)
        {
            if (!IsAPIExistAndOpened()) return;
            if (await TryToShowErrorsAndWarningsBeforeOperation(OperationCD.REGROUP, clashTests))
            {
                // Regrouping runs in the scene queue. Each test may need to be opened first, and
                // listeners are told the result state changed.
                await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Regroup clash tests", token =>
                    DoActionWithClashTestsThatNeedToBeOpened(clashTests, eClashTestChangedField.ResultState,
                        token, RegroupTestAsync, null),
                    _ => null);
            }
        }
    }
}
