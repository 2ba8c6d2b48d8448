/*
 * Serializable group of font, color and sprite style arrays, editable together in the Inspector.
 */
using UnityEngine;

namespace ui6.styles
{
    [System.Serializable]
    public class StyleState
    {
        [SerializeField]
        public FontStyle6[] fontStyles;
        [SerializeField]
        public ColorStyle6[] colorStyles;
        [SerializeField]
        public SpriteStyle6[] spriteStyles;
    }
}
