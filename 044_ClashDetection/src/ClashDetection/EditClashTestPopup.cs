/*
 * Lets the user choose the A and B search sets of a clash test, in edit, view-only or wizard mode.
 * OpenToEdit loads every search set into both pickers and preselects the test's sets. It also
 * records any set reference that cannot be loaded as missing. Each selection change re-runs a
 * chain of warnings (missing, broken, personal, duplicate pairs), and the first three kinds block
 * the OK and next buttons. Closing by OK, cancel or the wizard sends an EditClashTestResult to the
 * stored callback, then SetIsActive(false) clears the pickers and all per-test state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using aux;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.TestPanel;
using static HelperV5;
using input2;
using Evvirel.Clashes;
using SearchSetPickerComponent;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using vim;
using static vim.Marker;
using static ClashDetection.ClashTestCreationWizard;
using static Evvirel.Clashes.ClashesAPI;
using static SearchSetPickerComponent.SearchSetPickerComponentController;

namespace ClashDetection
{
    public class EditClashTestPopup : WizardWindow
    {
        [SerializeField] EditClashTestPopupView view;
        Action<EditClashTestPopup.EditClashTestResult> callback;
        List<MarkerSearchSet> setsA;
        List<MarkerSearchSet> setsB;
        /// <summary>
        /// Backing list for testsBuffer, created on first use and reused by GetTestsToCheck so
        /// repeated duplicate checks do not allocate a new list.
        /// </summary>
        List<ClashTestDataWrapper> _testBuffer;
        private List<ClashTestDataWrapper> testsBuffer
        {
            get
            {
                _testBuffer ??= new List<ClashTestDataWrapper>();
                return _testBuffer;
            }
        }
        /// <summary>
        /// Test being shown. SetMode and RefreshCaptions dereference it, so it must be set before
        /// SetMode runs. GetTestsToCheck excludes it by reference, and closing resets it to null.
        /// </summary>
        ClashTestDataWrapper currentTest;
        /// <summary>
        /// Reused through GetStringBuilder and GetHashSetForGUID, which clear them before each use.
        /// </summary>
        StringBuilder strBuilder;
        HashSet<System.Guid> guidHashSet;
        /// <summary>
        /// SetMode sets this from the mode, but OpenToEdit then sets it to true for every mode.
        /// RefreshWarningCaption uses it to choose the editing or the creating wording for
        /// duplicates.
        /// </summary>
        bool openedToEdit = false;
        /// <summary>
        /// Recomputed by RefreshWarningCaption: true when a missing, broken or personal-set warning
        /// is shown. A duplicate-pair warning alone leaves it false.
        /// </summary>
        bool blockOkButton = false;
        /// <summary>
        /// Picker that receives forwarded input in Consume and that the Tab trigger toggles. It
        /// defaults to A on Open.
        /// </summary>
        SearchSetPickerComponentController lastActiveSetPicker;
        eMode currentMode;

        /// <summary>
        /// Referenced sets that could not be loaded, each tagged with its side. GetSetRefs adds
        /// them back into the result, so they are kept unless the user clears them.
        /// </summary>
        List<MissingSetWrapper> missingSets = new List<MissingSetWrapper>();

        /// <summary>
        /// Result is true only on OK and false on cancel. A wizard close leaves it false and sets
        /// WizardResult. SetsA and SetsB are filled only on OK or on a successful wizard result.
        /// </summary>
        public struct EditClashTestResult
        {
            public bool Result;
            public List<SetRef> SetsA;
            public List<SetRef> SetsB;
            public ClashTestCreationWizard.WizardResult WizardResult;
        }

        public enum eMode
        {
            Edit,
            ViewOnly,
            Wizard
        }

        protected override PopupBaseView baseView
        {
            get
            {
                return view;
            }
        }

        protected override Button CancelFallbackButton => view.ViewModeButtonOk;

        /// <summary>
        /// Subscribes the picker events once per instance. ButtonDoneRefreshInteractable starts
        /// with null sets, so OK and next begin disabled.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            view.ViewModeButtonOk.onClick.AddListener(delegate ()
            {
                SetIsActive(false);
            });
            view.SearchSetPickerA.OnSelectionChanged += SearchSetPickerA_OnSelectionChangedHandler;
            view.SearchSetPickerB.OnSelectionChanged += SearchSetPickerB_OnSelectionChangedHandler;
            TitleComponent.Init(string.Empty);
            ButtonDoneRefreshInteractable();
        }

        /// <summary>
        /// Any call with isEditMode false gives ViewOnly, whatever isWizardMode is. Wizard mode
        /// needs both flags true.
        /// </summary>
        public void OpenToEdit(ClashTestDataWrapper clashTest, Action<EditClashTestPopup.EditClashTestResult> callback, bool isEditMode, bool isWizardMode = false)
        {
            currentTest = clashTest;
            Open(clashTest, callback);

            eMode mode = eMode.Edit;
            if (!isEditMode)
            {
                mode = eMode.ViewOnly;
            }
            else if (isWizardMode)
            {
                mode = eMode.Wizard;
            }
            SetMode(mode);


            // The selections are read back from the pickers, so setsA and setsB hold only sets the
            // pickers could select. Refs that are not loaded are collected below.
            view.SearchSetPickerB.SelectSearchSets(clashTest.SetsB);
            view.SearchSetPickerA.SelectSearchSets(clashTest.SetsA);
            setsB = view.SearchSetPickerB.GetSelectedSets();
            setsA = view.SearchSetPickerA.GetSelectedSets();

            missingSets.Clear();
            // Missing refs are looked up separately for each side so GetSetRefs can return each
            // ref to the side it came from.
            foreach (var missing in GetUnfoundSets(clashTest.SetsA))
            {
                missingSets.Add(new MissingSetWrapper() { SetRef = missing, SetB = false });
            }
            foreach (var missing in GetUnfoundSets(clashTest.SetsB))
            {
                missingSets.Add(new MissingSetWrapper() { SetRef = missing, SetB = true });
            }

            openedToEdit = true;

            // Runs last because it needs missingSets and both selections in place. It also sets
            // blockOkButton.
            RefreshWarningCaption();
        }

        /// <summary>
        /// Lazily yields each ref for which api.SearchSets.GetLoaded returns null, in list order.
        /// </summary>
        IEnumerable<SetRef> GetUnfoundSets(List<SetRef> list)
        {
            foreach (var missingSet in list)
            {
                if (vim.Marker.api.SearchSets.GetLoaded(missingSet, true) == null)
                {
                    yield return missingSet;
                }
            }
        }

        /// <summary>
        /// The warning is hidden and both pickers are filled with all sets before the popup becomes
        /// active.
        /// </summary>
        void Open(ClashTestDataWrapper clashTest, Action<EditClashTestPopup.EditClashTestResult> callback)
        {
            this.callback = callback;

            view.WarningElement.SetIsEnabled(false);
            ReloadSearchSet();
            SetIsActive(true);
            RefreshSelectionColor(clashTest);

            this.lastActiveSetPicker = view.SearchSetPickerA;
        }

        /// <summary>
        /// Takes the selection colours from the test's issue view settings and falls back to the
        /// view defaults when the test, data, revision or customization is null. Alpha is forced to
        /// 255, so the swatches are always opaque.
        /// </summary>
        void RefreshSelectionColor(ClashTestDataWrapper clashTest)
        {
            Color32 colorA = clashTest?.Data?.Revision?.Customization?.IssueViewSettings.ClashColorSelectionA.ToColor32() ?? (Color32)view.SelectionADefaultColor; colorA.a = byte.MaxValue;
            Color32 colorB = clashTest?.Data?.Revision?.Customization?.IssueViewSettings.ClashColorSelectionB.ToColor32() ?? (Color32)view.SelectionBDefaultColor; colorB.a = byte.MaxValue;
            view.SelectionAColorElement.color = colorA;
            view.SelectionBColorElement.color = colorB;
        }

        /// <summary>
        /// Both pickers become read-only in ViewOnly. OK and Cancel appear only in Edit, and
        /// ViewModeButtonOk only in ViewOnly. In Wizard neither set is shown and navigation is left
        /// to RefreshWizardState.
        /// </summary>
        void SetMode(eMode mode)
        {
            this.currentMode = mode;
            view.SearchSetPickerA.SetMode(mode == eMode.ViewOnly ? SearchSetPickerComponentController.eMode.ViewOnly : SearchSetPickerComponentController.eMode.Default);
            view.SearchSetPickerB.SetMode(mode == eMode.ViewOnly ? SearchSetPickerComponentController.eMode.ViewOnly : SearchSetPickerComponentController.eMode.Default);

            openedToEdit = mode == eMode.Edit;
            view.ButtonOk.gameObject.SetActive(mode == eMode.Edit);
            view.ButtonCancel.gameObject.SetActive(mode == eMode.Edit);
            view.ViewModeButtonOk.gameObject.SetActive(mode == eMode.ViewOnly);

            RefreshWizardState(mode == eMode.Wizard);

            // The rule's TestType is cast to TestTypeEnum to pick captions. This needs currentTest
            // and its revision's customization to be non-null.
            RefreshCaptions((TestTypeEnum)currentTest.Data.Revision.Customization.Rule.TestType, mode == eMode.Wizard);
        }

        /// <summary>
        /// Fills one fresh list and hands it to both pickers, so A and B offer the same sets.
        /// </summary>
        void ReloadSearchSet()
        {
            List<MarkerSearchSet> allSets = new List<MarkerSearchSet>();
            SSet.DataBridge.LoadSearchSets(allSets);
            view.SearchSetPickerA.Refresh(allSets);
            view.SearchSetPickerB.Refresh(allSets);
        }

        /// <summary>
        /// Activating only rechecks the buttons. Deactivating clears both pickers and every
        /// per-test field, so the next open starts from nothing.
        /// </summary>
        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);
            view.SearchSetPickerA.SetIsActive(value);
            view.SearchSetPickerB.SetIsActive(value);

            if (value)
            {
                ButtonDoneRefreshInteractable();
            }
            else
            {
                view.SearchSetPickerA.Clear();
                view.SearchSetPickerB.Clear();
                setsA = null;
                setsB = null;
                currentTest = null;
                missingSets.Clear();
            }
        }

        /// <summary>
        /// Updates side A, re-runs the warnings and button state, and makes A the picker that
        /// receives input.
        /// </summary>
        void SearchSetPickerA_OnSelectionChangedHandler()
        {
            setsA = view.SearchSetPickerA.GetSelectedSets();
            RefreshWarningCaption();
            ButtonDoneRefreshInteractable();

            lastActiveSetPicker = view.SearchSetPickerA;
        }

        void SearchSetPickerB_OnSelectionChangedHandler()
        {
            setsB = view.SearchSetPickerB.GetSelectedSets();
            RefreshWarningCaption();
            ButtonDoneRefreshInteractable();

            lastActiveSetPicker = view.SearchSetPickerB;
        }

        /// <summary>
        /// OK and wizard next share one rule: both sides need at least one set and no blocking
        /// warning. For example, A with 2 sets and B empty disables both buttons.
        /// </summary>
        void ButtonDoneRefreshInteractable()
        {
            bool interactable = !blockOkButton && setsA != null && setsA.Count > 0 && setsB != null && setsB.Count > 0;
            view.ButtonOk.interactable = interactable;
            buttonNext.interactable = interactable;
        }

        /// <summary>
        /// Priority chain: each check runs only if every earlier one produced no text, so only the
        /// first warning is shown. For example, 1 missing set and 2 broken sets show only the
        /// missing warning, and OK stays blocked.
        /// </summary>
        void RefreshWarningCaption()
        {
            string overSetsWarning = string.Empty;
            string overSetsButtonCaption = string.Empty;
            // Reset first, so clearing a problem can re-enable OK.
            blockOkButton = false;
            Action overSetsClickHandler;

            TryGetMissingSetsWarning(out overSetsWarning, out overSetsButtonCaption, out overSetsClickHandler);

            if (string.IsNullOrWhiteSpace(overSetsWarning))
            {
                TryGetBrokenSetsWarning(out overSetsWarning);
            }
            else
            {
                blockOkButton = true;
            }

            if (string.IsNullOrWhiteSpace(overSetsWarning))
            {
                TryGetPersonalSetsWarning(out overSetsWarning, out overSetsButtonCaption, out overSetsClickHandler);
            }
            else 
            {
                blockOkButton = true;
            }
            
            if (string.IsNullOrWhiteSpace(overSetsWarning))
            {
                TryToCheckABSets(out overSetsWarning, out overSetsButtonCaption, out overSetsClickHandler);
            }
            else
            {
                blockOkButton = true;
            }

            // The buttons are refreshed only after blockOkButton has its final value for this
            // pass.
            ButtonDoneRefreshInteractable();
            view.WarningElement.Refresh(overSetsWarning, overSetsButtonCaption, overSetsClickHandler);
        }

        /// <summary>
        /// Finds selected sets whose top-most ancestor has share None, only when a project is
        /// loaded and is not local. The HashSet counts a set chosen on both sides once. The Fix
        /// button is offered only with the ManageSearchSets permission.
        /// </summary>
        void TryGetPersonalSetsWarning(out string caption, out string buttonCaption, out Action buttonClickHandler)
        {
            caption = string.Empty;
            buttonCaption = string.Empty;
            buttonClickHandler = null;

            List<MarkerSearchSet> GetProblematicSets()
            {
                if (LoadedProject.Instance == null || LoadedProject.Instance.IsLocal)
                    return new();

                var sets = new HashSet<MarkerSearchSet>();

                foreach (var set in view.SearchSetPickerA.GetSelectedSets())
                {
                    if (GetHighestParentFolder(set).share == MarkerSearchSet.ShareEnum.None)
                        sets.Add(set);
                }

                foreach (var set in view.SearchSetPickerB.GetSelectedSets())
                {
                    if (GetHighestParentFolder(set).share == MarkerSearchSet.ShareEnum.None)
                        sets.Add(set);
                }

                return sets.ToList();
            }

            var personalSets = GetProblematicSets();

            if (personalSets.Count > 0)
            {
                caption = string.Format(aux.UserText.CreateEditClashTestPopup_PersonalSets, personalSets.Count);

                if (LoadedProject.IsProjectOperationEnabled(OP.ManageSearchSets))
                {
                    buttonCaption = aux.UserText.Fix;
                    buttonClickHandler = () => view.ShareSearchSetsPopup.Open(personalSets, (bool hasChanges) =>
                    {
                        if (hasChanges)
                        {
                            // Selections are captured before ReloadSearchSet and reapplied after
                            // it, so the user's choices carry over to the reloaded sets.
                            var tempA = view.SearchSetPickerA.GetSelectedSets();
                            var tempB = view.SearchSetPickerB.GetSelectedSets();

                            ReloadSearchSet();

                            view.SearchSetPickerA.SelectSearchSets(tempA);
                            view.SearchSetPickerB.SelectSearchSets(tempB);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Walks up ParentGUID recursively. It stops at an empty parent GUID or at a parent that is
        /// not loaded, and returns the last set reached. For example, set → folder F → root R with
        /// an empty ParentGUID returns R.
        /// </summary>
        MarkerSearchSet GetHighestParentFolder(MarkerSearchSet set)
        {
            if (set.ParentGUID == Guid.Empty)
            {
                return set;
            }

            var parent = api.SearchSets.GetLoaded(set.ParentGUID);

            if (parent == null)
                return set;

            return GetHighestParentFolder(parent);
        }

        /// <summary>
        /// Counts selected sets whose status is not OK on each side separately, so a broken set
        /// chosen for both A and B counts twice. This warning has a caption only and no button.
        /// </summary>
        void TryGetBrokenSetsWarning(out string caption)
        {
            caption = string.Empty;

            int countOfBrokenSets = GetCountOfSelectedBrokenSets();

            if (countOfBrokenSets > 0)
            {
                caption = string.Format(aux.UserText.CreateEditClashTestPopup_BrokenSets, countOfBrokenSets);
            }

            int GetCountOfSelectedBrokenSets()
            {
                int countOfBrokenSets = 0;
                foreach (var set in view.SearchSetPickerA.GetSelectedSets())
                {
                    if (set.Status != MarkerSearchSet.SearchSetStatus.OK)
                    {
                        countOfBrokenSets++;
                    }
                }
                foreach (var set in view.SearchSetPickerB.GetSelectedSets())
                {
                    if (set.Status != MarkerSearchSet.SearchSetStatus.OK)
                    {
                        countOfBrokenSets++;
                    }
                }
                return countOfBrokenSets;
            }
        }

        /// <summary>
        /// The button reads Show in view-only mode and Fix otherwise. Its handler lists the path of
        /// each missing ref. View-only shows this as information. Otherwise a confirmation is
        /// shown, and its yes answer clears missingSets and re-runs the warnings, so those refs
        /// drop out of GetSetRefs and OK can unblock.
        /// </summary>
        void TryGetMissingSetsWarning(out string caption, out string buttonCaption, out Action buttonClickHandler)
        {
            caption = string.Empty;
            buttonCaption = string.Empty;

            buttonClickHandler = null;
            

            if (missingSets.Count > 0)
            {
                caption = string.Format(aux.UserText.CreateEditClashTestPopup_MissingSearchSets, missingSets.Count);
                buttonCaption = currentMode == eMode.ViewOnly ? aux.UserText.Show : aux.UserText.Fix;
                buttonClickHandler = () =>
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(string.Format(aux.UserText.CreateEditClashTestPopup_MissingSearchSets_Fix, missingSets.Count));
                    foreach (var missingSet in missingSets)
                    {
                        sb.AppendLine(searchSetStatusUtil.GetSetRefPathAsString(missingSet.SetRef));
                    }
                    sb.Append(aux.UserText.CreateEditClashTestPopup_MissingSearchSets_WayToFix);

                    if (currentMode == eMode.ViewOnly)
                    {
                        SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(sb.ToString());
                    }
                    else
                    {
                        sb.Append(" " + aux.UserText.CreateEditClashTestPopup_MissingSearchSets_AddWayToFix_EditMode);

                        void DoOnYes(bool value)
                        {
                            if (value)
                            {
                                missingSets.Clear();
                                RefreshWarningCaption();
                            }
                        }
                        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(sb.ToString(), aux.UserText.CreateEditClashTestPopup_MissingSearchSets_ClearMissingSearchSets, aux.UserText.Cancel, DoOnYes);
                    }
                };
            }
        }

        /// <summary>
        /// Compares the current A×B pairs with every other loaded test. Nothing is checked unless
        /// both sides have sets and at least one other test exists.
        /// </summary>
        void TryToCheckABSets(out string warningCaption, out string buttonCaption, out Action buttonShowClickHandler)
        {
            warningCaption = string.Empty;
            buttonShowClickHandler = null;
            buttonCaption = string.Empty;

            List<ClashTestDataWrapper> testsToCheck = GetTestsToCheck();
            int duplicatesPairOfSets = 0;
            int duplicates = 0;
            string testsWithSameSetsNames = string.Empty;

            if (IsCheckingNeeded(testsToCheck.Count))
            {
                // The out order gives duplicatesPairOfSets the number of matching tests and
                // duplicates the number of distinct pairs checked.
                GetNamesAndCountOfTestsWithSameSetsPairs(testsToCheck, out testsWithSameSetsNames, out duplicatesPairOfSets, out duplicates);
            }

            if (duplicatesPairOfSets != 0)
            {
                // The editing wording is given the distinct-pair count, and the creating wording
                // is given the matching-test count.
                warningCaption = openedToEdit 
                    ? string.Format(aux.UserText.CreateEditClashTestPopup_Editing_HasDuplicateCaption, duplicates) 
                    : string.Format(aux.UserText.CreateEditClashTestPopup_Creating_HasDuplicateCaption, duplicatesPairOfSets);
                buttonShowClickHandler = () => SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(testsWithSameSetsNames);
                buttonCaption = aux.UserText.Show;
            }

            // testsToCheck is the shared buffer. Clearing it releases its references to the tests.
            testsToCheck.Clear();
        }

        List<ClashTestDataWrapper> GetTestsToCheck()
        {
            testsBuffer.Clear();
            var tests = ClashTestsManager.Instance.GetAllLoadedClashTest();
            if (tests != null)
            {
                foreach (var t in tests)
                {
                    // Comparison is by reference, so only this exact wrapper is skipped.
                    if (t != currentTest) testsBuffer.Add(t);
                }
            }
            return testsBuffer;
        }
        bool IsCheckingNeeded(int tests)
        {
            return setsA != null && setsA.Count > 0 && setsB != null && setsB.Count > 0 && tests > 0;
        }

        /// <summary>
        /// Builds each A×B pair once and scans the tests backwards for it. A matching test is
        /// recorded once by GUID and its name appended. For example, A={a1,a2} and B={b1} give 2
        /// pairs. A test holding both pairs is listed once, so count=1 and countOfSetsPairs=2.
        /// </summary>
        void GetNamesAndCountOfTestsWithSameSetsPairs(List<ClashTestDataWrapper> testsToCheck, out string detailedMessage, out int count, out int countOfSetsPairs)
        {
            StringBuilder sb = GetStringBuilder();
            sb.AppendLine(aux.UserText.CreateEditClashTestPopup_AlreadyClashingInSetsMessage);

            HashSet<Guid> guidAlreadyUsed = GetHashSetForGUID();

            List<PairOfSets> pairsAlreadyChecked = new List<PairOfSets>();
            for (int i = 0; i < setsA.Count; i++)
            {
                for (int j = 0; j < setsB.Count; j++)
                {
                    var pair = new PairOfSets(setsA[i], setsB[j]);
                    // Pair equality compares GUIDs in both orders, so the same two sets chosen in
                    // swapped roles are checked once.
                    if (pairsAlreadyChecked.FindIndex(p => p.Equals(pair)) == -1)
                    {
                        pairsAlreadyChecked.Add(pair);

                        for (int testIndex = testsToCheck.Count - 1; testIndex >= 0; testIndex--)
                        {
                            if (guidAlreadyUsed.Contains(testsToCheck[testIndex].GUID)) continue;

                            bool isContains = ClashTestHelper.ClashTestContaingsPairOfSets(testsToCheck[testIndex], pair.Set1, pair.Set2);

                            if (isContains)
                            {
                                guidAlreadyUsed.Add(testsToCheck[testIndex].GUID);
                                sb.AppendLine(testsToCheck[testIndex].Name);
                            }
                        }
                    }
                }
            }

            countOfSetsPairs = pairsAlreadyChecked.Count;
            detailedMessage = sb.ToString();
            count = guidAlreadyUsed.Count;

            // The shared builder and set are cleared once their values are taken. The message was
            // already copied by ToString.
            sb.Clear();
            guidAlreadyUsed.Clear();
        }

        StringBuilder GetStringBuilder()
        {
            strBuilder ??= new StringBuilder();
            strBuilder.Clear();
            return strBuilder;
        }

        HashSet<Guid> GetHashSetForGUID()
        {
            guidHashSet ??= new HashSet<Guid>();
            guidHashSet.Clear();
            return guidHashSet;
        }

        /// <summary>
        /// Each side's refs are built from its current selection plus its missing refs before
        /// SetIsActive(false) clears that state.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            var setsRefs = GetSetRefs(false);
            var setsBRefs = GetSetRefs(true);

            var result = new EditClashTestPopup.EditClashTestResult();
            result.Result = true;
            result.SetsA = setsRefs;
            result.SetsB = setsBRefs;
            this.callback?.Invoke(result);
            SetIsActive(false);
        }

        /// <summary>
        /// On wizard close the sets are attached only on success, and Result stays false.
        /// </summary>
        protected override void CloseWithWizardResult(WizardResult wizResult)
        {
            var result = new EditClashTestPopup.EditClashTestResult();
            result.WizardResult = wizResult;
            if (wizResult.IsSuccess())
            {
                result.SetsA = GetSetRefs(false);
                result.SetsB = GetSetRefs(true);
            }

            this.callback?.Invoke(result);
            SetIsActive(false);
        }

        /// <summary>
        /// Converts each selected set to a SetRef through the API, then appends missing refs whose
        /// side flag matches B, so unloaded references are not silently dropped.
        /// </summary>
        List<SetRef> GetSetRefs(bool B)
        {
            var selectedSets = B ? view.SearchSetPickerB.GetSelectedSets() : view.SearchSetPickerA.GetSelectedSets();

            List<SetRef> list = new List<SetRef>();
            foreach (var set in selectedSets)
            {
                SetRef set_ref = api.SearchSets.GetSetRef(set);
                list.Add(set_ref);
            }

            foreach (var m in missingSets)
            {
                if (m.SetB == B)
                    list.Add(m.SetRef);
            }

            return list;
        }

        protected override void OnCloseWithCancelHandler()
        {
            EditClashTestPopup.EditClashTestResult result = new EditClashTestPopup.EditClashTestResult();
            result.Result = false;
            this.callback?.Invoke(result);
            SetIsActive(false);
        }

        /// <summary>
        /// Input goes first to the active picker and then to the base window.
        /// </summary>
        public override void Consume(IReusableData inputData)
        {
            if (lastActiveSetPicker != null)
            {
                lastActiveSetPicker.Consume(inputData);
            }
            base.Consume(inputData);
        }
        protected override IEnumerable<TriggerData> GetTriggers()
        {
            // Adds Tab to the base triggers to switch which picker receives input.
            return new List<TriggerData>(base.GetTriggers()) { new TriggerData("Switch active set picker", this.SwitchActivePicker, KeyCode.Tab) };
        }
        private void SwitchActivePicker()
        {
            // A null picker or B switches to A, and A switches to B.
            if (lastActiveSetPicker == null || lastActiveSetPicker == view.SearchSetPickerB)
            {
                lastActiveSetPicker = view.SearchSetPickerA;
                return;
            }
            lastActiveSetPicker = view.SearchSetPickerB;
        }

        void RefreshCaptions(TestTypeEnum testType, bool isWizardMode)
        {
            var category = testType.GetCategory();
            string captionTextKey;
            // RequiredObject tests get their own title key. OldType and every other category share
            // the common title.
            switch (category)
            {
                case TestTypeCategoryEnum.OldType:
                    captionTextKey = "CD.Common.SearchSetPopup.Title";
                    break;
                case TestTypeCategoryEnum.RequiredObject:
                    captionTextKey = "CD.Required.SearchSetPopup.Title";
                    break;
                default:
                    captionTextKey = "CD.Common.SearchSetPopup.Title";
                    break;
            }

            TitleComponent.SetTitleKey(captionTextKey);
            TitleComponent.Refresh(isWizardMode, currentTest.Name);

            // Only RequiredObject tests get dedicated A and B picker captions.
            if (category == TestTypeCategoryEnum.RequiredObject)
            {
                view.TitleSearchSetPickerA.text = "CD.Required.SearchSetPopup.A".LocalizeString();
                view.TitleSearchSetPickerB.text = "CD.Required.SearchSetPopup.B".LocalizeString();
            }
            else
            {
                view.TitleSearchSetPickerA.text = "Searchsets A".LocalizeString();
                view.TitleSearchSetPickerB.text = "Searchsets B".LocalizeString();
            }
        }

        /// <summary>
        /// SetB true means the ref belongs to side B, and false means side A.
        /// </summary>
        private struct MissingSetWrapper
        {
            public SetRef SetRef;
            public bool SetB;
        }

        /// <summary>
        /// Unordered pair of sets used to avoid checking the same two sets twice.
        /// </summary>
        private struct PairOfSets
        {
            public MarkerSearchSet Set1 { get; private set; }
            public MarkerSearchSet Set2 { get; private set; }

            public PairOfSets(MarkerSearchSet s1, MarkerSearchSet s2)
            {
                // Set1 is s1 only when Name.CompareTo returns -1, otherwise the sets are swapped.
                // Equality matches by GUID in either order anyway.
                if (s1.Name.CompareTo(s2.Name) == -1)
                {
                    Set1 = s1;
                    Set2 = s2;
                }
                else
                {
                    Set1 = s2;
                    Set2 = s1;
                }
            }

            /// <summary>
            /// True when the GUIDs match in the same or the swapped order.
            /// </summary>
            public bool Equals(MarkerSearchSet set1, MarkerSearchSet set2)
            {
                if (Set1.GUID.Equals(set1.GUID) && Set2.GUID.Equals(set2.GUID))
                {
                    return true;
                }
                else
                {
                    if (Set1.GUID.Equals(set2.GUID) && Set2.GUID.Equals(set1.GUID))
                    {
                        return true;
                    }
                    else return false;
                }
            }

            public bool Equals(PairOfSets pair)
            {
                return Equals(pair.Set1, pair.Set2);
            }
        }
    }
}
