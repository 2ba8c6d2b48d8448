/*
 * Estimates the width left for content in a row that holds a localized search-set label and a
 * right-hand area of buttons. The caller says which optional buttons are visible. It subtracts the
 * paddings of three layouts, the measured label width and the width of the buttons from the
 * available width. The height is the default row height minus the same vertical paddings.
 */
using ralveto;
using UnityEngine;
using UnityEngine.Localization.Components;

namespace info.components {
    using UI = UnityEngine.UI;
    public class AdvancedAutomationConditionSearchSetLabelSpaceEstimator : MonoBehaviour {
        [Header("Main")]
        [SerializeField] private UI.HorizontalLayoutGroup mainLayout;
        [SerializeField] private float mainLayoutDefaultHeight = 32;
        [Space]
        [SerializeField] private ZText matchingSearchSetLabel;
        [SerializeField] private LocalizeStringEvent matchingSearchSetLabelLocalizer;

        [Header("Right")]
        [SerializeField] private UI.HorizontalLayoutGroup rightAreaMainLayout;
        [SerializeField] private UI.HorizontalLayoutGroup searchSetLabelLayout;

        [Header("Buttons out container")]
        [SerializeField] private UI.HorizontalLayoutGroup rightArea1Layout;
        [SerializeField] private UI.LayoutElement expandToggleLayout;
        [Header("Buttons in container")]
        [SerializeField] private UI.HorizontalLayoutGroup rightArea2Layout;
        [SerializeField] private UI.LayoutElement editViewToggleLayout;
        [SerializeField] private UI.LayoutElement warningHolderLayout;

        private TextGenerator labelSizeCheckerTextGen;

        /// <summary>
        /// Example: width 300, main padding 10 plus spacing 4, right-area padding 6 plus spacing 2,
        /// label padding 4, label 80. Buttons: area-1 padding 2 plus spacing 2, expand 20, area-2
        /// padding 0, edit 24, warning 16, shared spacing 4, for 68 in total. The result is x = 300
        /// − 14 − 8 − 4 − 80 − 68 = 126.
        /// </summary>
        public Vector2 GetEstimateFreeSpace(float totalAvailableWidth, bool isEditVisible, bool isWarningVisible) {
            var mainSize = new Vector2(totalAvailableWidth, mainLayoutDefaultHeight);
            var mainPaddings = new Vector2(
                mainLayout.padding.horizontal + mainLayout.spacing,
                mainLayout.padding.vertical);
            var rightAreaPaddings = new Vector2(
                rightAreaMainLayout.padding.horizontal + rightAreaMainLayout.spacing,
                rightAreaMainLayout.padding.vertical);
            var searchSetLabelPaddings = new Vector2(
                searchSetLabelLayout.padding.horizontal,
                searchSetLabelLayout.padding.vertical);
            
            // The label is measured against the row size minus only the main layout's paddings,
            // not against the final remaining space.
            var freeSpace = new Vector2(
                mainSize.x - mainPaddings.x,
                mainSize.y - mainPaddings.y
            );
            string key = matchingSearchSetLabelLocalizer.StringReference.GetLocalizedString();
            var setLabelWidth = GetEstimateWidth(matchingSearchSetLabel, freeSpace, key);
            
            // The expand toggle is always counted. The edit and warning buttons are counted only
            // when the caller says they are visible.
            float rightButtonsWidth = rightArea1Layout.padding.horizontal + rightArea1Layout.spacing;
            rightButtonsWidth += expandToggleLayout.preferredWidth;
            rightButtonsWidth += rightArea2Layout.padding.horizontal;
            if (isEditVisible)
                rightButtonsWidth += editViewToggleLayout.preferredWidth;
            if (isWarningVisible)
                rightButtonsWidth += warningHolderLayout.preferredWidth;
            // Container spacing sits between two children, so it applies only when both optional
            // buttons are shown.
            if (isEditVisible && isWarningVisible) {
                rightButtonsWidth += rightArea2Layout.spacing;
            }

            var left = mainSize;
            left -= mainPaddings;
            left -= rightAreaPaddings;
            left -= searchSetLabelPaddings;

            float x = left.x;
            x -= setLabelWidth;
            x -= rightButtonsWidth;
            
            left = new Vector2(x, left.y);
            return left;
        }

        /// <summary>
        /// The generator measures at the screen DPI scale, and the result is divided back into UI
        /// units and rounded. For example, at scale 2 a raw width of 161.2 becomes 80.6 and then
        /// 81. The TextGenerator is created on first use and reused after that, with its initial
        /// capacity taken from the first caption's length.
        /// </summary>
        private float GetEstimateWidth(ZText label, Vector2 size, string caption) {
            var generationSettings = label.GetGenerationSettings(size);
            generationSettings.scaleFactor = RetinaSupport.uiDPIScale;
            labelSizeCheckerTextGen ??= new TextGenerator(caption.Length);
            float preferredWidth = labelSizeCheckerTextGen.GetPreferredWidth(caption, generationSettings) /
                                   RetinaSupport.uiDPIScale;
            return Mathf.Round(preferredWidth);
        }
    }
}
