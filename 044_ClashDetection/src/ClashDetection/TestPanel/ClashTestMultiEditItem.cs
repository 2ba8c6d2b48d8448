/*
 * Builds the settings panel for several selected tests from a fixed list of field controllers.
 * Each field gets a predicate that must hold for every selected test. Fields that implement
 * IToggleConsumer are also registered in a hotkey queue, and the item's Consume and Fill forward
 * to that queue. The labels field's expanded state is kept in a static shared across instances: it
 * is saved on ReleaseView and restored on SetView before the fields bind. ProcessTestChanged
 * refreshes all fields only when the changed test belongs to the selection.
 */
using System;
using System.Collections.Generic;
using input2;
using input2.tools;
using ClashDetection.IssueAutomation.Simple;
using ClashDetection.TestPanel.Info;

namespace ClashDetection.TestPanel
{
    public class ClashTestMultiEditItem : IEditItem
    {
        private List<IFieldController> fields;
        private List<ClashTestDataWrapper> clashTests;
        private LabelsMultipleFieldController labelsField;
        /// <summary>
        /// Holds only the fields that AddField found to implement IToggleConsumer.
        /// </summary>
        private ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll("Multi info", true);

        /// <summary>
        /// Static, so the expanded state carries over from one multi-selection panel to the next.
        /// </summary>
        private static bool labelsFieldLastExpanded = false;

        public ClashTestMultiEditItem(List<ClashTestDataWrapper> clashTests)
        {
            this.clashTests = clashTests;
            fields = new List<IFieldController>();
            AddField(new SelectedTestsFieldController(clashTests.Count));
            AddField(new CheckoutTestsFieldController(clashTests, CheckHasEditAccessToAllTests));
            // Editing access rights needs admin access to every selected test.
            AddField(new AccessRightsMultiFieldController(clashTests, CheckHasAdminAccessToAllTests));
            AddField(new ImportSettingsFieldController(clashTests, CheckAllTestsHasAccessAndIsCheckedOutAndCanOpenImportPopup));
            AddField(new IssueAutomationMultipleActionsFieldController(clashTests, CheckHasAdminAccessAndIsCheckedOutAllTests));
            AddField(new MultiSelectPermissionFieldController(clashTests, CheckHasAdminAccessToAllTests));
            labelsField = new LabelsMultipleFieldController(clashTests, CheckHasAdminAccessToAllTests);
            AddField(labelsField);
        }

        public void RefreshLocale()
        {
            foreach (IFieldController field in fields)
            {
                field.RefreshLocale();
            }
        }

        public void ProcessTestChanged(ClashTestDataWrapper clashTest)
        {
            if (clashTests.Contains(clashTest))
            {
                foreach (IFieldController field in fields)
                {
                    field.RefreshView();
                }
            }
        }

        public void SetView(ClashTestSettingsPanel view)
        {
            // Restored before any field binds to the view.
            labelsField.IsExpanded = labelsFieldLastExpanded;
            foreach (IFieldController field in fields)
            {
                field.SetView(view);
            }
        }

        public void ReleaseView()
        {
            // Saved before the fields release their views.
            labelsFieldLastExpanded = labelsField.IsExpanded;
            foreach (IFieldController field in fields)
            {
                field.ReleaseView();
            }
        }

        /// <summary>
        /// Registration order here is also the order of refresh, binding and release.
        /// </summary>
        private void AddField(IFieldController fieldController)
        {
            fields.Add(fieldController);
            if (fieldController is IToggleConsumer hotkeysConsumer)
                hotkeysQueue.Register(hotkeysConsumer);
        }

        /// <summary>
        /// Every predicate first checks that change operations are not disabled project-wide.
        /// TrueForAll on an empty list returns true, so with no tests only that project check
        /// decides.
        /// </summary>
        private bool CheckHasEditAccessToAllTests()
        {
            return !LoadedProject.AllChangeOperationsDisabled()
                && clashTests.TrueForAll(ClashTestsRightsHelper.HasRightsToEditClashTest);
        }

        private bool CheckHasAdminAccessToAllTests()
        {
            return !LoadedProject.AllChangeOperationsDisabled()
                && clashTests.TrueForAll(ClashTestsRightsHelper.HasAdminRightsForTest);
        }

        private bool CheckHasAdminAccessAndIsCheckedOutAllTests()
        {
            // Admin rights are checked across all tests before the lock check runs across all
            // tests.
            return !LoadedProject.AllChangeOperationsDisabled()
                && clashTests.TrueForAll(ClashTestsRightsHelper.HasAdminRightsForTest)
                && clashTests.TrueForAll(ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice);
        }

        private bool CheckAllTestsHasAccessAndIsCheckedOutAndCanOpenImportPopup()
        {
            // CanOpenWithTests runs first, and the && operator skips the access checks when it
            // fails.
            return ImportClashTestSettings.CanOpenWithTests(clashTests)
                && CheckHasAdminAccessAndIsCheckedOutAllTests();
        }

        public bool IsActive => true;
        public void Consume(IReusableData inputData) => hotkeysQueue.Consume(inputData);
        public void Fill(global::input2.Input2Log log) => hotkeysQueue.Fill(log);
    }
}
