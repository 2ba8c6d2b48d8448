/*
 * Returns the available width minus a fixed combined margin, with the height fixed at maxHeight.
 * For example, width 300 with margin 40 gives width 260.
 */
using UnityEngine;

namespace info.components {
    public class GenericLayoutFreeSpaceEstimator : LayoutFreeSpaceEstimator {
        [Header("Width margins combined")]
        [SerializeField] private int fixedExternalLayoutWidth;
        [Header("See also Text.maxHeight")]
        [SerializeField] private int maxHeight;
        
        public override Vector2 GetEstimateFreeSpace(float totalAvailableWidth) {
            return new Vector2(totalAvailableWidth - fixedExternalLayoutWidth, maxHeight);
        }
    }
}
