/*
 * Base for list-height estimators. It adds a helper that formats a list into one string and
 * measures its height at a given width.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace info.components {
    public abstract class ListInfoLayoutHeightEstimator : MonoBehaviour {
        [SerializeField] private int minLabelHeight = 17;
        
        public abstract float GetEstimateHeight(float totalAvailableWidth, IssueInfoData.ListInfo infoData);

        protected float GetEstimateHeightForLabel(float totalAvailableWidth, List<string> list, ZText label) {
            string allListsText = ListUtil.FormString(list);
            // The height bound of 1000 lets the text wrap freely, so only the width limits it. Any
            // result below minLabelHeight is raised to it, so a measured 12 returns 17 with the
            // default value.
            var labelSize = new Vector2(totalAvailableWidth, 1000);
            float estimateHeight = UIHelperShared.GetPreferredHeight(label, ref labelSize, allListsText);

            if (estimateHeight < minLabelHeight) {
                return minLabelHeight;
            }
            return estimateHeight;
        }
    }
}
