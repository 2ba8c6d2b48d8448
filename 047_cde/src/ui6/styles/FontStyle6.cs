/*
 * Sets a Text's font and size from one of three configurations by state: passive when not
 * interactable, hover when hovered, and normal otherwise. Preset makes the choice, FontConfig
 * holds one font and size pair and applies it, and FontStyle6 binds a preset to the target text
 * for inspector setup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {
    [System.Serializable]
    public class FontStyle6 {

        [System.Serializable]
        public class Preset {

            [SerializeField]
            private FontConfig normalFont, hoverFont, passiveFont;

            public Preset(FontConfig normalFont, FontConfig hoverFont, FontConfig passiveFont) {
                this.normalFont = normalFont;
                this.hoverFont = hoverFont;
                this.passiveFont = passiveFont;
            }

            public void Refresh(Text targetText, bool isHover, bool isInteractable) {
                if (targetText == null) {
                    return;
                }
                // The interactable check comes first, so a disabled control keeps its passive font
                // while hovered.
                if (!isInteractable) {
                    passiveFont.ApplyTo(targetText);
                    return;
                }
                if (isHover) {
                    hoverFont.ApplyTo(targetText);
                    return;
                }
                normalFont.ApplyTo(targetText);
            }
        }

        [System.Serializable]
        public class FontConfig {
            [SerializeField]
            private Font font;
            [SerializeField]
            private int fontSize;

            public void ApplyTo(Text targetText) {
                if (targetText == null) {
                    return;
                }
                // The font is assigned as stored, so an unset font field is also written to the
                // text.
                targetText.font = this.font;
                targetText.fontSize = this.fontSize;
            }
        }

        [SerializeField]
        protected Text targetText;
        [SerializeField]
        private Preset normalPreset;

        public FontStyle6(Text targetText, Preset normalPreset) {
            this.targetText = targetText;
            this.normalPreset = normalPreset;
        }

        /// <summary>
        /// Обработать и отрисовать изменения в состоянии, если они есть.
        /// </summary>
        public void Refresh(bool isHover, bool isInteractable) {
            normalPreset.Refresh(targetText, isHover, isInteractable);
        }

    }
}
