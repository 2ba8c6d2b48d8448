/*
 * Applies the font, size and line spacing from a SemanticFontLink to a Text once, in Awake.
 * ExecuteAlways makes Awake run in edit mode too, so the style also shows in the editor. The Text
 * is left unchanged when the link yields no font or a negative size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
    [ExecuteAlways]
    public class SemanticFontStyleControllerBase : MonoBehaviour
    {
        [SerializeField] private Text textComponent;
        [SerializeField] private SemanticFontLink fontLink;

        private void Awake()
        {
            RefreshText();
        }

        private void RefreshText()
        {
            if (textComponent != null && fontLink != null)
            {
                var (font, fontSize, lineHeight) = fontLink.GetTextStyle(textComponent);
                if (font == null || fontSize < 0)
                {
                    return;
                }
                textComponent.font = font;
                textComponent.fontSize = fontSize;
                textComponent.lineSpacing = lineHeight;
            }
        }
    }
}
