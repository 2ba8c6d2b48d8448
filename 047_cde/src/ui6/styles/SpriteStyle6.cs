/*
 * Sets an Image's sprite from one of three sprites by state: passive when not interactable, hover
 * when hovered, and normal otherwise. Preset holds the sprites and makes the choice, and
 * SpriteStyle6 binds a preset to the target image for inspector setup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {

    [System.Serializable]
    public class SpriteStyle6 {

        [System.Serializable]
        public class Preset {
            [SerializeField]
            private Sprite normalSprite, hoverSprite, passiveSprite;

            public Preset(Sprite normalSprite, Sprite hoverSprite, Sprite passiveSprite) {
                this.normalSprite = normalSprite;
                this.hoverSprite = hoverSprite;
                this.passiveSprite = passiveSprite;
            }

            public void Refresh(Image targetImage, bool isHover, bool isInteractable) {
                if (targetImage == null) {
                    return;
                }
                // The interactable check comes first, so disabled wins over hover. An unset sprite
                // field is assigned as null.
                if (!isInteractable) {
                    targetImage.sprite = passiveSprite;
                    return;
                }
                if (isHover) {
                    targetImage.sprite = hoverSprite;
                    return;
                }
                targetImage.sprite = normalSprite;
            }
        }

        [SerializeField]
        protected Image targetImage;

        [SerializeField]
        private Preset normalPreset;

        public SpriteStyle6(Image targetImage, Preset normalPreset) {
            this.targetImage = targetImage;
            this.normalPreset = normalPreset;
        }

        public void Refresh(bool isHover, bool isInteractable) {
            normalPreset.Refresh(targetImage, isHover, isInteractable);
        }

    }
}
