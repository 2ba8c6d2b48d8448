/*
 * Turns QualityLevel, NavigationModeEnum and Evvirel.LanguageId values into fixed strings through
 * one SerializeViewType extension overload per enum. Each switch spells out its strings literally,
 * so renaming an enum member does not change the text that gets written. Any value without a case,
 * such as an integer cast to the enum, yields "UNSUPPORTED" instead of throwing.
 */
using settings;

namespace Common
{
	public static class SerializeEnumExtensions
	{
		public static string SerializeViewType(this QualityLevel vt)
		{
			// Each returned literal equals the member's name. Keep these strings stable, because
			// other code may compare against them.
			switch (vt)
			{
				case QualityLevel.Fastest:
					return "Fastest";
				case QualityLevel.Fast:
					return "Fast";
				case QualityLevel.Simple:
					return "Simple";
				case QualityLevel.Good:
					return "Good";
				case QualityLevel.Beautiful:
					return "Beautiful";
				case QualityLevel.Fantastic:
					return "Fantastic";
				default:
					return "UNSUPPORTED";
			}
		}

		public static string SerializeViewType(this NavigationModeEnum vt)
		{
			switch (vt)
			{
				case NavigationModeEnum.None:
					return "None";
				case NavigationModeEnum.Game:
					return "Game";
				case NavigationModeEnum.Revit:
					return "Revit";
				case NavigationModeEnum.SketchUp:
					return "SketchUp";
				case NavigationModeEnum.Hybrid:
					return "Hybrid";
				case NavigationModeEnum.Naviswork:
					return "Naviswork";
				default:
					return "UNSUPPORTED";
			}
		}

		public static string SerializeViewType(this Evvirel.LanguageId vt)
		{
			// Case order does not matter here; None sits among the languages but maps to "None"
			// like any other member.
			switch (vt)
			{
				case Evvirel.LanguageId.ChineseSimplified:
					return "ChineseSimplified";
				case Evvirel.LanguageId.ChineseTraditional:
					return "ChineseTraditional";
				case Evvirel.LanguageId.Czech:
					return "Czech";
				case Evvirel.LanguageId.None:
					return "None";
				case Evvirel.LanguageId.EnglishUSA:
					return "EnglishUSA";
				case Evvirel.LanguageId.EnglishGB:
					return "EnglishGB";
				case Evvirel.LanguageId.French:
					return "French";
				case Evvirel.LanguageId.German:
					return "German";
				case Evvirel.LanguageId.Italian:
					return "Italian";
				case Evvirel.LanguageId.Japanese:
					return "Japanese";
				case Evvirel.LanguageId.Korean:
					return "Korean";
				case Evvirel.LanguageId.Polish:
					return "Polish";
				case Evvirel.LanguageId.BrazilianPortuguese:
					return "BrazilianPortuguese";
				case Evvirel.LanguageId.Russian:
					return "Russian";
				case Evvirel.LanguageId.Spanish:
					return "Spanish";
				default:
					return "UNSUPPORTED";
			}
		}
	}
}
