/*
 * Combobox for choosing a linked model, with a text search that hides non-matching entries from
 * the item list. The button title shows the selected model's name, an all-models label or the
 * select prompt, and a warning marker appears when the selected model's state is missing.
 */
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5;

public sealed class LinkedModelsCombobox : BaseDynamicComboBox5<EntityIdNamed, EntityIdNamedComboboxItemView>
{
	public class NodeSearchRequest : SearchRequest5<EntityIdNamed>
	{
		public override bool MatchFilter(EntityIdNamed item)
		{
			// An inactive search passes every item; otherwise the item's Name must match the
			// request's wildcard pattern.
			if (!IsActive) return true;
			if (wildcardRegex.IsMatch(item.Name)) return true;
			return false;
		}

		public NodeSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, true)
		{
		}
	}

	[Header("Extra data")]
	[SerializeField]
	private Text expandTitleElement;

	[SerializeField]
	private RectTransform warningElement;

	[SerializeField]
	private SimpleFilterViewImpl5 searchElement;

	[SerializeField]
	private EntityIdNamedRadioGroup5 itemsGroupElement;

	public bool HasRightsToEdit { get; set; } = true;

	private FilterImpl<EntityIdNamed> listFilter = new FilterImpl<EntityIdNamed>();

	protected override bool IsInteractable
	{
		get
		{
			if (!HasRightsToEdit)
			{
				return false;
			}

			// A null or empty model list disables the combobox, because the lifted comparison null
			// > 0 is false.
			if (!(((IReadOnlyCollection<EntityIdNamed>)ItemsController.Models)?.Count > 0))
			{
				return false;
			}

			return true;
		}
	}

	protected override DynamicRadioGroupBase5<EntityIdNamed, EntityIdNamedComboboxItemView> ItemsController => itemsGroupElement;

	protected override void Repaint()
	{
		base.Repaint();
		EntityIdNamed selectedItem = ItemsController.SelectedItem;
		string text = ((!selectedItem.IsEmpty) ? ((!selectedItem.IsAllModels) ? selectedItem.Name : UserText.GetLocalizedString("All models")) : UserText.Select_Button);
		ModelStateHelper.ModelIdState modelState = ModelStateHelper.GetModelState(selectedItem);
		((Component)warningElement).gameObject.SetActive(modelState == ModelStateHelper.ModelIdState.MISSING);
		expandTitleElement.text = text;
	}

	protected override void Start()
	{
		base.Start();
		NodeSearchRequest request = new NodeSearchRequest(this.searchElement);
		listFilter.ConnectRequest(request);
		// Any filter change requests a repaint, and the items controller treats items that fail
		// the filter as filtered out.
		listFilter.OnFilterChanged += delegate
		{
			FireRepaintRequest();
		};
		ItemsController.IsNodeFilteredExternalChecher += (EntityIdNamed id) => !listFilter.PassFilter(id);
	}

	public override void ResetView()
	{
		base.ResetView();
		// Also clears the search text, so the list is no longer narrowed by the last query.
		this.searchElement.Clear();
	}
}
