/*
 * Gives each supported language a fixed numeric id, with None at -1 for no language, and keeps the
 * product version string as a compile-time constant.
 */
namespace Evvirel
{
    public enum LanguageId
    {
        None = -1,
        ChineseSimplified = 6,
        ChineseTraditional = 7,
        Czech = 8,
        EnglishUSA = 10,
        EnglishGB = 11,
        French = 14,
        German = 15,
        Italian = 16,
        Japanese = 22,
        Korean = 23,
        Polish = 24,
        BrazilianPortuguese = 28,
        Russian = 30,
        Spanish = 34,
        // Language codes the Revit plug-in (037 CommonUtils) maps Revit's languages to.
        en = EnglishUSA, en_gb = EnglishGB, de = German, es = Spanish, fr = French, it = Italian, zh_hans = ChineseSimplified,
        /// <summary>
        /// Each short name is an alias with the same value as a full name above, so de and German
        /// both convert to 15.
        /// </summary>
        zh_hant = ChineseTraditional, ja = Japanese, ko = Korean, ru = Russian, cs = Czech, pl = Polish, pt = BrazilianPortuguese,
    }

    public static class Version
    {
        /// <summary>
        /// Being const, this string is built into each caller when it compiles, so callers see a
        /// new value only after they are rebuilt.
        /// </summary>
        public const string version = "5.16.6.";
    }
}
