/*
 * A rule body with two single-set selectors, one for side A and one for side B. Each edit click is
 * raised as `OnEditAClicked` or `OnEditBClicked`, and refresh and interactable calls are split
 * between the two components.
 */
using System;
using UnityEngine;

namespace ClashDetection.IgnoreClashes
{
	public class SpecifiedSearchSetsRuleElement : RuleBodyBaseElement
	{
		/// <summary>
		/// These are public delegate fields, not events, so any holder can also assign over them or
		/// invoke them.
		/// </summary>
		public Action<RectTransform> OnEditAClicked;
		public Action<RectTransform> OnEditBClicked;
		[SerializeField]
		private SearchSetsSelectionComponent setsASelectionComponent;
		[SerializeField]
		private SearchSetsSelectionComponent setsBSelectionComponent;

		protected override void Awake()
		{
			base.Awake();

			// Each lambda reads the field when the click happens, so handlers added after `Awake`
			// are still called.
			setsASelectionComponent.OnButtonEditClicked += (RectTransform buttonEditRT) => { OnEditAClicked?.Invoke(buttonEditRT); };
			setsBSelectionComponent.OnButtonEditClicked += (RectTransform buttonEditRT) => { OnEditBClicked?.Invoke(buttonEditRT); };
		}
		public void Refresh(SearchSetsSelectionComponent.RefreshData dataA, SearchSetsSelectionComponent.RefreshData dataB)
		{
			setsASelectionComponent.RefreshView(dataA);
			setsBSelectionComponent.RefreshView(dataB);
		}
		
		public override void SetInteractable(bool value)
		{
			base.SetInteractable(value);

			setsASelectionComponent.SetInteractable(value);
			setsBSelectionComponent.SetInteractable(value);
		}
	}
}
