/*
 * A rule body for picking a single search set, built on one `SearchSetsSelectionComponent`. It
 * passes the component's edit click upward and forwards refresh and interactable calls to it.
 */
using System;
using UnityEngine;

namespace ClashDetection.IgnoreClashes
{
	public class SameSearchSetRuleElement : RuleBodyBaseElement
	{
		public event Action<RectTransform> OnButtonEditClicked;

		[SerializeField]
		private SearchSetsSelectionComponent selectionComponent;

		protected override void Awake()
		{
			base.Awake();

			// The edit button's `RectTransform` is passed on so the dropdown can be placed next to
			// it.
			selectionComponent.OnButtonEditClicked += (RectTransform buttonEditRT) => { OnButtonEditClicked?.Invoke(buttonEditRT); };
		}
		public void Refresh(SearchSetsSelectionComponent.RefreshData data)
		{
			selectionComponent.RefreshView(data);
		}
		public override void SetInteractable(bool value)
		{
			base.SetInteractable(value);
			selectionComponent.SetInteractable(value);
		}
	}
}
