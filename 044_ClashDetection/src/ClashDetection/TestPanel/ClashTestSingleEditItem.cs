/*
 * Builds the settings panel for a single clash test. Field controllers are kept in one list, and
 * the expandable ones are also indexed by a flag. A static bitmask records which expandable fields
 * were open when a view was released and restores them on the next SetView, even in an item for
 * another test. Each field gets an access predicate that combines a project-wide change check with
 * the test's edit or admin rights and, for most fields, its checkout state. Hotkey input goes to a
 * queue of the fields that implement IToggleConsumer.
 */
using System;
using System.Collections.Generic;
using input2;
using input2.tools;
using ClashDetection.IssueAutomation.Simple;
using ClashDetection.TestPanel.Info;

namespace ClashDetection.TestPanel
{
    public class ClashTestSingleEditItem : IEditItem
    {
        /// <summary>
        /// Static bitmask shared by all instances, with one set bit per expanded field. For
        /// example, Title (1) and Labels (1024) expanded gives 1025.
        /// </summary>
        private static ExpandableFieldFlags expandedFieldsCache = 0;
        private List<IFieldController> fields;
        /// <summary>
        /// Contains only the fields added through AddExpandableField, a subset of fields.
        /// </summary>
        private Dictionary<ExpandableFieldFlags, IExpandableFieldController> expandableFields;
        private ClashTestDataWrapper clashTest;
        private ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll("Single info", true);

        public ClashTestSingleEditItem(ClashTestDataWrapper clashTest)
        {
            this.clashTest = clashTest;
            fields = new List<IFieldController>();
            expandableFields = new Dictionary<ExpandableFieldFlags, IExpandableFieldController>();
            // The order of these calls is the order in which fields are refreshed, bound and
            // released.
            AddField(new SelectedTestsFieldController(1));
            AddField(new WarningFieldController(clashTest, CheckTestHasEditAccess));
            AddExpandableField(ExpandableFieldFlags.Title, new TitleFieldController(clashTest, CheckTestHasAdminAccess));
            AddExpandableField(ExpandableFieldFlags.Selection, new SelectionFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.ViewSettings, new ClashIssueViewSettingsFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.Type, new TypeFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.LevelModel, new LevelModelsFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.GridModels, new GridModelsFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.IgnoreClashes, new IgnoreClashesFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.MetaData, new MetaDataFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.Grouping, new GroupingFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.IssueAutomation, new IssueAutomationFieldController(clashTest, CheckTestHasAdminAccessAndIsCheckedOut));
            AddExpandableField(ExpandableFieldFlags.AccessRights, new AccessRightsFieldController(clashTest, CheckTestHasAdminAccess));
            AddExpandableField(ExpandableFieldFlags.Labels, new LabelsFieldController(clashTest, CheckTestHasAdminAccess));
            // Import settings is added as a plain field, so its expanded state is never cached.
            AddField(new ImportSettingsFieldController(clashTest, CheckTestHasAccessAndIsCheckedOutAndCanOpenImportPopup));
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
            // Only a change to this item's own test refreshes the fields.
            if (this.clashTest == clashTest)
            {
                foreach (IFieldController field in fields)
                {
                    field.RefreshView();
                }
            }
        }

        public void SetView(ClashTestSettingsPanel view)
        {
            // Expanded states are applied before the fields bind to the view.
            ApplyExpandedFieldsCache();
            foreach (IFieldController field in fields)
            {
                field.SetView(view);
            }
        }

        public void ReleaseView()
        {
            // The cache is captured before the fields release their views.
            RefreshExpandedFieldsCache();
            foreach (IFieldController field in fields)
            {
                field.ReleaseView();
            }
        }

        private void RefreshExpandedFieldsCache()
        {
            // Resetting first means fields that are collapsed now lose their bits.
            expandedFieldsCache = ExpandableFieldFlags.NONE;
            foreach (var kvpField in expandableFields)
            {
                ExpandableFieldFlags fieldType = kvpField.Key;
                if (kvpField.Value.IsExpanded)
                {
                    expandedFieldsCache |= fieldType;
                }
            }
        }

        private void ApplyExpandedFieldsCache()
        {
            foreach (var kvpField in expandableFields)
            {
                ExpandableFieldFlags fieldType = kvpField.Key;
                // Every expandable field is assigned, so fields whose bit is absent are collapsed.
                kvpField.Value.IsExpanded = CheckFieldExpandedInCache(fieldType);
            }
        }

        private bool CheckFieldExpandedInCache(ExpandableFieldFlags fieldFlag)
        {
            // With cache 1025, Labels (1024) gives 1025 & 1024 = 1024, so it is expanded.
            // Selection (2) gives 0, so it is collapsed.
            return (expandedFieldsCache & fieldFlag) != ExpandableFieldFlags.NONE;
        }

        private void AddField(IFieldController fieldController)
        {
            fields.Add(fieldController);
            if (fieldController is IToggleConsumer hotkeysConsumer)
                hotkeysQueue.Register(hotkeysConsumer);
        }

        private void AddExpandableField(ExpandableFieldFlags fieldFlag, IExpandableFieldController fieldController)
        {
            // Dictionary.Add throws on a repeated key, so each flag can back only one field.
            expandableFields.Add(fieldFlag, fieldController);
            AddField(fieldController);
        }

        private bool CheckTestHasEditAccess()
        {
            // Every predicate first checks that change operations are not disabled project-wide,
            // and && stops at the first failing condition.
            return !LoadedProject.AllChangeOperationsDisabled()
                && ClashTestsRightsHelper.HasRightsToEditClashTest(clashTest);
        }

        private bool CheckTestHasAdminAccess()
        {
            return !LoadedProject.AllChangeOperationsDisabled()
                && ClashTestsRightsHelper.HasAdminRightsForTest(clashTest);
        }

        private bool CheckTestHasAdminAccessAndIsCheckedOut()
        {
            return !LoadedProject.AllChangeOperationsDisabled()
                && ClashTestsRightsHelper.HasAdminRightsForTest(clashTest)
                && ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest);
        }

        private bool CheckTestHasAccessAndIsCheckedOutAndCanOpenImportPopup()
        {
            // Import also needs CanOpenWithTest on top of admin rights and the checkout condition.
            return ImportClashTestSettings.CanOpenWithTest(clashTest)
                && CheckTestHasAdminAccessAndIsCheckedOut();
        }

        public bool IsActive => true;
        public void Consume(IReusableData inputData) => hotkeysQueue.Consume(inputData);
        public void Fill(Input2Log log) => hotkeysQueue.Fill(log);

        /// <summary>
        /// Each value is a distinct power of two, so values OR together into the cache without
        /// overlap. A new member needs a bit that is not yet used.
        /// </summary>
        public enum ExpandableFieldFlags
        {
            NONE = 0,
            Title = 1,
            Selection = 2,
            ViewSettings = 4,
            Type = 8,
            LevelModel = 16,
            GridModels = 32,
            MetaData = 64,
            Grouping = 128,
            IssueAutomation = 256,
            AccessRights = 512,
            Labels = 1024,
            IgnoreClashes = 2048
        }
    }
}
