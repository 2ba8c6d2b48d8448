/*
 * Edits the surface pairing and a single clearance distance for the direct and required-proximity
 * above or below test types. A dropdown, rebuilt each time it is about to open, offers four
 * SurfaceType values. Choosing a different one updates the caption, raises OnSurfaceChanged and
 * refreshes a tip. The distance input loads from Tolerance.x and is written back to all three
 * tolerance axes, with its caption key chosen by test category.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    [Serializable]
    public class SurfaceField : Field
    {
        private const string botToBotTipKey = "CD.ClashingType.Tip.BotToBot";
        private const string topToTopTipKey = "CD.ClashingType.Tip.TopToTop";
        [SerializeField]
        DropdownButton dropdownButton;
        [SerializeField]
        Text dropdownButtonCaption;
        [SerializeField]
        AppProfiler.Dropdown dropdown;
        [SerializeField]
        LinearUnitInputField clearanceInputField;
        [SerializeField]
        GameObject tipContainer;
        [SerializeField]
        Text tipText;
        [SerializeField] string clearanceLocKey = "CD.ClashingType.Clearance";
        [SerializeField] string requiredObjLocKey = "CD.ClashingType.RequiredDistance";

        /// <summary>
        /// Starts as TopToTop. Because the setter updates the caption only on a change, Init writes
        /// the caption for this first value itself.
        /// </summary>
        SurfaceType _currentSurface = SurfaceType.TopToTop;
        public SurfaceType CurrentSurface
        {
            get { return _currentSurface; }
            set
            {
                if (_currentSurface != value)
                {
                    _currentSurface = value;
                    dropdownButtonCaption.text = ClashDetectionDataHelper.GetLocalizedCaption(value);
                }
            }
        }
        public event Action OnSurfaceChanged;
        public override void Init()
        {
            base.Init();

            dropdownButton.BeforeOpening += BuildMenu;
            dropdownButtonCaption.text = ClashDetectionDataHelper.GetLocalizedCaption(CurrentSurface);
        }
        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            var testType = (TestTypeEnum)rule.TestType;
            // Set through the property rather than SelectSurface, so loading a rule does not raise
            // OnSurfaceChanged; the tip is refreshed separately at the end.
            CurrentSurface = rule.SurfaceType;
            // Only x is shown, because ApplyDataToClashTest writes the same value to every axis.
            clearanceInputField.Refresh(rule.Tolerance.x);

            // Types in the required-object category caption the input as a required distance, and
            // all others as clearance.
            if (ClashTestHelperShared.GetCategory(testType) == TestTypeCategoryEnum.RequiredObject)
            {
                clearanceInputField.SetCaptionLocKey(requiredObjLocKey);
            }
            else
            {
                clearanceInputField.SetCaptionLocKey(clearanceLocKey);
            }

            RefeshTipCaption();
        }
        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            rule.SurfaceType = CurrentSurface;
            var tolerance = clearanceInputField.GetFeets();
            // The tolerance is uniform: an input that gives 1.5 yields (1.5, 1.5, 1.5).
            rule.Tolerance = new vim.Vector3(tolerance, tolerance, tolerance);
            // TopToTop and BottomToBottom force horizontal distance; the other two leave UseVerticalDistance as
            // the rule had it.
            switch (CurrentSurface)
            {
                case SurfaceType.BottomToBottom:
                case SurfaceType.TopToTop: rule.UseVerticalDistance = false; break;
            }
        }
        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            switch (type)
            {
                case TestTypeEnum.DirectAbove:
                case TestTypeEnum.DirectBelow:
                case TestTypeEnum.RequiredObjectProximityAbove:
                case TestTypeEnum.RequiredObjectProximityBelow:
                    return true;
                default:
                    return false;
            }
        }
        void BuildMenu()
        {
            // The options are listed as BottomToTop, BottomToBottom, TopToBottom and TopToTop, and
            // each one selects its surface through SelectSurface.
            var ls = new List<DropdownOptions>()
            {
                 new DropdownOptions(ClashDetectionDataHelper.GetLocalizedCaption(SurfaceType.BottomToTop), null, null, () => SelectSurface(SurfaceType.BottomToTop), 0, true, "", "", DropdownOptions.StyleEnum.Normal),
                 new DropdownOptions(ClashDetectionDataHelper.GetLocalizedCaption(SurfaceType.BottomToBottom), null, null, () => SelectSurface(SurfaceType.BottomToBottom), 0, true, "", "", DropdownOptions.StyleEnum.Normal),
                 new DropdownOptions(ClashDetectionDataHelper.GetLocalizedCaption(SurfaceType.TopToBottom), null, null, () => SelectSurface(SurfaceType.TopToBottom), 0, true, "", "", DropdownOptions.StyleEnum.Normal),
                 new DropdownOptions(ClashDetectionDataHelper.GetLocalizedCaption(SurfaceType.TopToTop), null, null, () => SelectSurface(SurfaceType.TopToTop), 0, true, "", "", DropdownOptions.StyleEnum.Normal),
            };
            dropdown.SetOptions(ls);


        }
        protected override void OnInteractableChanged()
        {
            base.OnInteractableChanged();

            dropdownButton.interactable = IsInteractable;
            clearanceInputField.SetIsInteractable(IsInteractable);
        }

        private void SelectSurface(SurfaceType _type)
        {
            // Picking the surface that is already current does nothing, so no event fires and the
            // tip is left as it is.
            if (CurrentSurface != _type)
            {
                CurrentSurface = _type;
                OnSurfaceChanged?.Invoke();
                RefeshTipCaption();
            }
        }

        void RefeshTipCaption()
        {
            // Holds the localized tip text. It stays null for BottomToTop and TopToBottom, which
            // have no tip.
            string locKey = null;
            switch(CurrentSurface)
            {
                case SurfaceType.BottomToBottom: locKey = "CD.ClashingType.Tip.BotToBot".LocalizeString();
                    break;
                case SurfaceType.TopToTop: locKey = topToTopTipKey.LocalizeString();
                    break;
            }

            tipText.text = locKey;
            // The tip container is hidden whenever IsNullOrWhiteSpace reports the text blank, as
            // it does for the null left by the two surfaces without a tip.
            tipContainer.SetActive(!MarkersHelperShared.IsNullOrWhiteSpace(locKey));
        }
    }
}
