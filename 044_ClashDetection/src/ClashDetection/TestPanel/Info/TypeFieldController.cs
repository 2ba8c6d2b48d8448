/*
 * Controls the clash-type field of the clash test info panel. GetViewData reads the rule's integer
 * test type, maps it to the enum and picks a localized caption. Where the type has distances, it
 * fills them in from the rule's tolerance through FeetToStringWithUnits. TryOpenEditView opens the
 * clashing-type popup, and only a successful result writes the new rule back through the clash
 * tests manager.
 */
using System;
using aux;
using Evvirel.Clashes;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
    public class TypeFieldController : BaseSingleEditFieldController<TypeEditableInfo.RefreshData, TypeEditableInfo>
    {
        /// <summary>
        /// Tracks whether the clashing-type popup is visible, exposed as IsEditViewVisibleProp.
        /// </summary>
        private PopupVisibilityObserver<ClashingTypePopup> isEditViewVisibleProp = new PopupVisibilityObserver<ClashingTypePopup>();

        /// <summary>
        /// The caption is built from localized texts.
        /// </summary>
        protected override bool HasLocalizableViewData => true;

        public TypeFieldController(ClashTestDataWrapper data, Func<bool> accessChecker) : base(data, accessChecker)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override TypeEditableInfo GetView(ClashTestSettingsPanel view) => view.typeInfo;

        protected override TypeEditableInfo.RefreshData GetViewData()
        {
            string s;
            // A null anywhere along Data, Revision, Customization and Rule, or a rule of another
            // type, gives the None caption.
            if (clashTest.Data?.Revision?.Customization?.Rule is SClashesTestRule testRule)
            {
                // Single-value types use tolerance.x; split types also use tolerance.y. Hard,
                // Inside, RequiredObjectProximityInside and FindDublicates use neither.
                var tolerance = testRule.Tolerance;
                // If TryFromInt fails, the caption is Unknown. A converted value with no case
                // below logs an error and shows None.
                if (aux.EnumUtil.TryFromInt(testRule.TestType, default(TestTypeEnum), out var testTypeEnum))
                    switch (testTypeEnum)
                    {
                        case TestTypeEnum.Hard:
                            s = aux.UserText.ClashTestInfo_Type_HardCollision;
                            break;
                        case TestTypeEnum.Clearance:
                            // Clearance, tolerance and required-proximity captions differ only in
                            // format text; each inserts tolerance.x formatted with units.
                            s = string.Format(aux.UserText.ClashTestInfo_Type_ClearanceXFormat, ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.TT_Tolerance:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_ToleranceXFormat, ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.RequiredObjectProximity:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_RequiredXFormat, ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.ClearanceSplit:
                            // Split variants take two arguments, x then y, for example the two
                            // sides of a split clearance.
                            s = string.Format(aux.UserText.ClashTestInfo_Type_SplitClearanceXYFormat, ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.y));
                            break;
                        case TestTypeEnum.ToleranceSplit:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_SplitToleranceXYFormat, ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.y));
                            break;
                        case TestTypeEnum.RequiredObjectProximitySplit:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_RequiredXYFormat, ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.y));
                            break;
                        case TestTypeEnum.DirectAbove:
                            // Above and below captions take three arguments: direction text,
                            // surface caption and tolerance.x. DirectAbove and DirectBelow share
                            // one format, and the required variants share another.
                            s = string.Format(aux.UserText.ClashTestInfo_Type_DirectlyAboveBelowFormat, UserText.ClashDetection_ClashingType_DirectlyAbove, getSurfaceCaption(testRule), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.DirectBelow:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_DirectlyAboveBelowFormat, UserText.ClashDetection_ClashingType_DirectlyBelow, getSurfaceCaption(testRule), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.RequiredObjectProximityAbove:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_RequiredAboveBelowFormat, aux.UserText.ClashDetection_ClashingType_RequiredAbove, getSurfaceCaption(testRule), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.RequiredObjectProximityBelow:
                            s = string.Format(aux.UserText.ClashTestInfo_Type_RequiredAboveBelowFormat, aux.UserText.ClashDetection_ClashingType_RequiredBelow, getSurfaceCaption(testRule), ClashDetectionDataHelper.FeetToStringWithUnits(tolerance.x));
                            break;
                        case TestTypeEnum.Inside:
                            s = aux.UserText.ClashDetection_ClashingType_Inside;
                            break;
                        case TestTypeEnum.RequiredObjectProximityInside:
                            s = aux.UserText.ClashDetection_ClashingType_RequiredInside;
                            break;
                        case TestTypeEnum.FindDublicates:
                            s = aux.UserText.ClashDetection_ClashingType_FindDuplicates;
                            break;
                        default:
                            UnityEngine.Debug.LogErrorFormat("unknown TestTypeEnum {0}", testTypeEnum);
                            s = aux.UserText.None;
                            break;
                    }
                else
                    s = aux.UserText.Unknown;
            }
            else
            {
                s = aux.UserText.None;
            }
            
            return new()
            {
                typeCaption = s,
                baseData = GetBaseData(),
            };

            // Maps the rule's SurfaceType to text for the above and below captions.
            string getSurfaceCaption(SClashesTestRule testRule)
            {
                switch (testRule.SurfaceType)
                {
                    case SurfaceType.TopToTop: return UserText.ClashDetection_Surface_TopToTop;
                    case SurfaceType.TopToBottom: return UserText.ClashDetection_Surface_TopToBottom;
                    case SurfaceType.BottomToTop: return UserText.ClashDetection_Surface_BottomToTop;
                    case SurfaceType.BottomToBottom: return UserText.ClashDetection_Surface_BottomToBottom;
                }

                // An unmatched surface type is logged and an empty string is inserted into the
                // caption.
                UnityEngine.Debug.LogError(string.Format("Can't get surface type. Value: {0}", testRule.SurfaceType));
                return "";
            }
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // Opens even without access, passing hasAccess to the popup, whereas the title field
            // opens nothing in that case.
            Singleton<ClashingTypePopup>.Instance.Open(clashTest, hasAccess, ClashTestPopup_OnDone);
        }

        private void ClashTestPopup_OnDone(ClashingTypePopup.Result result)
        {
            // When SuccessResult is false, nothing is written.
            if (result.SuccessResult)
            {
                ClashTestsManager.Instance.SetClashTestClashingType(clashTest.Data, result.Rule);
            }
        }
    }
}
