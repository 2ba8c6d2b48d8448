/*
 * Keeps a slider's fill and thumb in step with the iGUI float slider on the same object. It
 * repaints once at Start and again on every value change callback.
 */
using iGUI;
using UnityEngine;

namespace ui
{
    [RequireComponent(typeof(iGUIFloatHorizontalSlider))]
    public sealed class FloatHorizontalSliderVisualizer : BaseHorizontalSliderVisualizer
    {
        #region Private members

        private iGUIFloatHorizontalSlider holder;

        #endregion Private members

        #region Unity events

        private void Start() {
            holder = GetComponent<iGUIFloatHorizontalSlider>();
            holder.valueChangeCallback += caller => Repaint();

            Repaint();
        }

        #endregion Unity events

        #region Overridden members

        /// <summary>
        /// Normalises the value to a fraction of the range: min 0, max 10 and newValue 2.5 give
        /// 0.25.
        /// </summary>
        protected override float Value => (holder.newValue - holder.min) / (holder.max - holder.min);

        #endregion Overridden members
    }
}
