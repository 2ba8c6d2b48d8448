/*
 * Applies the width and height chosen by SizeChanger to this object's RectTransform, keeping its
 * current anchors.
 */
using UnityEngine;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class RectTransformChanger : SizeChanger
    {
        private RectTransform rectTransform;

        protected override void Start()
        {
            // Assigned before base.Start, so both overrides below find the field set if the base
            // class resizes during Start.
            rectTransform = transform as RectTransform;

            base.Start();
        }

        protected override void ChandeWidth(float value)
        {
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, value);
        }

        protected override void ChandeHeight(float value)
        {
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, value);
        }
    }
}
