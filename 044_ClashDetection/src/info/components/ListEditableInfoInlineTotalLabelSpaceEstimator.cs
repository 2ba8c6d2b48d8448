/*
 * Estimates the width left for the total label in an inline list row. It subtracts the title and
 * count labels, a middle area and a right area from the row width. Unlike the search-set
 * estimator, it reads which optional icons and buttons are shown from their GameObjects'
 * activeSelf at call time. The height is the default row height minus the row and content vertical
 * paddings.
 */
using UnityEngine;

namespace info.components {
    using UI = UnityEngine.UI;
    public class ListEditableInfoInlineTotalLabelSpaceEstimator : LayoutFreeSpaceEstimator {
        [Header("Main row")]
        [SerializeField] private UI.HorizontalLayoutGroup mainRowLayout;
        [SerializeField] private float mainRowDefaultHeight = 24f;

        [Header("Main row - Title area")]
        [SerializeField] private UI.HorizontalLayoutGroup titleAreaWidthLayout;
        [SerializeField] private UI.LayoutElement titleAreaHeightLayout;
        [SerializeField] private ZText titleLabel;
        [SerializeField] private ZText countLabel;

        [Header("Main row - Flex content")]
        [SerializeField] private UI.HorizontalLayoutGroup flexContentLayout;
        [Header("Main row - Flex content - Main area")]
        [SerializeField] private UI.HorizontalLayoutGroup mainAreaLayout;
        [SerializeField] private UI.LayoutElement isTotallyInheritedIconLayout;
        [SerializeField] private UI.LayoutElement expandedToggleLayout;
        [Header("Main row - Flex content - Right area")]
        [SerializeField] private UI.HorizontalLayoutGroup rightAreaLayout;
        [SerializeField] private UI.LayoutElement editBtnLayout;
        [SerializeField] private UI.LayoutElement warningLayout;

        public override Vector2 GetEstimateFreeSpace(float totalAvailableWidth) {
            var mainSize = new Vector2(totalAvailableWidth, mainRowDefaultHeight);
            var mainPaddings = new Vector2(
                mainRowLayout.padding.horizontal + mainRowLayout.spacing,
                mainRowLayout.padding.vertical);
            var contentPaddings = new Vector2(
                flexContentLayout.padding.horizontal + flexContentLayout.spacing,
                flexContentLayout.padding.vertical);
            float titleWidth = titleAreaWidthLayout.padding.horizontal + titleAreaWidthLayout.spacing;

            // This temporary size bounds the title and count measurement: the row width minus the
            // title area's padding and spacing, at the title area's preferred height.
            var left = new Vector2(
                mainSize.x - titleWidth,
                titleAreaHeightLayout.preferredHeight
            );
            // Both labels are measured with a null text argument, against the same bounding vector
            // passed by ref.
            float workingTitleW = UIHelperShared.GetPreferredWidth(titleLabel, ref left, null);
            titleWidth += workingTitleW;
            float workingCountW = UIHelperShared.GetPreferredWidth(countLabel, ref left, null);
            titleWidth += workingCountW;
            
            float middleWidth = mainAreaLayout.padding.horizontal + mainAreaLayout.spacing
                                                                       + expandedToggleLayout.preferredWidth;
            // The inherited icon adds its own width plus one more spacing gap when active.
            bool isIsTotallyInheritedActive = isTotallyInheritedIconLayout.gameObject.activeSelf;
            if (isIsTotallyInheritedActive) {
                middleWidth += isTotallyInheritedIconLayout.preferredWidth;
                middleWidth += mainAreaLayout.spacing;
            }
            
            float rightWidth = rightAreaLayout.padding.horizontal;
            bool isEditBtnActive = editBtnLayout.gameObject.activeSelf;
            if (isEditBtnActive) {
                rightWidth += editBtnLayout.preferredWidth;
            }

            bool isWarningActive = warningLayout.gameObject.activeSelf;
            if (isWarningActive) {
                rightWidth += warningLayout.preferredWidth;
            }
            
            // Spacing is added only when both the edit and warning children are active.
            if (isEditBtnActive && isWarningActive) {
                rightWidth += rightAreaLayout.spacing;
            }
            
            // The bounding vector is reused to hold the row size minus paddings. Example: 400 − 12
            // − 8 = 380, then minus title 90, middle 40 and right 44, gives x = 206.
            left = mainSize;
            left -= mainPaddings;
            left -= contentPaddings;
            float x = left.x;
            x -= titleWidth;
            x -= middleWidth;
            x -= rightWidth;
            left = new Vector2(x, left.y);
            return left;
        }
    }
}
