/*
 * Drives the level-model row of the clash test settings panel and edits it through a levels popup.
 * GetViewData chooses where the level comes from: the test's own customization when it uses a
 * custom level model, otherwise the project-wide level from the visual tab model. It turns that
 * level into a type caption and a level name. TryOpenEditView seeds the popup from the test's
 * customization, and the apply callback writes the choice through ClashTestsManager and marks the
 * view dirty. While subscribed, changes to the visual tab model also mark the view dirty for tests
 * that follow project levels.
 */
using System;
using aux;
using clashes;
using static Evvirel.Clashes.ClashesAPI;
using static ralveto.Project.Props5;

namespace ClashDetection.TestPanel.Info
{
    public class LevelModelsFieldController : BaseSingleEditFieldController<LevelModelsEditableInfo.RefreshData, LevelModelsEditableInfo>
    {
        protected override bool HasLocalizableViewData => true;
        /// <summary>
        /// Editor visibility comes from the combined property built in the constructor from two
        /// popup observers, one for each popup that can edit this field.
        /// </summary>
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isAnyEditorVisibleProp;
        
        private PopupVisibilityObserver<LevelsForClashPopup> isMainEditorVisibleProp = new PopupVisibilityObserver<LevelsForClashPopup>();
        private PopupVisibilityObserver<LevelsCustomizationPopup> isSecondaryEditorVisibleProp = new PopupVisibilityObserver<LevelsCustomizationPopup>();
        private AnyTrueProps isAnyEditorVisibleProp;
        
        public LevelModelsFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker, true)
        {
            isAnyEditorVisibleProp = new AnyTrueProps(isMainEditorVisibleProp, isSecondaryEditorVisibleProp);
        }

        protected override LevelModelsEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.levelModelsInfo;
        }

        protected override LevelModelsEditableInfo.RefreshData GetViewData()
        {
            string typeCaption;
            EntityIdNamed levelIdNamed;
            
            // A custom level model reads the level from the test's own customization, so that
            // level no longer follows the project setting.
            if (ClashTestHelper.IsCustomLevelModel(clashTest))
            {
                typeCaption = UserText.ClashTestInfo_GridsLevels_Settings_CustomLevels;
                levelIdNamed = clashTest.Data.Revision.Customization.LevelModel.LinkIdNamed.Value;
            }
            else
            {
                typeCaption = UserText.ClashTestInfo_GridsLevels_Settings_ProjectLevels;
                // With no visual tab model instance the level falls back to EntityIdNamed.Empty,
                // and the name lookup below is then skipped.
                levelIdNamed = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed ?? EntityIdNamed.Empty;
            }

            // The name lookup runs only for a non-empty id. A missing scene instance and an empty
            // name both give the dash caption: an empty project level shows the ProjectLevels type
            // caption with the value "-".
            string levelName = levelIdNamed.EntityId.IsEmpty ? null : SceneProps.Instance?.GetEvvirelName(levelIdNamed.EntityId);
            string valueCaption = string.IsNullOrEmpty(levelName) ? "-" : levelName;
         
            return new LevelModelsEditableInfo.RefreshData
            {
                typeCaption = typeCaption,
                valueCaption = valueCaption,
                baseData = GetBaseData(),
            };
        }
        
        protected override void TryOpenEditView(bool hasAccess)
        {
            // Non-custom tests open the popup with the default tagging and an empty level, because
            // only a custom level model stores these values.
            WayOfLevelTaggingEnum wayOfLevelTagging = WayOfLevelTaggingEnum.Default;
            EntityIdNamed levelIdNamed = EntityIdNamed.Empty;
            bool isCustom = ClashTestHelper.IsCustomLevelModel(clashTest);
            if (isCustom)
            {
                ClashesTestLevelModel rawLevelModel = clashTest.Data.Revision.Customization.LevelModel;
                // A true stored flag maps to UseTheLevelAboveTheArtifact and false maps to
                // Default; the apply callback maps it back the same way.
                wayOfLevelTagging = rawLevelModel.IsUseLevelAboveClash ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact : WayOfLevelTaggingEnum.Default;
                levelIdNamed = rawLevelModel.LinkIdNamed.Value;
            }
            
            LevelsForClashPopup.Instance.Show(clashTest.Name, isCustom, wayOfLevelTagging, levelIdNamed, EditPopup_OnUserClickApply);
        }

        private void EditPopup_OnUserClickApply(bool isCustom, WayOfLevelTaggingEnum wayOfTagging, EntityIdNamed linkIdNamed)
        {
            var result = ClashTestsManager.Instance.SetClashTestLevels(clashTest.Data,
                isCustom, wayOfTagging == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact, linkIdNamed);

            // The view is refreshed only when the manager reports success, so a failed apply
            // leaves the displayed caption unchanged.
            if (result.IsOk)
            {
                isViewDirty = true;
            }
        }
        
        protected override string GetWarningCaption()
        {
            EntityIdNamed? testLevel = clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed;
            // Both levels go to the helper, which compares the test's level with the project's.
            // Either one may be null when the chain or the instance is missing.
            EntityIdNamed? visualLevel = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            
            return ModelStateHelper.GetLevelsBrokenWarning(testLevel, visualLevel).warningMsg;
        }

        #region Visual Model

        protected override void Subscribe()
        {
            base.Subscribe();
            
            // Subscribe and Unsubscribe must stay paired so the handler is removed from the same
            // visual tab model instance it was added to.
            project.settings.VisualTabModelImpl.Instance.OnModelWasChanged += VisualTabModel_OnChanged;
        }
        
        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            
            project.settings.VisualTabModelImpl.Instance.OnModelWasChanged -= VisualTabModel_OnChanged;
        }
        
        private void VisualTabModel_OnChanged()
        {
            // Only tests that follow project levels show the visual tab model's level, so a test
            // with a custom level model ignores these changes.
            if (!ClashTestHelper.IsCustomLevelModel(clashTest))
            {
                isViewDirty = true;
            }
        }

        #endregion
    }
}
