/*
 * Caches a stamp's abbreviation, display text and optional colour for filters. Instances come only
 * from the two factory methods, because the constructor is private.
 */
using aux;

#nullable enable

namespace ClashDetection
{
	/// <summary> Структура для кеширования данных об штампе.</summary>
	public readonly struct StampCoreFilterData
	{
		public readonly string abbr;
		public readonly string text;
		public readonly vim.ColorTypeEnum? color;

		private StampCoreFilterData(string abbr, string text, vim.ColorTypeEnum? color)
		{
			this.abbr = abbr;
			this.text = text;
			this.color = color;
		}

		public static StampCoreFilterData CreateFromType(StampType type)
		{
			// The display text falls back to the abbreviation when the description is empty.
			string text = string.IsNullOrEmpty(type.desc) ? type.ABR : type.desc;
			var color = StampsHelperShared.GetColorOrDefault(type.vimStampData, type.vimCategoryData);
			return new StampCoreFilterData(type.ABR, text, color);
		}

		
		/// <summary>
		/// Uses the abbreviation as both abbr and text, and leaves the colour null.
		/// </summary>
		public static StampCoreFilterData CreateMissing(string abbr) =>
			new StampCoreFilterData(abbr, abbr, null);
	}
}
