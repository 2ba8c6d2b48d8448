/*
 * Redraws a horizontal slider visual from the integer iGUI slider on the same object, once at
 * Start and again on each value change.
 */
using UnityEngine;
using iGUI;
namespace ui
{
    [RequireComponent(typeof(iGUIIntHorizontalSlider))]
    public sealed class IntHorizontalSliderVisualizer : BaseHorizontalSliderVisualizer
    {
        private iGUIIntHorizontalSlider holder = null;
        void Start() {
            holder = GetComponent<iGUIIntHorizontalSlider>();
            holder.valueChangeCallback += (iGUIElement caller) => { Repaint();};
            Repaint();
        }
        protected override float Value
        {
            get
            {
                // Maps the value to a 0..1 fraction. For example, min 0, max 10 and newValue 4
                // give 0.4. The 1.0f factor makes the division float.
                return 1.0f*(holder.newValue - holder.min)/(holder.max - holder.min);
            }
        }
    }
}
