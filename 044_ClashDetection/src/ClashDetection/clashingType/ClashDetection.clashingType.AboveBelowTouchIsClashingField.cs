/*
 * Holds a single toggle for whether touching counts as a clash. The flag is read from
 * rule.TouchIsClash in RefreshByClashTest and written back in ApplyDataToClashTest. The toggle's
 * caption depends on the category of the rule's test type, as looked up through ClashTestsManager.
 * The field is visible for the same four test types as the above/below algorithm field.
 */
using System;
using ClashDetection.ClashIssueViewSettings;
using Evvirel.Clashes;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.clashingType
{
    [Serializable]
    public class AboveBelowTouchIsClashingField : Field
    {
        [SerializeField] private ToggleButton6 toggleButtonTouchIsClash;
        [SerializeField] private Text toggleButtonCaption;

        private const string touchingToggleRegularKey = "ClashingTypePopup.TouchIsClash.Regular";
        private const string touchingToggleRequireKey = "ClashingTypePopup.TouchIsClash.Required";

        /// <summary>
        /// Local copy of the setting; the rule only changes when ApplyDataToClashTest is called.
        /// </summary>
        private bool touchIsClash;

        public override void Init()
        {
            base.Init();
            // Each click flips the local flag and redraws the toggle to match, because the
            // toggle's state is set explicitly here.
            toggleButtonTouchIsClash.OnClick.AddListener(() =>
            {
                touchIsClash = !touchIsClash;
                toggleButtonTouchIsClash.SetState(touchIsClash);
            });
        }

        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            touchIsClash = rule.TouchIsClash;
            toggleButtonTouchIsClash.SetState(touchIsClash);
            // The caption is refreshed only here in this class, from the rule's stored test type.
            RefreshToggleButtonCaption((TestTypeEnum)rule.TestType);
        }

        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            rule.TouchIsClash = touchIsClash;
        }

        private void RefreshToggleButtonCaption(TestTypeEnum type)
        {
            toggleButtonCaption.text = GetTouchIsClashToggleCaption(type);
        }

        protected override void OnInteractableChanged()
        {
            base.OnInteractableChanged();
            toggleButtonTouchIsClash.SetInteractable(IsInteractable);
        }

        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            return type == TestTypeEnum.Clearance ||
                   type == TestTypeEnum.ClearanceSplit ||
                   type == TestTypeEnum.DirectAbove ||
                   type == TestTypeEnum.DirectBelow;
        }

        /// <summary>
        /// Maps the test type's category to a caption. Unknown gives an empty string, OldType gives
        /// the regular key and RequiredObject gives the required key. Any other category logs an
        /// error and also returns an empty string.
        /// </summary>
        public string GetTouchIsClashToggleCaption(in TestTypeEnum type)
        {
            ClashesAPI.TestTypeCategoryEnum cat = ClashTestsManager.GetCategory(type);
            switch (cat)
            {
                case ClashesAPI.TestTypeCategoryEnum.Unknown:
                    return string.Empty;
                case ClashesAPI.TestTypeCategoryEnum.OldType:
                    return touchingToggleRegularKey.LocalizeString();
                case ClashesAPI.TestTypeCategoryEnum.RequiredObject:
                    return touchingToggleRequireKey.LocalizeString();
                default:
                    Debug.LogError($"Unhandled clashing type category: {cat}");
                    return string.Empty;
            }
        }
    }
}
