/*
 * Sums up a clash test's grouping items in one caption, lists availability warnings for some of
 * them, and opens the grouping popup. GetViewData and GetWarningCaption walk the same Items list.
 * The first turns each item type into a localized phrase. The second only checks Level, Grid and
 * Zone items against the current project models. With no grouping items the caption is None and
 * there is no warning. A successful popup result writes both the grouping and the clash naming
 * through ClashTestsManager.
 */
namespace ClashDetection.TestPanel.Info
{
    using System.Collections.Generic;
    using aux;
    using project.settings;
    using Evvirel.Clashes;

    public class GroupingFieldController : BaseSingleEditFieldController<GroupingEditableInfo.RefreshData, GroupingEditableInfo>
    {
        protected override bool HasLocalizableViewData => true;

        /// <summary>
        /// Reports whether the grouping popup is open; it backs IsEditViewVisibleProp.
        /// </summary>
        PopupVisibilityObserver<GroupingPopup> isEditViewVisibleProp = new PopupVisibilityObserver<GroupingPopup>();

        public GroupingFieldController(ClashTestDataWrapper data, System.Func<bool> accessChecker) : base(data, accessChecker, false)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override GroupingEditableInfo GetView(ClashTestSettingsPanel view) => view.groupingInfo;

        protected override GroupingEditableInfo.RefreshData GetViewData()
        {
            string groupingCaption;
            // A missing customization, a missing grouping, a missing Items list or an empty one
            // all lead to the None caption.
            if (clashTest.Data?.Revision?.Customization?.Grouping is { } groupingData && groupingData.Items is { } && groupingData.Items.Count > 0)
            {
                var captionList = new List<string>();
                foreach (var item in groupingData.Items)
                {
                    string? cap;
                    switch (item.type)
                    {
                        case SClashesTestGrouping.TypeEnum.Selection:
                            string selectionS = string.Empty;
                            // If the item is not a GroupingBySelection, selectionS stays empty and
                            // the format receives an empty string.
                            if (item is ClashesAPI.GroupingBySelection grBySelection)
                            {
                                var data = grBySelection.Selection;
                                selectionS = ClashTestHelper.GetCaption((SGroupingBySelection.SelectionEnum) data.Select);
                            }

                            cap = string.Format(UserText.ClashTestInfo_Grouping_BySelectionFormat, selectionS);
                            break;
                        case SClashesTestGrouping.TypeEnum.Level:
                            cap = UserText.ClashTestInfo_Grouping_ByLevel;
                            break;
                        case SClashesTestGrouping.TypeEnum.Grid:
                            cap = UserText.ClashTestInfo_Grouping_ByGrid;
                            break;
                        case SClashesTestGrouping.TypeEnum.Room:
                            cap = UserText.ClashTestInfo_Grouping_ByRoom;
                            break;
                        case SClashesTestGrouping.TypeEnum.Zone:
                            cap = UserText.ClashTestInfo_Grouping_ByZone;
                            break;
                        case SClashesTestGrouping.TypeEnum.Area:
                            cap = UserText.ClashTestInfo_Grouping_ByArea;
                            break;
                        case SClashesTestGrouping.TypeEnum.Space:
                            cap = UserText.ClashTestInfo_Grouping_BySpace;
                            break;
                        case SClashesTestGrouping.TypeEnum.Proximity:
                            // This is a direct cast, so the null fallback only covers a null item,
                            // which gives 0. The caption shows twice the stored distance: a stored
                            // 1.5 is formatted as 3.
                            var distance = ((ClashesAPI.GroupingByProximity) item)?.Proximity.Distance ?? 0f;
                            var distanceS = ClashDetectionDataHelper.FeetToStringWithUnits(distance * 2f);
                            cap = string.Format(UserText.ClashTestInfo_Grouping_ByProximityFormat, distanceS);
                            break;
                        case SClashesTestGrouping.TypeEnum.ChainedProximity:
                            // Distance and maximum chain length are shown unscaled, and each
                            // becomes 0 when the chained data is missing.
                            var chainedProximity = ((ClashesAPI.GroupingByChainedProximity) item)?.ChainedProximity;
                            var distanceValue = chainedProximity?.Distance ?? 0f;
                            var distanceString = ClashDetectionDataHelper.FeetToStringWithUnits(distanceValue);
                            var chainLengthValue = chainedProximity?.MaxChainLength ?? 0f;
                            var chainLengthLimit = ClashDetectionDataHelper.FeetToStringWithUnits(chainLengthValue);
                            cap = string.Format(UserText.ClashTestInfo_Grouping_ByChainedProximityFormat, distanceString, chainLengthLimit);
                            break;
                        case SClashesTestGrouping.TypeEnum.Property:
                            var categoryS = string.Empty;
                            var propertyS = string.Empty;
                            var conditionS = string.Empty;
                            // The condition caption comes from Select, and the category and
                            // property names come from the condition's attribute. If the item is
                            // not a GroupingByProperty, all three values stay empty.
                            if (item is ClashesAPI.GroupingByProperty grByPropery)
                            {
                                var data = grByPropery.Property;
                                conditionS = ClashTestHelper.GetCaption((SGroupingByProperty.SelectionEnum) data.Select);

                                data = grByPropery.Property;
                                var search = data.Condition.GetAttrib();

                                categoryS = search.category_display_name;
                                propertyS = search.display_name;
                            }

                            cap = string.Format(UserText.ClashTestInfo_Grouping_ByPropertyConditionFormat, categoryS, propertyS, conditionS);
                            break;
                        case SClashesTestGrouping.TypeEnum.GroupAllTogether:
                            cap = UserText.ClashTestInfo_Grouping_GroupAllTogether;
                            break;
                        // Unknown types give null and are skipped, so a list made only of unknown
                        // types still shows None.
                        default:
                            cap = null;
                            break;
                    }

                    if (cap != null)
                    {
                        captionList.Add(cap);
                    }
                }

                if (captionList.Count > 0)
                {
                    groupingCaption = aux.ListUtil.FormString(captionList);
                }
                else
                {
                    groupingCaption = aux.UserText.None;
                }
            }
            else
            {
                groupingCaption = aux.UserText.None;
            }

            return new GroupingEditableInfo.RefreshData()
            {
                groupingCaption = groupingCaption,
                baseData = GetBaseData()
            };
        }

        /// <summary>
        /// Without customization data the popup is not opened and nothing happens; hasAccess is
        /// passed on for the popup to use.
        /// </summary>
        protected override void TryOpenEditView(bool hasAccess)
        {
            if (clashTest?.Data?.Revision?.Customization is { } customData)
            {
                GroupingPopup.Instance.Open(clashTest.Data, customData.Grouping, customData.ClashNaming, hasAccess, GroupingPopup_OnUserSelectionDone);
            }
        }

        private void GroupingPopup_OnUserSelectionDone(GroupingPopup.GroupingResult result)
        {
            // A cancelled result changes nothing; on success the grouping is written before the
            // clash naming.
            if (result.SuccessResult)
            {
                ClashTestsManager.Instance.SetClashTestGrouping(clashTest.Data, result.Grouping, false);
                ClashTestsManager.Instance.SetClashTestClashNaming(clashTest.Data, result.ClashNaming);
            }
        }

        protected override string? GetWarningCaption()
        {
            string? caption = null;
            // Uses the same guard as the caption; without items the result stays null.
            if (clashTest.Data?.Revision?.Customization?.Grouping is { } groupingData && groupingData.Items is { } && groupingData.Items.Count > 0)
            {
                var captionList = new List<string>();
                foreach (var item in groupingData.Items)
                {
                    string? cap;
                    switch (item.type)
                    {
                        case SClashesTestGrouping.TypeEnum.Level:
                            // Compares the test's level model with the project's level.
                            var (_, levelWarningMessage, _) = ModelStateHelper.GetCantUseLevelsWarning(clashTest?.Data?.Revision?.Customization?.LevelModel.LinkIdNamed, VisualTabModelImpl.Instance?.Level.LinkIdNamed);
                            cap = levelWarningMessage;
                            break;
                        case SClashesTestGrouping.TypeEnum.Grid:
                            // Compares the test's grid models with the project's grids.
                            var (_, girdWarningMessage, _) = ModelStateHelper.GetCantUseGridsWarning(clashTest?.Data?.Revision?.Customization?.GridModels.LinkIdNameds, VisualTabModelImpl.Instance?.Grids.LinkIdNameds, false);
                            cap = girdWarningMessage;
                            break;
                        case SClashesTestGrouping.TypeEnum.Zone:
                            // Checks only the project's zone search set, with no test data
                            // involved.
                            var (_, zonesWarningMessage, _) = ModelStateHelper.GetCantUseZonesWarning(VisualTabModelImpl.Instance?.Zones.SearchSetRef, false);
                            cap = zonesWarningMessage;
                            break;
                        default:
                            cap = null;
                            break;
                    }

                    // Null or empty messages are dropped, so only real warnings are joined.
                    if (!string.IsNullOrEmpty(cap))
                    {
                        captionList.Add(cap);
                    }
                }

                if (captionList.Count > 0)
                {
                    // One warning per line; when no item produced a message the result is null and
                    // no warning shows.
                    caption = aux.ListUtil.FormStringGeneric(captionList, "\n");
                }
                else
                {
                    caption = null;
                }
            }

            return caption;
        }
    }
}
