/*
 * Holds the public references the ignore-clashes popup drives: the toggles component and its
 * RectTransform, the search-sets content, the rules list, the custom-height list builder that
 * stacks them, and the search-set picker dropdown.
 */
using ClashDetection;
using ClashDetection.GroupingPopupComponents;
using info;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection
{
	public class IgnoreClashesPopupView : PopupBaseView
	{
		public ClashDetection.IgnoreClashes.IgnoreClashesTogglesComponent ToggleComponent;
		public RectTransform TogglesContent;
		public ClashDetection.IgnoreClashes.SearchSetsContent SearchSetsContent;
		public ClashDetection.IgnoreClashes.RulesListComponent RulesListComponent;
		public CustomHeightListBuilder5 ListBuilder;
		public SimpleSearchSetPickerDropdown SearchSetPickerDropdown;
	}
}
