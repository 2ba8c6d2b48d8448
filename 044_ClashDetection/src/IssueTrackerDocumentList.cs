/*
 * Sheet list for the document picker: it builds rows from its prefab, shows or hides the "set as
 * default" button, and marks which listed sheet is the default.
 */
using aux;
using ui.groups_list;
using ui;
using ui6;
using System;
using UnityEngine;
using UnityEngine.UI;

public class IssueTrackerDocumentList : SelectSheetList<IssueTrackerSelectDocumentPanel6.RefreshData>
{
	[SerializeField]
	private IssueTrackerDocumentElement prefab;

	[SerializeField]
	private Button buttonSetAsDefault;

	public event System.Action OnSetAsDefaultClicked;

	private void Awake()
	{
		buttonSetAsDefault.onClick.AddListener(() =>
		{
			this.OnSetAsDefaultClicked?.Invoke();
		});
	}

	public void Init()
	{
		Init(prefab);
	}

	public void RefreshSetAsDefaultButtonState(bool visible, bool interactable)
	{
		buttonSetAsDefault.gameObject.SetActive(visible);
		buttonSetAsDefault.interactable = interactable;
	}

	public void RefreshDefaultSheet(string uuid)
	{
		// The match is on UUID. The matching item gets IsDefault true, every other item gets
		// false, and each row is redrawn, so there is at most one marker unless UUIDs repeat.
		foreach (Model current in items)
		{
			current.Data.IsDefault = uuid == current.Data.Sheet.UUID;
			current.CallRefreshView();
		}
	}
}
