/*
 * Chooses the tablet or standalong width and height for the device flag passed to ChangeData, and
 * hands each to the subclass's ChandeWidth or ChandeHeight.
 */
using UnityEngine;

namespace ui5
{
    public abstract class SizeChanger : DataChanger
    {
        /// <summary>
        /// standalongHeight, tabletHeight
        /// </summary>
        [Header("Constants")]
        [SerializeField] private float standalongHeight = 24f;
        [SerializeField] private float tabletHeight = 30f;

        [Space]
        [SerializeField] private float standalongWidth = 24f;
        [SerializeField] private float tabletWidth = 30f;

        protected abstract void ChandeWidth(float value);
        protected abstract void ChandeHeight(float value);

        protected override void ChangeData(bool isTabletDevice)
        {
            float permanentWidth = isTabletDevice ? tabletWidth : standalongWidth;
            // A value of 0 leaves that axis untouched; with the defaults a tablet gets 30 by 30
            // and other devices 24 by 24.
            if (!Mathf.Approximately(permanentWidth, 0))
            {
                ChandeWidth(permanentWidth);
            }

            float permanentHeight = isTabletDevice ? tabletHeight : standalongHeight;
            if (!Mathf.Approximately(permanentHeight, 0))
            {
                ChandeHeight(permanentHeight);
            }
        }
    }
}
