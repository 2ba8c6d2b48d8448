/*
 * Runs a sequence of popups that builds a new clash test. A list of step openers is assembled,
 * each step shows one popup and reports a WizardResult, and a local dispatcher moves forward or
 * back, finishes, or aborts. The test under construction lives in the static currentTest field.
 * The showroom step creates it, and later steps change it through ClashTestsManager. The caller's
 * handler in resultHandler receives (true, test) when creation finishes, or (false, null) when the
 * test is archived on Close. Because both fields are static, starting a new run replaces the
 * previous run's test and handler references.
 */
namespace ClashDetection
{
    using aux;
    using Evvirel.Clashes;
    using System.Collections.Generic;
    using UnityEngine;
    using ClashDetection.IssueAutomation;
    using ClashDetection.TestPanel;
    using amazon.lib;

    /// <summary>
    /// Provides the wizard for <see cref="ClashTest"/> creating.
    /// </summary>
    public static class ClashTestCreationWizard
    {
        /// <summary>
        /// Outcome each step reports to the dispatcher in StartCreatingClashTest. IsSuccess treats
        /// every value except Close as success, so steps save their edits on Back and SkipAll as
        /// well as Next.
        /// </summary>
        public enum WizardResult
        {
            /// <summary>
            /// Continue to the next window of the wizard.
            /// </summary>
            Next,
            /// <summary>
            /// Go back in the wizard windows queue.
            /// </summary>
            Back,
            /// <summary>
            /// Skip tne rest of the wizard windows, proceed to creating the <see cref="ClashTest"/>.
            /// </summary>
            SkipAll,
            /// <summary>
            /// User pressed 'Close', abort the wizard, destroy the <see cref="ClashTest"/> being created.
            /// </summary>
            Close,
        }
        /// <summary>
        /// created is true with the finished test when EndCreation runs, or false with null when
        /// DeleteCurrentTest archives the test.
        /// </summary>
        public delegate void ResultHandler(bool created, ClashTestDataWrapper clashTest);

        /// <summary> Type category of wizard clash test </summary>
        private static ClashesAPI.TestTypeCategoryEnum currentTestTypeCategory 
            => currentTest == null ?
            default(ClashesAPI.TestTypeCategoryEnum) :
            ClashTestHelperShared.GetCategory((TestTypeEnum)currentTest.Data.Revision.Customization.Rule.TestType);

        /// <summary> Clash Test created in wizard </summary>
        private static ClashTestDataWrapper currentTest = null;

        /// <summary> Clash test creation result handler </summary>
        private static ResultHandler resultHandler = null;

        /// <summary>
        /// Asks for confirmation before aborting. onCloseRequested runs only when the user picks
        /// the apply option, and the resume option invokes nothing.
        /// </summary>
        public static void ShowCloseWizardMessage(System.Action onCloseRequested)
        {
            const string ApplyKey = "CD.Creating.CancelMessage.Apply";
            const string ResumeKey = "CD.Creating.CancelMessage.Resume";

            aux.SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(
                "CD.Creating.CancelMessage".LocalizeString(),
                ApplyKey.LocalizeString(),
                ResumeKey.LocalizeString(),
                (confirmed) => { if (confirmed) onCloseRequested?.Invoke(); }
                );
        }

        /// <summary>
        /// Opens the wizard windows one by one, starting with the first one.
        /// </summary>
        public static void StartCreatingClashTest(ResultHandler handler)
        {
            // Cleared so that the showroom step creates a fresh test instead of reusing one left
            // from an earlier run.
            currentTest = null;
            resultHandler = handler;

            // Steps run in insertion order. index points at the popup currently shown and is
            // captured by the local functions below.
            List<WizardWindow> windows = new List<WizardWindow>();
            int index = 0;

            var showRoom = new WizardWindow(OpenShowRoom);
            windows.Add(showRoom);

            var clashType = new WizardWindow(OpenClashTypePopup);
            windows.Add(clashType);

            var searchSet = new WizardWindow(OpenSearchSetPopup);
            windows.Add(searchSet);

            // The import-settings step is added only when at least one clash test already exists,
            // so the list holds six or seven windows.
            if (ClashTestsManager.Instance.GetClashTestsCount() > 0)
            {
                var importSettings = new WizardWindow(OpenImportSettingsPopup);
                windows.Add(importSettings);
            }

            var ignoreClashes = new WizardWindow(OpenIgnoreClashesPopup);
            windows.Add(ignoreClashes);

            var grouping = new WizardWindow(OpenGroupingPopup);

            windows.Add(grouping);

            var issueAutomation = new WizardWindow(OpenIssueAutomationPopup);
            windows.Add(issueAutomation);

            // Opens the first window, the showroom. All further navigation happens from
            // ProcessResult callbacks.
            ShowPopup();

            void ShowNextPopup()
            {
                // Next on the last window finishes the wizard. With 7 windows, Next on index 6
                // makes index 7, which is not less than Count, so EndCreation runs.
                index++;
                if (windows.Count > index)
                {
                    ShowPopup();
                }
                else
                {
                    EndCreation();
                }
            }

            void ShowPreviousPopup()
            {
                index--;
                // Clamped at 0, so Back on the first window reopens the showroom.
                index = Mathf.Max(0, index);
                if (index >= 0)
                {
                    ShowPopup();
                }
            }

            void ShowPopup()
            {
                windows[index].Open(ProcessResult);
            }

            // Dispatches a popup's result. Back and Next move through the list, SkipAll finishes
            // at once with the current test, and Close archives the test and reports failure to
            // the handler.
            void ProcessResult(WizardResult result)
            {
                if (result == WizardResult.Back)
                {
                    ShowPreviousPopup();
                }
                else if (result == WizardResult.Next)
                {
                    ShowNextPopup();
                }
                else if (result == WizardResult.SkipAll)
                {
                    EndCreation();
                }
                else if (result == WizardResult.Close)
                {
                    // If Close comes before the showroom step has created a test,
                    // DeleteCurrentTest returns without calling the handler.
                    DeleteCurrentTest();
                }
            }
        }

        private static void OpenImportSettingsPopup(System.Action<WizardResult> resultCallback)
        {
            // The test is wrapped in a one-element list because both the import popup and
            // ImportSettingsFromClashTestToClashTests take lists of target tests.
            List<ClashTestDataWrapper> testAsList = new List<ClashTestDataWrapper> { currentTest };

            ImportClashTestSettings.Instance.OpenWithWizard(testAsList, (result) =>
            {
                var wizardResult = result.WizardResult;

                // Settings are presented as TestBased model, import and recalculate settings copied from multiple tests to a new one 
                if (wizardResult == WizardResult.Next 
                    && result.SelectedTest != null)
                {
                    // Settings are copied only on Next with a chosen source test. Back and SkipAll
                    // pass through without importing.
                    ClashTestsManager.Instance.ImportSettingsFromClashTestToClashTests(testAsList, result);
                }

                resultCallback?.Invoke(wizardResult);
            });
        }

        private static void OpenIgnoreClashesPopup(System.Action<WizardResult> resultCallback)
        {
            const bool UsePlayerPrefs = true;
            const bool SkipIfSetHasNoHistory = true;

            IgnoreClashesPopup.Instance.Open(currentTest, (result) =>
            {
                // IsSuccess is also true for Back, so ignore-clash choices are kept when the user
                // steps backwards.
                if (result.WizardResult.IsSuccess())
                {
                    ClashTestsManager.Instance.SetClashTestIgnoreClashesData(currentTest.Data, result.Data);
                }
                resultCallback?.Invoke(result.WizardResult);
            }, UsePlayerPrefs, SkipIfSetHasNoHistory);
        }

        private static void OpenClashTypePopup(System.Action<WizardResult> resultCallback)
        {
            // Opened in wizard mode. The selected rule is written to the test on any result other
            // than Close, and the result is then forwarded.
            Singleton<ClashingTypePopup>.Instance.Open(currentTest, true, (result) =>
            {
                if (result.WizardResult.IsSuccess())
                {
                    ClashTestsManager.Instance.SetClashTestClashingType(currentTest.Data, result.Rule);
                }
                resultCallback?.Invoke(result.WizardResult);
            }, isWizardMode: true);
        }

        private static void OpenGroupingPopup(System.Action<WizardResult> resultCallback)
        {
            // Grouping and clash naming are both seeded from the test's current customization and
            // written back together when the result is not Close.
            GroupingPopup.Instance.OpenByWizard(
                currentTest.Data, 
                currentTest.Data.Revision.Customization.Grouping,
                currentTest.Data.Revision.Customization.ClashNaming,
                isEditMode: true, 
                (result) =>
                {
                    if (result.WizardResult.IsSuccess())
                    {
                        // at the moment settings can be edited by one popup
                        ClashTestsManager.Instance.SetClashTestGrouping(currentTest.Data, result.Grouping);
                        ClashTestsManager.Instance.SetClashTestClashNaming(currentTest.Data, result.ClashNaming);
                    }
                    resultCallback?.Invoke(result.WizardResult);
            });
        }

        private static void OpenIssueAutomationPopup(System.Action<WizardResult> resultCallback)
        {
            // Nothing is written to the test in this callback; the popup's result goes straight to
            // the dispatcher.
            Singleton<IssueAutomationPopup>.Instance.ShowAsWizard(currentTest, isViewOnly: false, (result) =>
            {
                resultCallback?.Invoke(result);
            });
        }

        /// <summary>
        /// First step, which edits the test name and type. On the first pass currentTest is null,
        /// so the popup opens with an empty name and type value 0. On a revisit it shows the
        /// existing test's values.
        /// </summary>
        private static void OpenShowRoom(System.Action<WizardResult> resultCallback)
        {
            string name = currentTest?.Name ?? string.Empty;
            TestTypeEnum type = (TestTypeEnum)(currentTest?.Data.Revision.Customization.Rule.TestType ?? 0);

            ShowroomPopup.Instance.Open(name, type, (newName, newType, wizardResult) =>
            {
                if (wizardResult == WizardResult.Next)
                {
                    // Next is held back until the test has been created or updated, because every
                    // later step reads currentTest.Data.
                    ChangeCurrentTestNameAndType(newName, newType, callbackHandler: () =>
                    {
                        resultCallback?.Invoke(WizardResult.Next);
                    });
                }
                else
                {
                    // Other results, including Back and Close, are forwarded without touching the
                    // test.
                    resultCallback?.Invoke(wizardResult);
                }
            });
        }

        private static void OpenSearchSetPopup(System.Action<WizardResult> resultCallback)
        {
            const bool generateOutOfBorderSets = true;
            const bool isWizard = true;

            // On a non-Close result, a new customization is built from the chosen A and B set
            // lists and passed to SetClashTestCustomization with out-of-border set generation
            // enabled.
            Singleton<EditClashTestPopup>.Instance.OpenToEdit(currentTest, (result) =>
            {
                var wizResult = result.WizardResult;

                if (wizResult.IsSuccess())
                {
                    var customization = new ClashTestCustomization(result.SetsA, result.SetsB);
                    ClashTestsManager.Instance.SetClashTestCustomization(currentTest.Data, customization, generateOutOfBorderSets);
                }

                resultCallback?.Invoke(wizResult);

            }, generateOutOfBorderSets, isWizard);
        }

        /// <summary>
        /// Creates a new test when none exists, or when the new type falls in a different category
        /// than the current one; in that case the old test is archived first. Otherwise it renames
        /// the existing test asynchronously and, if IsSettingsReset allows it, rewrites the rule's
        /// type and default surface type. callbackHandler runs once creation or the rename path
        /// completes.
        /// </summary>
        private static async void ChangeCurrentTestNameAndType(string name, TestTypeEnum type, System.Action callbackHandler)
        {
            if (currentTest == null || currentTestTypeCategory != ClashTestHelperShared.GetCategory(type))
            {
                if (currentTest != null)
                {
                    DeleteCurrentTest();
                }

                // currentTest is assigned only inside this callback, so the wizard does not
                // advance until creation has completed.
                ClashTestsManager.Instance.CreateClashTest(name, type, (clashTest) =>
                {
                    currentTest = clashTest;
                    callbackHandler?.Invoke();
                });
            }
            else
            {
                // Renaming goes through the scene operations queue. Awaiting it keeps the type
                // update below from starting before the name has been set.
                var renamingResult = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("Renaming clash test", cancellationToken => 
                    ClashesAPI.Instance.SetTestNameAsync(cancellationToken, currentTest.Data, name));

                if (!renamingResult.IsOk)
                {
                    Debug.LogError($"Can't change clash test's name. Reason: {renamingResult}");
                }
                else
                {
                    var ruleSettings = currentTest.Data.Revision.Customization.Rule;

                    // The rule is rewritten only when the types differ after split variants are
                    // mapped to normal ones. A split type and its normal counterpart therefore
                    // leave the rule as it is.
                    if(IsSettingsReset((TestTypeEnum)ruleSettings.TestType, type))
                    {
                        ruleSettings.TestType = (int)type;
                        // The surface type is reset to the new type's default so that it matches
                        // the new type.
                        ruleSettings.SurfaceType = ClashTestsManager.GetDefaultSurfaceType(type);

                        renamingResult = ClashTestsManager.Instance.SetClashTestClashingType(currentTest.Data, ruleSettings);

                        if (!renamingResult.IsOk)
                        {
                            Debug.LogError($"Can't change clash test {currentTest.Name}[{currentTest.GUID}] type");
                        }
                    }
                }
                // Reached whether the rename succeeded or only logged an error, so the wizard
                // still moves on to the next step.
                callbackHandler?.Invoke();
            }
        }

        /// <summary>
        /// Archives the test, clears currentTest and reports (false, null). When currentTest is
        /// already null it returns early and the handler is not called.
        /// </summary>
        private static void DeleteCurrentTest()
        {
            if (currentTest == null)
            {
                return;
            }
            var list = new List<ClashTestDataWrapper>() { currentTest };
            ClashTestsManager.Instance.ArchiveTests(list);

            currentTest = null;
            resultHandler?.Invoke(false, null);
        }

        private static void EndCreation()
        {
            if (currentTest != null)
            {
                // If Revision or its customization is null, only an error is logged, the handler
                // is not invoked, and currentTest is still cleared below.
                var customization = currentTest.Data.Revision?.Customization;

                if (customization != null)
                {
                    // The false and true arguments pick set A and set B. A missing list counts as
                    // 0.
                    int searchSet_A_Count = customization.SearchSets(false)?.Count ?? 0;
                    int searchSet_B_Count = customization.SearchSets(true)?.Count ?? 0;
                    var testType = (TestTypeEnum)customization.Rule.TestType;

                    Statistics.AddStat(vim.StatActionType.ClashTestCreation, new Dictionary<string, string>
                    {
                        { "TestName", currentTest.Name },
                        { "Type", testType.ToString() },
                        { "LeftSSCount", searchSet_A_Count.ToString() },
                        { "RightSSCount", searchSet_B_Count.ToString() },
                    });

                    // The handler is cleared before it is invoked, so this run reports success
                    // once, and a later DeleteCurrentTest or EndCreation finds no handler to call.
                    var resultHandlerCopy = resultHandler;
                    resultHandler = null;

                    resultHandlerCopy?.Invoke(true, currentTest);
                }
                else
                {
                    Debug.LogError("New test's customization is null");
                }
            }
            // Cleared on every path, so the wizard holds no test once it has finished.
            currentTest = null;
        }

        /// <summary>
        /// True for every result except Close. Steps use it to decide whether to save their popup's
        /// data.
        /// </summary>
        public static bool IsSuccess(this WizardResult result) => result == WizardResult.Back || result == WizardResult.Next || result == WizardResult.SkipAll; 

        /// <summary>
        /// Identical inputs return false without conversion. Otherwise the result is true only if
        /// the types still differ after both are mapped from split variants to normal ones.
        /// </summary>
        internal static bool IsSettingsReset(TestTypeEnum oldType, TestTypeEnum newType)
        {
            if (oldType == newType)
            {
                return false;
            }

            oldType = ClashTestHelper.ConvertSplitTypeToNormal(oldType);
            newType = ClashTestHelper.ConvertSplitTypeToNormal(newType);

            return oldType != newType;
        }

        /// <summary>
        /// Holds the popup-opening method for one step. Open passes the dispatcher's callback to
        /// it, and a default instance with no action does nothing.
        /// </summary>
        private struct WizardWindow
        {
            private System.Action<System.Action<WizardResult>> openPopupAction;

            public WizardWindow(System.Action<System.Action<WizardResult>> openAction)
            {
                openPopupAction = openAction;
            }

            public void Open(System.Action<WizardResult> resultCallback)
            {
                openPopupAction?.Invoke(resultCallback);
            }
        }
    }
}
