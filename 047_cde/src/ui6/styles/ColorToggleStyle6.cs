/*
 * Adds a second color preset used while the control is toggled on. The same passive, hover and
 * normal rules then pick the color from that preset, and otherwise the normal preset applies.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {
    [System.Serializable]
    public class ColorToggleStyle6 : ColorStyle6 {

        [SerializeField]
        private Preset toggledPreset;

        public ColorToggleStyle6(Graphic targetGraphic, Preset normalPreset, Preset toggledPreset) : base(targetGraphic, normalPreset) {
            this.toggledPreset = toggledPreset;
        }

        public void Refresh(bool isHover, bool isInteractable, bool isToggled) {
            if (isToggled) {
                toggledPreset.Refresh(targetGraphic, isHover, isInteractable);
            } else {
                // Calls the base two-argument Refresh, which uses the normal preset.
                this.Refresh(isHover, isInteractable);
            }
        }

    }
}
