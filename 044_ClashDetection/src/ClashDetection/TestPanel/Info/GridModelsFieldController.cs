/*
 * Shows which grid models one clash test uses and opens the grid popup to change them. The caption
 * comes from the test's own grid list when it uses custom grids, or from the project's grid list
 * otherwise, with model names joined by commas. Editing counts as visible while either of the two
 * grid popups is open. A successful apply marks the view dirty. Project model changes also mark it
 * dirty, but only for tests that are not custom. That subscription lives between Subscribe and
 * Unsubscribe.
 */
#nullable enable
namespace ClashDetection.TestPanel.Info
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using aux;
    using project.settings;

    public class GridModelsFieldController : BaseSingleEditFieldController<GridModelsEditableInfo.RefreshData, GridModelsEditableInfo>
    {
        /// <summary>
        /// Created on first use and cleared before each refresh, so one builder is reused across
        /// captions.
        /// </summary>
        private StringBuilder? sb;
        /// <summary>
        /// True while either popup observer reports visible; it is built from the two observers in
        /// the constructor.
        /// </summary>
        private AnyTrueProps isAnyEditorVisibleProp;

        protected override bool HasLocalizableViewData => true;
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isAnyEditorVisibleProp;

        private PopupVisibilityObserver<GridsForClashPopup> isMainEditorVisibleProp = new PopupVisibilityObserver<GridsForClashPopup>();
        private PopupVisibilityObserver<GridsCustomizationPopup> isSecondaryEditorVisibleProp = new PopupVisibilityObserver<GridsCustomizationPopup>();

        public GridModelsFieldController(ClashTestDataWrapper data, System.Func<bool> accessChecker) : base(data, accessChecker, true)
        {
            isAnyEditorVisibleProp = new AnyTrueProps(isMainEditorVisibleProp, isSecondaryEditorVisibleProp);
        }

        protected override GridModelsEditableInfo GetView(ClashTestSettingsPanel view) => view.gridModelsInfo;

        protected override GridModelsEditableInfo.RefreshData GetViewData()
        {
            string typeCaption;
            string valueCaption;
            List<ralveto.Project.Props5.EntityIdNamed>? models;
            
            // For non-custom tests a missing VisualTabModelImpl.Instance leaves models null, which
            // leads to the "-" caption below.
            if (ClashTestHelper.IsCustomGridModels(clashTest))
            {
                typeCaption = UserText.ClashTestInfo_GridsLevels_Settings_CustomGrids;
                var gridModels = clashTest.Data.Revision.Customization.GridModels;
                models = gridModels.LinkIdNameds;
            }
            else
            {
                typeCaption = UserText.ClashTestInfo_GridsLevels_Settings_ProjectGrids;
                models = VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
            }

            // A null or empty list, or an invalid scene description, gives "-". For example, two
            // models whose names are A and B give "A, B".
            if (models is not null && models.Count > 0 && ProjectHelperShared.IsSceneDescriptionValid)
            {
                sb ??= new StringBuilder();
                sb.Clear();
                bool isFirst = true;

                foreach (var idNamed in models)
                {
                    if (!isFirst)
                    {
                        sb.Append(", ");
                    }
                    Debug.Assert(SceneProps.Instance is { });
                    var modelName = SceneProps.Instance.GetEvvirelName(idNamed.EntityId);
                    sb.Append(modelName);
                    isFirst = false;
                }

                valueCaption = sb.ToString();
            }
            else
            {
                valueCaption = "-";
            }

            return new GridModelsEditableInfo.RefreshData()
            {
                typeCaption = typeCaption,
                valueCaption = valueCaption,
                baseData = GetBaseData()
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            clashes.WayOfGridTaggingEnum wayOfTagging = clashes.WayOfGridTaggingEnum.Default;
            float multiTaggingGap = 0f;
            List<ralveto.Project.Props5.EntityIdNamed>? models = null;

            bool isCustom = ClashTestHelper.IsCustomGridModels(clashTest);
            if (isCustom)
            {
                var gridModels = clashTest.Data.Revision.Customization.GridModels;
                // Maps the stored bool to the enum by value, 1 when true and 0 when false. A
                // non-custom test keeps Default, a zero gap and a null model list.
                wayOfTagging = (clashes.WayOfGridTaggingEnum) (gridModels.IsStoreGridIntersectionsInProximity ? 1 : 0);
                models = gridModels.LinkIdNameds;
                multiTaggingGap = gridModels.ProximityOfGridIntersections;
            }

            GridsForClashPopup.Instance.Show(clashTest.Name, isCustom, wayOfTagging, multiTaggingGap, models, EditPopup_OnUserClickApply);
        }

        private void EditPopup_OnUserClickApply(bool isCustom, clashes.WayOfGridTaggingEnum wayOfTagging, float multiTaggingGap, List<ralveto.Project.Props5.EntityIdNamed>? linkIdNameds)
        {
            // The enum is turned back into the stored bool by comparing it with
            // StoreGridIntersectionsInProximity. Only a successful result marks the view dirty;
            // otherwise the caption stays as it was.
            var result = ClashTestsManager.Instance.SetClashTestGrids(clashTest.Data, isCustom, wayOfTagging == clashes.WayOfGridTaggingEnum.StoreGridIntersectionsInProximity, multiTaggingGap, linkIdNameds);
            if (result.IsOk)
            {
                isViewDirty = true;
            }
        }

        protected override string? GetWarningCaption()
        {
            var clashGrids = clashTest?.Data?.Revision?.Customization?.GridModels.LinkIdNameds;
            var projectGrids = VisualTabModelImpl.Instance?.Grids.LinkIdNameds;

            // Only the message part of the returned tuple is used; a null message means no
            // warning.
            var (_, warningMessage, _) = ModelStateHelper.GetGridsBrokenWarning(clashGrids, projectGrids, true);

            return warningMessage;
        }

        protected override void Subscribe()
        {
            base.Subscribe();

            // Subscribe and Unsubscribe must run in pairs on the same instance, so the handler is
            // detached from where it was attached.
            VisualTabModelImpl.Instance!.OnModelWasChanged += VisualTabModel_OnChanged;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();

            VisualTabModelImpl.Instance!.OnModelWasChanged -= VisualTabModel_OnChanged;
        }

        private void VisualTabModel_OnChanged()
        {
            // Custom tests ignore project grid changes, because their caption is built from their
            // own list.
            if (!ClashTestHelper.IsCustomGridModels(clashTest))
            {
                isViewDirty = true;
            }
        }
    }
}
