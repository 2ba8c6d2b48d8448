/*
 * Drives the metadata row of the clash test settings panel and edits it through the clash metadata
 * popup. GetViewData reads the test's clash metadata customization and collects display captions
 * and warnings. Room, space and area come from the stored flags. Level, grid and zone come from
 * ModelStateHelper checks that compare the test's models with the project's visual tab model. The
 * collected warnings replace the base warning caption. The popup callback writes a confirmed
 * selection through ClashTestsManager.
 */
using System;
using System.Collections.Generic;
using aux;
using Evvirel.Clashes;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.TestPanel.Info
{
    public class MetaDataFieldController : BaseSingleEditFieldController<MetaDataEditableInfo.RefreshData, MetaDataEditableInfo>
    {
        protected override bool HasLocalizableViewData => true;
        
        private PopupVisibilityObserver<ClashMetadataPopup> isEditViewVisibleProp = new PopupVisibilityObserver<ClashMetadataPopup>();

        public MetaDataFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker, false) { }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override MetaDataEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.metaDataInfo;
        }

        protected override MetaDataEditableInfo.RefreshData GetViewData()
        {
            string metaDataCaption;
            string warningCaption;
            
            // When the whole chain resolves to no metadata, the row shows UserText.None and no
            // warning, and FormWarningsAndCaptions is not called.
            SClashesTestClashMetadata? rawMetaData = clashTest.Data?.Revision?.Customization?.ClashMetadata;
            if (rawMetaData == null)
            {
                metaDataCaption = UserText.None;
                warningCaption = null;
            }
            else
            {
                // Captions and warnings are gathered into separate lists so they can be joined
                // separately below.
                FormWarningsAndCaptions(rawMetaData, out List<string> captionsList, out List<string> warningsList);
                
                metaDataCaption = captionsList.Count > 0 ? ListUtil.FormString(captionsList) : UserText.None;
                // Warnings are joined with newlines, one per line. For example, a level warning
                // and a zone warning give a two-line caption, and no warnings give null.
                warningCaption = warningsList.Count > 0 ? ListUtil.FormStringGeneric(warningsList, "\n", null) : null;
            }
            
            ClashTestFieldEditableInfo.RefreshData baseData = GetBaseData();
            // The base data is rebuilt instead of reused so that the warning caption is replaced
            // by the metadata warnings. The open, expanded and view-only flags are copied
            // unchanged from GetBaseData.
            baseData = new ClashTestFieldEditableInfo.RefreshData()
            {
                isEditViewOpen = baseData.isEditViewOpen,
                isExpanded = baseData.isExpanded,
                isViewOnly = baseData.isViewOnly,
                warningCaption = warningCaption,
            };
            
            
            return new MetaDataEditableInfo.RefreshData()
            {
                metaDataCaption = metaDataCaption,
                baseData = baseData,
            };
        }

        private void FormWarningsAndCaptions(SClashesTestClashMetadata? rawMetaData,
            out List<string> captionsList, out List<string> warningsList)
        {
            captionsList = new List<string>();
            warningsList = new List<string>();
            
            // The caller passes only non-null metadata, so reading Value here does not hit the
            // null case.
            SClashesTestClashMetadata rawData = rawMetaData.Value;
            // CollectAll turns on the room, space and area captions regardless of their own flags.
            // Captions always follow the order Room, Space, Area, Level, Grid, Zone.
            if (rawData.CollectAll || rawData.IsRoom)
            {
                captionsList.Add(UserText.ClashTestInfo_MetaData_Room);
            }

            if (rawData.CollectAll || rawData.IsSpace)
            {
                captionsList.Add(UserText.ClashTestInfo_MetaData_Space);
            }

            if (rawData.CollectAll || rawData.IsArea)
            {
                captionsList.Add(UserText.ClashTestInfo_MetaData_Area);
            }
            
            // Each helper returns a tuple: hasWarningOrCaption gates the rest, and a warning wins
            // over a caption. For example, with only IsSpace set and a level helper that reports a
            // caption and no warning, the captions list is [Space, Level].
            EntityIdNamed? testLevel = clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed;
            EntityIdNamed? visualLevel = project.settings.VisualTabModelImpl.Instance?.Level.LinkIdNamed;
            (bool hasWarningOrCaption, bool isWarning, string caption, bool isCaption) = 
                ModelStateHelper.GetLevelInfoMetadataWarning(rawData, testLevel, visualLevel); 
            if (hasWarningOrCaption)
            {
                if (isWarning)
                {
                    warningsList.Add(caption);
                }
                else if (isCaption)
                {
                    captionsList.Add(UserText.ClashTestInfo_MetaData_Level);
                }
            }
            
            // Grid checks compare the test's grid links with the project's grid links, in the same
            // way as levels.
            List<EntityIdNamed> testGrids = clashTest?.Data?.Revision?.Customization?.GridModels.LinkIdNameds;
            List<EntityIdNamed> visualGrids = project.settings.VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
            (bool hasWarningOrCaptionGrid, bool isWarningGrid, string captionGrid, bool isCaptionGrid) = 
                ModelStateHelper.GetGridInfoMetadataWarning(rawData, testGrids, visualGrids); 
            if (hasWarningOrCaptionGrid)
            {
                if (isWarningGrid)
                {
                    warningsList.Add(captionGrid);
                }
                else if (isCaptionGrid)
                {
                    captionsList.Add(UserText.ClashTestInfo_MetaData_Grid);
                }
            }
            
            // The zone check takes only the project's zone search set together with the metadata
            // flags.
            SetRef visualZones = project.settings.VisualTabModelImpl.Instance?.Zones.SearchSetRef;
            (bool hasWarningOrCaptionZone, bool isWarningZone, string captionZone, bool isCaptionZone) = 
                ModelStateHelper.GetZoneInfoMetadataWarning(rawData, visualZones); 
            if (hasWarningOrCaptionZone)
            {
                if (isWarningZone)
                {
                    warningsList.Add(captionZone);
                }
                else if (isCaptionZone)
                {
                    captionsList.Add(UserText.ClashTestInfo_MetaData_Zone);
                }
            }
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            ClashMetadataPopup.Instance.Open(
                clashTest.Data, hasAccess,
                MetadataPopup_OnUserSelectionDone);
        }

        private void MetadataPopup_OnUserSelectionDone(ClashMetadataPopup.Result result)
        {
            // Metadata is written only when the popup reports success; a cancelled popup changes
            // nothing.
            if (result.SuccessResult)
            {
                ClashTestsManager.Instance.SetClashTestMetadata(clashTest.Data, result.Metadata);
            }
        }
    }
}
