/*
 * Popup panel that lets the user pick a sheet for a marker and set the marker's default sheet.
 * Open stores the marker and the callback, fills the list and shows the canvas. A final choice in
 * the list hides the panel and then hands the chosen item to the callback. A click outside the
 * panel only hides it. Hiding always clears the list and reports the new visibility through
 * OnVisibilityChanged.
 */
using aux;
using ui6;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using static ralveto.Project;

public class IssueTrackerSelectDocumentPanel6 : MonoBehaviour
{
	/// <summary>
	/// List item wrapping one sheet. The full name is read once in the constructor, so a later
	/// rename of the sheet is not shown until the item is rebuilt.
	/// </summary>
	public class RefreshData : ISelectSheetData, IGotNameAdvanced, IGotName
	{
		public bool IsDefault;

		private string name;

		public string nameStr => name;

		public string orderString => name;

		/// <summary>
		/// Has no setter and is never assigned here, so it stays null.
		/// </summary>
		public string idString { get; }

		public Sheet Sheet { get; set; }

		public RefreshData(Sheet sheet, bool isDefault)
		{
			Sheet = sheet;
			IsDefault = isDefault;
			name = sheet.GetFullName();
		}
	}

	[SerializeField]
	private Canvas canvas;

	[SerializeField]
	private ExternalClick5 externalClick;

	[SerializeField]
	private IssueTrackerDocumentList list;

	private vim.Marker marker;

	private Action<RefreshData> OnFinalChoise;

	public Action<bool> OnVisibilityChanged;

	public bool IsVisible => Visible;

	private void Awake()
	{
		list.Init();
		list.OnFinalChoise += HandleDone;
		list.OnSetAsDefaultClicked += HandleSetAsDefaultClicked;
		externalClick.enabled = false;
		externalClick.OnExternalClick += delegate
		{
			Visible = false;
		};
	}

	public void Open(vim.Marker marker, List<RefreshData> sheetsWrapped, RefreshData sheet2Select, Action<RefreshData> onFinalChoise)
	{
		this.marker = marker;
		OnFinalChoise = onFinalChoise;
		list.Refresh(sheetsWrapped, sheet2Select);
		// The marker decides whether the default-sheet button is shown and whether it can be
		// pressed.
		var (visible, interactable) = MarkersHelperShared.CanEditDefaultSheet(marker);
		list.RefreshSetAsDefaultButtonState(visible, interactable);
		Visible = true;
	}

	public void Hide()
	{
		Visible = false;
	}

	private bool Visible
	{
		get
		{
			return canvas.enabled;
		}
		// The external-click watcher runs only while the panel is visible, so outside clicks while
		// hidden do nothing.
		set
		{
			canvas.enabled = value;
			list.ToggleActive(value);
			externalClick.enabled = value;
			if (!value)
			{
				list.Clear();
			}
			this.OnVisibilityChanged?.Invoke(Visible);
		}
	}

	private void HandleDone(RefreshData sheet)
	{
		// The panel is hidden and the list cleared before the callback runs; the chosen item was
		// already passed in, so the callback still gets it.
		Visible = false;
		OnFinalChoise?.Invoke(sheet);
	}

	private void HandleSetAsDefaultClicked()
	{
		RefreshData selected = list.Selected;
		// The change is applied to the marker at once, then the rows are redrawn so the default
		// marker moves to the selected sheet.
		MarkersHelperShared.ChangeDefaultSheet(marker, selected.Sheet, applyImmediately: true);
		list.RefreshDefaultSheet(selected.Sheet.UUID);
	}
}
