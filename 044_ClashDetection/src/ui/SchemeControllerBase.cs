/*
 * Base component for UI parts tinted by a color scheme. The serialized colorScheme selects one
 * entry from a static table shared by every subclass. Each entry holds a text ColorSet and a
 * background ColorSet of three colors each. Only OnGray, OnWhite and OnBlack have entries, so any
 * other enum value finds nothing in the table.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;

namespace ui
{
    public class SchemeControllerBase: MonoBehaviour
    {
        [SerializeField]
        protected ColorSchemeEnum colorScheme = ColorSchemeEnum.OnGray;

        protected class ColorSchemeData
        {
            public ColorSet text;
            public ColorSet background;
        }

        /// <summary>
        /// In OnGray and OnBlack the text and background sets are identical. In OnWhite they differ
        /// only in the first color, where text uses wb_def_text.
        /// </summary>
        protected static IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes = new Dictionary<ColorSchemeEnum, ColorSchemeData>(new ColorSchemeEnumComparer())
        {
            {
                ColorSchemeEnum.OnGray,
                new ColorSchemeData()
                {
                    text = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis),
                    background = new ColorSet(ColorsDef.gb_def, ColorsDef.gb_over, ColorsDef.gb_dis)
                }
            },
            {
                ColorSchemeEnum.OnWhite,
                new ColorSchemeData()
                {
                    text = new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over, ColorsDef.wb_dis),
                    background = new ColorSet(ColorsDef.wb_def, ColorsDef.wb_over, ColorsDef.wb_dis)
                }
            },
            {
                ColorSchemeEnum.OnBlack,
                new ColorSchemeData()
                {
                    text = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis),
                    background = new ColorSet(ColorsDef.bb_def, ColorsDef.bb_over, ColorsDef.bb_dis)
                }
            },
        };
    }
}
