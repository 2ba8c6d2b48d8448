/*
 * Sets a Graphic's color from one of three colors by state: passive when not interactable, hover
 * when hovered, and normal otherwise. Preset holds the three colors and makes the choice.
 * ColorStyle6 pairs one preset with a target graphic, and both can be set in the inspector because
 * the classes are serializable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {
    [System.Serializable]
    public class ColorStyle6 {
        [System.Serializable]
        public class Preset {
            [SerializeField]
            private Color normalColor = Color.white, hoverColor = Color.white, passiveColor = Color.white;

            public Preset(ColorSet colorSet) {
                this.normalColor = colorSet.normalColor;
                this.hoverColor = colorSet.hoverColor;
                this.passiveColor = colorSet.passiveColor;
            }

            public Preset(Color normalColor, Color hoverColor, Color passiveColor) {
                this.normalColor = normalColor;
                this.hoverColor = hoverColor;
                this.passiveColor = passiveColor;
            }

            public void Refresh(Graphic targetGraphic, bool isHover, bool isInteractable) {
                // A missing target is skipped, so an unassigned style does nothing.
                if (targetGraphic == null) {
                    return;
                }
                // The interactable check comes first, so a hovered but disabled control gets the
                // passive color.
                if (!isInteractable) {
                    targetGraphic.color = passiveColor;
                    return;
                }
                if (isHover) {
                    targetGraphic.color = hoverColor;
                    return;
                }
                targetGraphic.color = normalColor;
            }

            /// <summary>
            /// Preset for backgrounds on white. The text preset below uses the same hover and
            /// passive colors and differs only in its normal color.
            /// </summary>
            public static Preset CreateBgOnWhite() {
                return new Preset(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis);
            }

            public static Preset CreateTextOnWhite() {
                return new Preset(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis);
            }
        }

        [SerializeField]
        protected Graphic targetGraphic;

        [SerializeField]
        private Preset normalPreset;

        public ColorStyle6(Graphic targetGraphic, Preset normalPreset) {
            this.targetGraphic = targetGraphic;
            this.normalPreset = normalPreset;
        }

        public void Refresh(bool isHover, bool isInteractable) {
            normalPreset.Refresh(targetGraphic, isHover, isInteractable);
        }

    }
}
