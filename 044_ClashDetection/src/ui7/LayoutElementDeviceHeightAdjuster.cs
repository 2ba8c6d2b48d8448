/*
 * Passes the inverted tablet flag to a per-device layout element, so the layout receives true on
 * non-tablets.
 */
using UnityEngine;

namespace ui7
{
    public class LayoutElementDeviceHeightAdjuster : BaseDeviceHeightAdjuster
    {
        [SerializeField] private LayoutElementWithDifferentFixedHeightOnDifferentDevices layout;

        public override void AdjustHeight(bool isTablet)
        {
            layout.SetTargetDevice(!isTablet);
        }
    }
}
