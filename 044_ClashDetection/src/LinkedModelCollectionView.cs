/*
 * A Unity view for the linked-model list that holds the serialized search field, list builder,
 * item prefab, select-all control and warning group. It repaints them when its presenter asks and
 * raises OnSelectAllClicked and OnFilterValueChanged back to it.
 */
using aux;
using System;
using ui;
using ui6;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public sealed class LinkedModelCollectionView : UIBehaviour
{
	[Header("Search")]
	[SerializeField] private SimpleFilterViewImpl6 searchView;

	[Header("Collection")]
	[SerializeField] private CustomHeightListBuilder5 listBuilder;
	[SerializeField] private LinkedModelView itemPrefab;
	public LinkedModelView ItemPrefab => itemPrefab;

	[Space]
	[SerializeField] private MultistateArea5 selectAllElement;
	[SerializeField] private Text selectAllTitleElement;
	
	[Space]
	[SerializeField] GameObject warningGroup;
	[SerializeField] Text warningElement;

    public IListBuilder ListBuilder => listBuilder;
    
	public void RepaintSelectAll(int selectAllState)
	{
		selectAllElement.State = selectAllState;
		// State 0 (nothing toggled) offers Select all; states 1 and 2 offer Deselect all.
		selectAllTitleElement.text = selectAllState == 0
			? UserText.SelectAll
			: UserText.DeselectAll;
	}

    public void RepaintWarning(string message)
    {
        warningElement.text = message;
        // The group is shown only when the message is non-empty.
        warningGroup.SetActive(!string.IsNullOrEmpty(warningElement.text));
    }
    
    public string SearchFilterValue => searchView.Value;

	public event Action OnSelectAllClicked;
	private void FireOnSelectAllClicked() { OnSelectAllClicked?.Invoke(); }

	public event Action<string> OnFilterValueChanged;
	private void FireOnFilterValueChanged() { OnFilterValueChanged?.Invoke(searchView.Value); }

	protected override void Start()
	{
		base.Start();
        // Starts with an empty filter; both event relays are hooked up here in Start.
        searchView.Value = string.Empty;
        selectAllElement.Area.onPointerClickWasOccurred += _ => FireOnSelectAllClicked();
        searchView.OnFilterValueChanged += FireOnFilterValueChanged;
    }
}
