/*
 * Named text style that refers to its weight, size and line height by string keys into the config
 * table returned by its TextStylesTableSO. Each property getter calls Init, which resolves all
 * three keys through TryGet and caches the assets it finds.
 */
using UnityEngine;

namespace ui7.styles
{
    public class TextStyleSO : ScriptableObject
    {
        public string Name;

        public TextStylesTableSO Table;

        [Header("Keys")]
        public string FontWeightKey;
        public string FontSizeKey;
        public string LineHeightKey;

        private FontWeightSO _fontWeight;
        private FontSizeSO _fontSize;
        private LineHeightSO _lineHeight;

        public FontWeightSO FontWeight
        {
            get
            {
                Init();
                return _fontWeight;
            }
        }

        public FontSizeSO FontSize
        {
            get
            {
                Init();
                return _fontSize;
            }
        }

        public LineHeightSO LineHeight
        {
            get
            {
                Init();
                return _lineHeight;
            }
        }

        private void Init()
        {
            // Only the font weight marks the cache as filled: if its key is missing, every
            // property read repeats all three lookups and logs again, while a missing size or line
            // height alone stays null with no retry.
            if (_fontWeight != null)
            {
                return;
            }
            var table = Table.GetConfigs();
            table.Weights.TryGet(FontWeightKey, out _fontWeight);
            table.FontSizes.TryGet(FontSizeKey, out _fontSize);
            table.LineHeights.TryGet(LineHeightKey, out _lineHeight);
        }
    }
}
