/*
 * Holds the inspector-edited color sets for the dropdown toggle, one set per
 * DropdownToggle7StylesState, and looks up a set by state at run time.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ui7
{
	[Serializable]
	public class DropdownToggle7StyleConfig
	{
		[SerializeField] private Color backgroundColor;
		[SerializeField] private Color strokeColor;
		[SerializeField] private Color textColor;
		[SerializeField] private Color labelTopColor;
		[SerializeField] private Color labelBottomColor;
		[SerializeField] private Color iconColor;

		public Color BackgroundColor => backgroundColor;

		public Color StrokeColor => strokeColor;

		public Color TextColor => textColor;

		public Color LabelTopColor => labelTopColor;

		public Color LabelBottomColor => labelBottomColor;

		public Color IconColor => iconColor;
	}

	[CreateAssetMenu(fileName = "DropdownToggle7StylesConfig", menuName = "Scriptable Objects/DropdownToggle7StylesConfig")]
	public class DropdownToggle7StylesConfig : ScriptableObject
	{
		[Serializable]
		private class StyleStateValuePair
		{
			public DropdownToggle7StylesState State;
			public DropdownToggle7StyleConfig Style;
		}

		/// <summary>
		/// Pairs are listed in an array, so order matters only when a state appears twice.
		/// </summary>
		[SerializeField] private StyleStateValuePair[] styles;

		public DropdownToggle7StyleConfig GetStyleForState (DropdownToggle7StylesState state)
		{
			// Linear search: the first pair with the state wins, and a state with no pair gives
			// null, which callers must handle.
			var pair = styles.FirstOrDefault(kvp => kvp.State == state);

			if (pair == null)
				return null;

			return pair.Style;
		}
	}
}
