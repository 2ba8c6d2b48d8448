// Written from TypeHelper.SpellCheckerLanguageCode: the spell checker's language codes (language2string's codes).
using System;
using System.Linq;

namespace aux
{
    public static partial class TypeHelperShared
    {
        /// <summary> The spell checker's code of a chosen language. </summary>
        public static string language2stringSpellChecker(Evvirel.LanguageId id) => language2string(id);

        /// <summary> The language code whose language the keyboard layout ("en", "de", "zh"...) writes, "en" for none. </summary>
        public static string layout2supported_language(string layout) =>
            Enum.GetNames(typeof(Evvirel.LanguageId))
                .FirstOrDefault(n => char.IsLower(n[0]) && (n == layout || n.StartsWith(layout + "_")))
                ?.Replace('_', '-') ?? "en";
    }
}
