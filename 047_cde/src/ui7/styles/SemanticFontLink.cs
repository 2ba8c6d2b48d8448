/*
 * Resolves the font, size and line spacing for a Text, either from a linked TextStyleSO
 * (LinkToStyle) or from three separately assigned assets (Common). A missing link yields null for
 * the font and -1 for the size or line height. GetLineHeight then falls back to a spacing of 1;
 * otherwise it returns the calculator's multiplier rounded to two decimals.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui7.styles
{
	[Serializable]
	public class SemanticFontLink
	{
		public enum LinkTypeEnum { LinkToStyle, Common }
		[SerializeField] private LinkTypeEnum linkType;

		[SerializeField] private TextStyleSO textStyle;
		[SerializeField] private FontWeightSO fontWeight;
		[SerializeField] private FontSizeSO fontSize;
		[SerializeField] private LineHeightSO lineHeight;

		private const int DEFAULT_LINE_HEIGHT = 1;

		public (Font font, int fontSize, float lineHeight) GetTextStyle(Text textComponent)
		{
			return (GetFont(), GetFontSize(), GetLineHeight(textComponent));
		}

		public Font GetFont()
		{
			switch (linkType)
			{
				case LinkTypeEnum.LinkToStyle:
					// The null-conditional chain turns an unassigned style or weight into null
					// instead of throwing; reading FontWeight also triggers the style's own lazy
					// key lookup.
					return textStyle?.FontWeight?.Font;
				case LinkTypeEnum.Common:
					return fontWeight?.Font;
			}
			return null;
		}

		public int GetFontSize()
		{
			switch (linkType)
			{
				case LinkTypeEnum.LinkToStyle:
					return textStyle?.FontSize?.Value ?? -1;
				case LinkTypeEnum.Common:
					return fontSize?.Value ?? -1;
			}
			return -1;
		}

		public float GetLineHeight(Text textComponent)
		{
			var font = GetFont();
			var size = GetFontSize();
			var lineHeightInPixels = GetLineHeightInPixels();
			
			if (font == null || size == -1 || lineHeightInPixels == -1)
			{
				return DEFAULT_LINE_HEIGHT;
			}
			// Example: a multiplier of 1.2345 is returned as 1.23.
			return (float)Math.Round(SemanticFontLineHeightCalculator.GetLineHeight(textComponent, font, size, lineHeightInPixels), 2);
		}

		private int GetLineHeightInPixels()
		{
			switch (linkType)
			{
				case LinkTypeEnum.LinkToStyle:
					return textStyle?.LineHeight?.Value ?? -1;
				case LinkTypeEnum.Common:
					return lineHeight?.Value ?? -1;
			}

			return -1;
		}
	}
}
