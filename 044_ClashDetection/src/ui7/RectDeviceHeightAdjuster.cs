/*
 * Sets the RectTransform's height to one of two inspector values chosen by the tablet flag,
 * keeping the current width.
 */
using UnityEngine;

namespace ui7
{
    [RequireComponent(typeof(RectTransform))]
    public class RectDeviceHeightAdjuster : BaseDeviceHeightAdjuster
    {
        [SerializeField] private float desktopSize;
        [SerializeField] private float tabletSize;

        [HideInInspector, SerializeField] private RectTransform rectTransform;
        
        /// <summary>
        /// The reference is only filled here and serialized, so the component must have been
        /// validated in the editor before AdjustHeight runs.
        /// </summary>
        private void OnValidate()
        {
            rectTransform = GetComponent<RectTransform>();
        }

        public override void AdjustHeight(bool isTablet)
        {
            var newSize = isTablet ? tabletSize : desktopSize;
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, newSize);
        }
    }
}
