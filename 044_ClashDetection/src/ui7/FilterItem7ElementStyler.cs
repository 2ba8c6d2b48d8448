/*
 * Colors a graphic from the current style state, using the normal, hover or focus semantic color.
 */
using ui7.styles;
using UnityEngine;

namespace ui7
{
	public class FilterItem7ElementStyler : BaseStyleController
	{
		[SerializeField] private SemanticLink normalColor;
		[SerializeField] private SemanticLink hoverColor;
		[SerializeField] private SemanticLink focusColor;

		protected override void RefreshColor ()
		{
			// With no graphic assigned, the color step is skipped.
			if (graphic == null)
				return;

			graphic.color = GetColor();
		}

		private Color GetColor ()
		{
			switch (currentState)
			{
				case StatesEnum.Normal:
					return normalColor.GetColorWithFallback();
				case StatesEnum.Hover:
					return hoverColor.GetColorWithFallback();
				case StatesEnum.Focused:
					return focusColor.GetColorWithFallback();
				// Any state besides these three falls back to the normal color.
				default:
					return normalColor.GetColorWithFallback();
			}
		}
	}
}
