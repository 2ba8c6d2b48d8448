/*
 * Adds a second font preset used while the control is toggled on. The same state rules apply
 * within it, and otherwise the normal preset is used.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {
    [System.Serializable]
    public class FontToggleStyle6 : FontStyle6 {

        [SerializeField]
        private Preset toggledPreset;

        public FontToggleStyle6(Text targetText, Preset normalPreset, Preset toggledPreset) : base(targetText, normalPreset) {
            this.toggledPreset = toggledPreset;
        }

        public void Refresh(bool isHover, bool isInteractable, bool isToggled) {
            if (isToggled) {
                toggledPreset.Refresh(targetText, isHover, isInteractable);
            } else {
                // Falls back to the base Refresh, which uses the normal preset.
                this.Refresh(isHover, isInteractable);
            }
        }

    }
}
