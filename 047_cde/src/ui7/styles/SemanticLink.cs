/*
 * Picks a color from one of three sources: a semantic table entry in a given state, a direct color
 * entry, or transparent for None. When the selected link is unassigned, the fallback tries the
 * semantic entry, then the color entry, then SemanticHelper.GetPrimaryColorOrNone.
 */
using ui7.styles;
using UnityEngine;

namespace ui7.styles
{
	[System.Serializable]
	public class SemanticLink
	{
		public enum LinkTypeEnum { None, ToSemantic, ToColor }
		public LinkTypeEnum LinkType;

		public SemanticTableElementSO LinkToSemantic;
		public StatesEnum SemanticState;
		public ColorTableElementSO LinkToColor;

		public static readonly Color NoneColor = Color.clear;

		public Color GetColor()
		{
			switch (LinkType)
			{
				case LinkTypeEnum.None:
					return NoneColor;
				case LinkTypeEnum.ToSemantic:
					return GetSemanticColor();
				case LinkTypeEnum.ToColor:
					return GetColorByLink();
				default:
					// Reached only for values outside the enum; the method logs them and uses the
					// same fallback chain.
					Debug.LogError($"Unhandled LinkType {LinkType}");
					return FallbackGetColor();
			}
		}

		private Color FallbackGetColor()
		{
			if (LinkToSemantic != null)
				return LinkToSemantic.GetColor(SemanticState);
			if (LinkToColor != null)
				return LinkToColor.GetColor();
			else
				return SemanticHelper.GetPrimaryColorOrNone();
		}

		private Color GetSemanticColor()
		{
			if (LinkToSemantic != null)
				return LinkToSemantic.GetColor(SemanticState);
			else
				return FallbackGetColor();
		}

		/// <summary>
		/// Example: ToColor with LinkToColor empty but LinkToSemantic set returns the semantic
		/// color.
		/// </summary>
		private Color GetColorByLink()
		{
			if (LinkToColor != null)
				return LinkToColor.GetColor();
			else
				return FallbackGetColor();
		}
	}
}
