/*
 * Row view that restyles itself by giving each configured styled element the color scheme matching
 * the requested style; with no styled elements SetStyle only returns this.
 */
using UnityEngine;
using ui6.styles;
using issueTracker;

namespace AppProfiler
{
	public class DropdownElement : DropdownElementBase
	{
		[Header("Styles")]
		[SerializeField] private StyleElement[] styledElements;

		public override DropdownElementBase SetStyle(DropdownOptions.StyleEnum style)
		{
			if(styledElements != null)
			{
				foreach (var styledElement in styledElements)
				{
					styledElement.SetStyle(style);
				}
			}

			return this;
		}

		[System.Serializable]
		private struct StyleElement 
		{
			public ColorStyleController StyleController;

			public ColorSchemeSO NormalScheme;
			public ColorSchemeSO RedScheme;

			public void SetStyle(DropdownOptions.StyleEnum style)
			{
				// Any style other than Red falls back to the normal scheme.
				var colorScheme = style switch
				{
					DropdownOptions.StyleEnum.Normal => NormalScheme,
					DropdownOptions.StyleEnum.Red => RedScheme,
					_ => NormalScheme,
				};

				StyleController.SetColorScheme(colorScheme);
			}
		}
	}
}
