/*
 * Resizes its own GUI element to reflect a slider's position, turning the element into a fill bar.
 * It handles float and int sliders, both horizontal and vertical. The normalized position, (value
 * - min) / (max - min) floored at 0, is passed to setWidth or setHeight. A minimum size is then
 * enforced on the resulting rect. Awake runs the update once with the element itself as the
 * caller.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
    public class iGUIActionSliderValueChanged2 : iGUIAction
    {
        [SerializeField]
        private float minShortSize = 30;
        iGUIElement target;

        void Awake()
        {
            target = GetComponent<iGUIElement>();
            // This call changes anything only if the element itself is one of the four slider
            // types.
            UpdateUI(target);
        }

        public override void act(iGUIElement caller)
        {
            UpdateUI(caller);
        }

        /// <summary>
        /// The caller supplies the value, but the size is always applied to target, the element
        /// this component sits on.
        /// </summary>
        public void UpdateUI(iGUIElement caller)
        {
            if (caller is iGUIFloatHorizontalSlider)
            {
                iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;
                // Example: value 25, min 0, max 100 gives 0.25, which is passed to setWidth.
                float value = Mathf.Max(0, (slider.value - slider.min) / (slider.max - slider.min));
                target.setWidth(value);
                if (target.rect.width < minShortSize)
                {
                    target.setWidth(minShortSize);
                }
            }
            else if (caller is iGUIIntHorizontalSlider)
            {
                iGUIIntHorizontalSlider slider = caller as iGUIIntHorizontalSlider;
                // The int values are cast to float before dividing, so integer division does not
                // truncate the ratio to 0.
                float value = Mathf.Max(0, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
                target.setWidth(value);
                if (target.rect.width < minShortSize)
                {
                    target.setWidth(minShortSize);
                }
            }
            else if (caller is iGUIFloatVerticalSlider)
            {
                iGUIFloatVerticalSlider slider = caller as iGUIFloatVerticalSlider;
                float value = Mathf.Max(0, (slider.value - slider.min) / (slider.max - slider.min));
                target.setHeight(value);
                if (target.rect.height < minShortSize)
                {
                    target.setHeight(minShortSize);
                }
            }
            else if (caller is iGUIIntVerticalSlider)
            {
                iGUIIntVerticalSlider slider = caller as iGUIIntVerticalSlider;
                float value = Mathf.Max(0, (float)(slider.value - slider.min) / (float)(slider.max - slider.min));
                target.setHeight(value);
                if (target.rect.height < minShortSize)
                {
                    target.setHeight(minShortSize);
                }
            }
        }
    }
