/*
 * Lets the user pick between two distance algorithms for above/below clash tests and stores the
 * choice in rule.UseVerticalDistance. Radio index 0 maps to true and index 1 to false.
 * RefreshByClashTest loads the flag and the surface type from a rule, the UI edits the flag, and
 * ApplyDataToClashTest writes it back. The captions of both radio buttons are localization keys
 * chosen from the current test type and surface type. The field is visible only for four test
 * types, and only when the surface is TopToBottom or BottomToTop.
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
    public class AboveBelowSelectAlgoField : Field
    {
        [SerializeField] private RadioGroup groupAlgoType;
        [SerializeField] private ToggleButton6 radioButtonFirst;
        [SerializeField] private Text firstRadioButtonCaption;

        [SerializeField] private ToggleButton6 radioButtonSecond;
        [SerializeField] private Text secondRadioButtonCaption;

        /// <summary>
        /// True when the first radio button (index 0) is selected; it mirrors
        /// rule.UseVerticalDistance.
        /// </summary>
        private bool useCommonAlgo;
        private SurfaceType surfaceType;
        /// <summary>
        /// Raised with the new flag each time the radio group reports a selection change.
        /// </summary>
        public event Action<bool> OnChanged;

        private const string distMinMaxTopToBotKey = "CD.ClashingType.RadioBtn.DistTopABotB";
        private const string distMinMaxBotToTopKey = "CD.ClashingType.RadioBtn.DistBotATopB";
        private const string minVertTopToBot = "CD.ClashingType.RadioBtn.MinDistTopABotB";
        private const string minVertBotToTop = "CD.ClashingType.RadioBtn.MinDistBotATopB";
        private const string maxVertTopToBot = "CD.ClashingType.RadioBtn.MaxDistTopABotB";
        private const string maxVertBotToTop = "CD.ClashingType.RadioBtn.MaxDistBotATopB";

        public override void Init()
        {
            base.Init();
            
            // Any index other than 0 counts as the second algorithm. For example, selecting index
            // 1 sets useCommonAlgo to false and raises OnChanged(false).
            groupAlgoType.OnSelectionChanged += (value) =>
            {
                useCommonAlgo = value == 0;
                OnChanged?.Invoke(useCommonAlgo);
            };
        }

        public override void RefreshByClashTest(SClashesTestRule rule)
        {
            surfaceType = rule.SurfaceType;
            // This only updates the captions and the selection; visibility is refreshed through
            // SetSurfaceType or the base class, not here.
            useCommonAlgo = rule.UseVerticalDistance;
            RefreshView();
        }

        public void SetSurfaceType(SurfaceType type)
        {
            surfaceType = type;
            // Visibility is refreshed before the view because the surface type is part of the
            // visibility rule.
            RefreshVisibility();
            RefreshView();
        }

        public override void SetTestType(TestTypeEnum type)
        {
            base.SetTestType(type);
            RefreshView();
        }

        private void RefreshView()
        {
            string firstRadioButtonCaptionKey = null;
            string secondRadioButtonCaptionKey = null;
            // For ClearanceSplit and DirectBelow, the first caption is the max key for TopToBottom
            // and the min key for BottomToTop. Every other type swaps these. For example,
            // DirectAbove with TopToBottom yields minVertTopToBot and distMinMaxTopToBotKey.
            if (testType == TestTypeEnum.ClearanceSplit || testType == TestTypeEnum.DirectBelow)
            {
                switch (surfaceType)
                {
                    case SurfaceType.TopToBottom:
                        firstRadioButtonCaptionKey = maxVertTopToBot;
                        secondRadioButtonCaptionKey = distMinMaxTopToBotKey;
                        break;
                    case SurfaceType.BottomToTop:
                        firstRadioButtonCaptionKey = minVertBotToTop;
                        secondRadioButtonCaptionKey = distMinMaxBotToTopKey;
                        break;
                    // Other surface types leave both keys null; IsVisibleOnCurrentSurface hides
                    // the field for them.
                    default:
                        break;
                }
            }
            else
            {
                switch (surfaceType)
                {
                    case SurfaceType.TopToBottom:
                        firstRadioButtonCaptionKey = minVertTopToBot;
                        secondRadioButtonCaptionKey = distMinMaxTopToBotKey;
                        break;
                    case SurfaceType.BottomToTop:
                        firstRadioButtonCaptionKey = maxVertBotToTop;
                        secondRadioButtonCaptionKey = distMinMaxBotToTopKey;
                        break;
                    default:
                        break;
                }
            }

            
            firstRadioButtonCaption.text = firstRadioButtonCaptionKey.LocalizeString();
            secondRadioButtonCaption.text = secondRadioButtonCaptionKey.LocalizeString();
            // Syncs the radio group to the flag: true selects index 0, false selects index 1.
            groupAlgoType.Select(useCommonAlgo ? 0 : 1);

        }

        public override void ApplyDataToClashTest(ref SClashesTestRule rule)
        {
            // Only the flag is written back; the surface type belongs to the rule and is not
            // changed here.
            rule.UseVerticalDistance = this.useCommonAlgo;
        }

        protected override bool IsVisibleOnType(TestTypeEnum type)
        {
            // Only these four test types show the field; RefreshVisibility also requires a
            // matching surface type.
            return type == TestTypeEnum.Clearance ||
                   type == TestTypeEnum.ClearanceSplit ||
                   type == TestTypeEnum.DirectAbove ||
                   type == TestTypeEnum.DirectBelow;
        }

        protected override void OnInteractableChanged()
        {
            base.OnInteractableChanged();
            // Both radio buttons follow the field's interactable state, so a read-only field
            // blocks either choice.
            radioButtonFirst.SetInteractable(IsInteractable);
            radioButtonSecond.SetInteractable(IsInteractable);
        }

        protected override void RefreshVisibility()
        {
            // Both conditions must hold. For example, Clearance with a surface type other than
            // TopToBottom or BottomToTop stays hidden.
            IsVisible = IsVisibleOnType(testType) && IsVisibleOnCurrentSurface();
        }

        private bool IsVisibleOnCurrentSurface()
        {
            return surfaceType == SurfaceType.TopToBottom || surfaceType == SurfaceType.BottomToTop;
        }
    }
}
