/*
 * Estimates the height of a list info block, choosing the collapsed or expanded form from
 * isExpanded. Both forms start from baseHeight, treat null lists as empty, and add noneLabelHeight
 * when both lists are empty. Collapsed mode measures one combined text with a clamped height.
 * Expanded mode adds a measured label for each non-empty list, plus headers and spacing when both
 * lists are present.
 */
using System.Collections.Generic;
using UnityEngine;

namespace info.components {
    using UI = UnityEngine.UI;
    public class ListInfoGenericLayoutHeightEstimator : ListInfoLayoutHeightEstimator {
        [Header("Base")]
        [SerializeField] private float baseHeight;
        [SerializeField] private float fixedExternalLayoutWidth;
        [SerializeField] private float noneLabelHeight;
        
        [Header("Collapsed view")]
        [SerializeField] private ZText collapsedViewLabel;
        [SerializeField] private float collapsedViewLabelMaxHeight;

        [Header("Expanded view")]
        [SerializeField] private UI.VerticalLayoutGroup expandedRowLayout;
        [SerializeField] private float expandedListHeaderHeight;
        [SerializeField] private ZText expandedMainListValueLabel;
        [SerializeField] private ZText expandedInheritedListValueLabel;


        public override float GetEstimateHeight(float totalAvailableWidth, IssueInfoData.ListInfo infoData) {
            if (infoData.isExpanded) {
                return GetEstimateExpandedHeight(totalAvailableWidth, infoData.mainList, infoData.inheritedList);
            } else {
                return GetEstimateCollapsedHeight(totalAvailableWidth, infoData.mainList, infoData.inheritedList);
            }
        }

        /// <summary>
        /// The available width, minus the fixed external width, is used only when there is text to
        /// measure.
        /// </summary>
        private float GetEstimateCollapsedHeight(float totalAvailableWidth, List<string> mainList, List<string> inheritedList) {
            float result = baseHeight;
            int mainCount = mainList?.Count ?? 0;
            int inheritedCount = inheritedList?.Count ?? 0;
            if (mainCount == 0 && inheritedCount == 0) {
                result += noneLabelHeight;
            } else {
                string allListsText = ListEditableInfoView.FormTotalText(mainList, inheritedList);
                float width = totalAvailableWidth - fixedExternalLayoutWidth;
                
                var labelSize = new Vector2(width, collapsedViewLabelMaxHeight);
                float estimateHeight = UIHelperShared.GetPreferredHeight(collapsedViewLabel, ref labelSize, allListsText);
                // The measured height is clamped between noneLabelHeight and
                // collapsedViewLabelMaxHeight. With base 30, none 17 and max 51, a measured 68
                // gives 30 + 51 = 81, and a measured 12 gives 30 + 17 = 47.
                if (estimateHeight > collapsedViewLabelMaxHeight) {
                    estimateHeight = collapsedViewLabelMaxHeight;
                }

                if (estimateHeight < noneLabelHeight) {
                    estimateHeight = noneLabelHeight;
                }
                
                result += estimateHeight;
            }
            return result;
        }
        
        /// <summary>
        /// The width is reduced by fixedExternalLayoutWidth before any label is measured.
        /// </summary>
        private float GetEstimateExpandedHeight(float totalAvailableWidth, List<string> mainList, List<string> inheritedList) {
            var result = baseHeight;
            float width = totalAvailableWidth - fixedExternalLayoutWidth;
            int mainCount = mainList?.Count ?? 0;
            int inheritedCount = inheritedList?.Count ?? 0;
            if (mainCount == 0 && inheritedCount == 0) {
                result += noneLabelHeight;
            } else if (inheritedCount == 0) {
                result += GetEstimateHeightForLabel(width, mainList, expandedMainListValueLabel);
                result += expandedRowLayout.padding.vertical;
            } else if (mainCount == 0) {
                result += GetEstimateHeightForLabel(width, inheritedList, expandedInheritedListValueLabel);
                result += expandedRowLayout.padding.vertical;
            } else {
                result += expandedRowLayout.spacing;
                result += expandedListHeaderHeight * 2;
                result += GetEstimateHeightForLabel(width, inheritedList, expandedInheritedListValueLabel);
                result += GetEstimateHeightForLabel(width, mainList, expandedMainListValueLabel);
                result += expandedRowLayout.padding.vertical;
            }
            return result;
        }
    }
}
