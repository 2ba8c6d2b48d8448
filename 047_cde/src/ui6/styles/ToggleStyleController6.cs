/*
 * Restyles a toggle button by combining the base controller's hover and interactable state with
 * the on/off value of a ToggleButton6. It passes all three to every configured font, color and
 * sprite toggle style. It subscribes to the toggle's IsOn changes during initialization, so
 * switching the toggle redraws at once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui6.styles {
    public class ToggleStyleController6 : BaseSelectableStyleController6 {

        [SerializeField]
        private ToggleButton6 thisToggle;

        [SerializeField]
        private SpriteToggleStyle6[] spriteStyles;
        [SerializeField]
        private FontToggleStyle6[] fontStyles;
        [SerializeField]
        private ColorToggleStyle6[] colorStyles;

        protected override void AdditionalInit() {
            base.AdditionalInit();
            // Runs once from the base initialization, so thisToggle must be assigned by then.
            this.thisToggle.IsOn.OnChanged += IsOn_OnChanged;
        }

        protected override void Refresh(bool isHover, bool isInteractable) {
            // The toggled state is read from the toggle on every redraw, so hover and interactable
            // changes keep the current on/off look.
            bool isToggled = CheckIsToggled();
            Refresh(isHover, isInteractable, isToggled);
        }

        private void Refresh(bool isHover, bool isInteractable, bool isToggled) {
            // Null arrays are skipped. The styles are applied fonts first, then colors, then
            // sprites.
            if (fontStyles != null) {
                foreach (var style in fontStyles) {
                    style.Refresh(isHover, isInteractable, isToggled);
                }
            }

            if (colorStyles != null) {
                foreach (var style in colorStyles) {
                    style.Refresh(isHover, isInteractable, isToggled);
                }
            }

            if (spriteStyles != null) {
                foreach (var style in spriteStyles) {
                    style.Refresh(isHover, isInteractable, isToggled);
                }
            }
        }

        /// <summary>
        /// Applies the given states directly, without reading the real hover, interactable or
        /// toggle values.
        /// </summary>
        public void TestRefresh(bool isHover, bool isInteractable, bool isToggled) {
            Refresh(isHover, isInteractable, isToggled);
        }

        private void IsOn_OnChanged(bool isOn) {
            Refresh();
        }

        protected bool CheckIsToggled() {
            return this.thisToggle.IsOn.Value;
        }

    }
}
