/*
 * Keeps font, color and sprite styles added at runtime and on each Refresh hands every one of them
 * the hover and interactable flags, fonts first, then colors, then sprites.
 */
using System.Collections.Generic;

namespace ui6.styles
{
    public class DynamicSelectableStyleController6 : BaseSelectableStyleController6
    {
        private List<SpriteStyle6> spriteStyles = new List<SpriteStyle6>();
        private List<FontStyle6> fontStyles = new List<FontStyle6>();
        private List<ColorStyle6> colorStyles = new List<ColorStyle6>();

        /// <summary>
        /// Adding does not repaint unless immediateRefresh is set, in which case the inherited
        /// parameterless Refresh reapplies all styles; the same style added twice is refreshed
        /// twice.
        /// </summary>
        public void AddColorStyle(ColorStyle6 style, bool immediateRefresh = false)
        {
            colorStyles.Add(style);
            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddSpriteStyle(SpriteStyle6 style, bool immediateRefresh = false)
        {
            spriteStyles.Add(style);
            if (immediateRefresh)
            {
                Refresh();
            }
        }

        public void AddFontStyle(FontStyle6 style, bool immediateRefresh = false)
        {
            fontStyles.Add(style);
            if (immediateRefresh)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Only forgets the styles; nothing is repainted, so graphics keep whatever was last
        /// applied.
        /// </summary>
        public void ClearStyles()
        {
            spriteStyles.Clear();
            fontStyles.Clear();
            colorStyles.Clear();
        }

        protected override void Refresh(bool isHover, bool isInteractable)
        {
            if (fontStyles != null)
            {
                foreach (var fontStyle in fontStyles)
                {
                    fontStyle.Refresh(isHover, isInteractable);
                }
            }

            if (colorStyles != null)
            {
                foreach (var colorStyle in colorStyles)
                {
                    colorStyle.Refresh(isHover, isInteractable);
                }
            }

            if (spriteStyles != null)
            {
                foreach (var spriteStyle in spriteStyles)
                {
                    spriteStyle.Refresh(isHover, isInteractable);
                }
            }
        }
    }
}
