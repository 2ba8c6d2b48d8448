/*
 * Adds a second sprite preset used while the control is toggled on. The same state rules apply
 * within it, and otherwise the normal preset is used.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {
    [System.Serializable]
    public class SpriteToggleStyle6 : SpriteStyle6 {

        [SerializeField]
        private Preset toggledPreset;

        public SpriteToggleStyle6(Image targetImage, Preset normalPreset, Preset toggledPreset) : base(targetImage, normalPreset) {
            this.toggledPreset = toggledPreset;
        }

        public void Refresh(bool isHover, bool isInteractable, bool isToggled) {
            if (isToggled) {
                toggledPreset.Refresh(targetImage, isHover, isInteractable);
            } else {
                // Falls back to the base Refresh, which uses the normal preset.
                this.Refresh(isHover, isInteractable);
            }
        }

    }
}
