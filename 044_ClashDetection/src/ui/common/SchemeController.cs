/*
 * Applies a chosen color scheme and font scheme to the StyleController on the same object, both in
 * play mode and in the editor. Color schemes come from a static table built once, which maps each
 * scheme to a text ColorSet and a background ColorSet. Font schemes map through a switch to a font
 * and a size. Apply runs in Start, on every inspector change through OnValidate, and when
 * FontScheme is set to a new value. Each run pushes both the colors and the font.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(StyleController))]
    public sealed class SchemeController : MonoBehaviour
    {
        [SerializeField]
        ColorSchemeEnum colorScheme;
        [SerializeField]
        FontSchemeEnum fontScheme;

        private class ColorSchemeData
        {
            public ColorSet text;
            public ColorSet background;
        }

        /// <summary>
        /// This table is shared by every instance and filled in the static constructor; a scheme
        /// with no entry leaves colors untouched.
        /// </summary>
        private static IDictionary<ColorSchemeEnum, ColorSchemeData> colorSchemes;
        StyleController styleController;

        static SchemeController()
        {
            // OnGray and OnBlack each use one set for both text and background, while OnWhite
            // differs only in its default text color.
            colorSchemes = new Dictionary<ColorSchemeEnum, ColorSchemeData>()
            {
                { 
                    ColorSchemeEnum.OnGray,
                    new ColorSchemeData()
                        {
                            text = new ColorSet
                            (
                                ColorsDef.gb_def,
                                ColorsDef.gb_over,
                                ColorsDef.gb_dis
                            ),

                            background = new ColorSet
                            (
                                ColorsDef.gb_def,
                                ColorsDef.gb_over,
                                ColorsDef.gb_dis
                            )
                        }
                },

                {
                    ColorSchemeEnum.OnWhite,
                    new ColorSchemeData()
                        {
                            text = new ColorSet
                            (
                                ColorsDef.wb_def_text,
                                ColorsDef.wb_over,
                                ColorsDef.wb_dis
                            ),

                            background = new ColorSet
                            (
                                ColorsDef.wb_def,
                                ColorsDef.wb_over,
                                ColorsDef.wb_dis
                            )

                        }
                },

                {
                    ColorSchemeEnum.OnBlack,
                    new ColorSchemeData()
                        {
                            text = new ColorSet
                            (
                                ColorsDef.bb_def,
                                ColorsDef.bb_over,
                                ColorsDef.bb_dis
                            ),

                            background = new ColorSet
                            (
                                ColorsDef.bb_def,
                                ColorsDef.bb_over,
                                ColorsDef.bb_dis
                            )
                        }
                }
            };
        }

        void Awake()
        {
            styleController = this.GetComponent<StyleController>();
        }

        void Start()
        {
            Apply();
        }

        void OnValidate()
        {
            // Lets inspector edits take effect at once, because ExecuteInEditMode keeps the
            // component running in the editor.
            Apply();
        }

        public void Apply()
        {
            // Without the cached StyleController, as in an OnValidate call that comes before
            // Awake, nothing is applied.
            if(styleController == null)
                return;
            
            ApplyColorScheme(colorScheme);
            ApplyFontScheme(fontScheme);
        }

        public ColorSchemeEnum ColorScheme
        {
            get { return colorScheme; }
        }

        public FontSchemeEnum FontScheme
        {
            get { return fontScheme; }
            set {
                // Assigning the current scheme does nothing; a new one reapplies the colors as
                // well as the font.
                if (fontScheme == value)
                    return;

                fontScheme = value;
                Apply();
            }
        }

        void ApplyColorScheme(ColorSchemeEnum scheme)
        {
            ColorSchemeData data = DetermineColors(scheme);
            if (data == null)
                return;

            // Background is passed before text, the reverse of the field order in ColorSchemeData.
            styleController.UpdateColors(data.background, data.text);
        }

        void ApplyFontScheme(FontSchemeEnum scheme)
        {
            var fontInfo = DetermineFont(scheme);
            // A null font marks an unmapped scheme, and the current font is kept.
            if (fontInfo.Key == null)
                return;

            styleController.UpdateFont(fontInfo.Key, fontInfo.Value);
        }

        static KeyValuePair<UnityEngine.Font, int> DetermineFont(FontSchemeEnum scheme)
        {
            switch(scheme)
            {
                case FontSchemeEnum.FontLight14:
                    return new KeyValuePair<UnityEngine.Font, int>(FontsDef.RobotoLight, FontsDef.FontSize14);

                case FontSchemeEnum.FontRegular14:
                    return new KeyValuePair<UnityEngine.Font, int>(FontsDef.RobotoRegular, FontsDef.FontSize14);

                case FontSchemeEnum.FontMedium13:
                    return new KeyValuePair<UnityEngine.Font, int>(FontsDef.RobotoMedium, FontsDef.FontSize13);

                case FontSchemeEnum.FontMedium14:
                    return new KeyValuePair<UnityEngine.Font, int>(FontsDef.RobotoMedium, FontsDef.FontSize14);

                default:
                    // Any other enum value yields a null font and size 0, which ApplyFontScheme
                    // treats as nothing to apply.
                    return new KeyValuePair<UnityEngine.Font, int>(null, 0);
            }
        }

        static ColorSchemeData DetermineColors(ColorSchemeEnum scheme)
        {
            // Returns null instead of throwing for a scheme missing from the table.
            if(!colorSchemes.ContainsKey(scheme))
                return null;

            return colorSchemes[scheme];
        }

    }
}
