/*
 * Estimates an inline list row's height. A collapsed row is always mainRowDefaultHeight, whatever
 * the lists contain. An expanded row adds vertical padding and the measured list labels when at
 * least one list is non-empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace info.components {
    using UI = UnityEngine.UI;
    public class ListInfoInlineLayoutHeightEstimator : ListInfoLayoutHeightEstimator {
        [SerializeField] private float mainRowDefaultHeight = 24f;
        [SerializeField] private UI.VerticalLayoutGroup expandedRowLayout;
        [SerializeField] private float expandedListHeaderHeight;
        [SerializeField] private ZText expandedMainListValueLabel;
        [SerializeField] private ZText expandedInheritedListValueLabel;


        public override float GetEstimateHeight(float totalAvailableWidth, IssueInfoData.ListInfo infoData) {
            if (infoData.isExpanded) {
                return GetEstimateExpandedHeight(totalAvailableWidth, infoData.mainList, infoData.inheritedList);
            } else {
                return mainRowDefaultHeight;
            }
        }
        
        /// <summary>
        /// Labels are measured at the full available width, without subtracting any external
        /// margin. Example: row 24, padding 8, one main-list label measured at 34, gives 66. When
        /// both lists are empty, the result stays 24.
        /// </summary>
        private float GetEstimateExpandedHeight(float totalAvailableWidth, List<string> mainList, List<string> inheritedList) {
            int mainCount = mainList?.Count ?? 0;
            int inheritedCount = inheritedList?.Count ?? 0;
            var result = mainRowDefaultHeight;
            if (mainCount != 0 || inheritedCount != 0) {
                result += expandedRowLayout.padding.vertical;
                if (inheritedCount == 0) {
                    result += GetEstimateHeightForLabel(totalAvailableWidth, mainList, expandedMainListValueLabel);
                } else if (mainCount == 0) {
                    result += GetEstimateHeightForLabel(totalAvailableWidth, inheritedList, expandedInheritedListValueLabel);
                } else {
                    result += expandedRowLayout.spacing;
                    result += expandedListHeaderHeight * 2;
                    result += GetEstimateHeightForLabel(totalAvailableWidth, inheritedList, expandedInheritedListValueLabel);
                    result += GetEstimateHeightForLabel(totalAvailableWidth, mainList, expandedMainListValueLabel);
                }
            }
            return result;
        }
    }
}
