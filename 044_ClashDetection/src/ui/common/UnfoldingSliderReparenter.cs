/*
 * Moves a slider's element to the reparenter's default target while the slider is unfolded and
 * back when it folds, using ElementReparenter for the position and layer conversion.
 */
using UnityEngine;
using iGUI;
using System;

namespace ui.common
{
    public class UnfoldingSliderReparenter : MonoBehaviour
    {
        [SerializeField]
        private UnfoldingSlider slider;

        [SerializeField]
        private ElementReparenter reparentableElement;

        void Start()
        {
            slider.OnIsUnfoldedWasChandged += HandleUnfoldedChanged;
            reparentableElement.Init();
        }

        public void HandleParentResized()
        {
            // A resize folds the slider instead of re-placing the element.
            slider.IsUnfolded = false;
        }

        void HandleUnfoldedChanged(bool isUnfolded)
        {
            var target = isUnfolded ? reparentableElement.ReparentToDefaultTarget : (Action)reparentableElement.RestoreOriginalParent;
            target();
        }
    }
}
