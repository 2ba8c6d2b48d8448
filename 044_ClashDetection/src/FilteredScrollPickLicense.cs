/*
 * Shows a drop-down list of licenses that can be filtered by name and from which one license is
 * picked. Refresh rebuilds the list models from a license list, sorts them by name and puts the
 * current selection back. Clicking an item selects it and closes the drop-down. The toggle button
 * can only be clicked while the list has items and the control is not force-disabled. A click
 * outside the open list also closes it.
 */
using System;
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using License = vim.UserInfo.License;

public sealed class FilteredScrollPickLicense : FilteredScroll<PickLicenseListBuilder, PickLicenseModel, PickLicenseView>
{
	private sealed class LicenseItemSearchRequest : SearchRequest5<PickLicenseModel>
	{
		/// <summary>
		/// An empty request lets every license through. Otherwise the wildcard pattern from the
		/// filter input must match the license name.
		/// </summary>
		public override Boolean MatchFilter(PickLicenseModel item)
		{
			if (StringRequest == String.Empty)
			{
				return true;
			}
			if (wildcardRegex.IsMatch(item.license.name))
			{
				return true;
			}
			return false;
		}

		public LicenseItemSearchRequest(SimpleFilterViewImpl5 view, Int32 orderId = 0)
			: base(view, orderId)
		{ }
	}

	[SerializeField]
	private TextButton5 toggleBtn;

	[SerializeField]
	private TextButton5 expandedButton;

	[SerializeField]
	private Text expandedAuthWarningMessage;

	[SerializeField]
	private Text authWarningMessage;

	[SerializeField]
	private GameObject container;

	/// <summary>
	/// This is the Canvas on the container, if there is one. When it exists, visibility is switched
	/// through Canvas.enabled and the GameObject stays active. When it is missing, the container
	/// GameObject itself is activated and deactivated.
	/// </summary>
	private Canvas valuesGroupElement;

	private RectTransform[] clickRects;

	/// <summary>
	/// The array is built on first read and then reused. Clicks inside the container or on the
	/// toggle button are not treated as outside clicks.
	/// </summary>
	private RectTransform[] ClickRects
	{
		get
		{
			if (clickRects == null)
			{
				clickRects = new RectTransform[2]
				{
					(RectTransform)container.transform,
					(RectTransform)((Component)toggleBtn).transform
				};
			}
			return clickRects;
		}
	}

	private Boolean _forceDisabled;

	/// <summary>
	/// Starts as true, so the toggle button stays disabled until Refresh receives at least one
	/// license.
	/// </summary>
	private Boolean _noSelectionChoise = true;

	public Action<PickLicenseModel> OnSelectedChanged;

	public Action<Boolean> OnVisiblityChanged;

	public PickLicenseModel selected { get; set; }

	private void Start()
	{
		valuesGroupElement = container.GetComponent<Canvas>();
		// With a Canvas present, the container must stay active so that the canvas alone controls
		// whether the list shows.
		if (valuesGroupElement != null)
		{
			container.SetActive(true);
		}
	}

	public override void Init()
	{
		toggleBtn.onClick.AddListener(ToggleVisible);
		expandedButton.onClick.AddListener(ToggleVisible);
		// The search request is connected before base.Init runs. CheckInteractable runs last so
		// the button state reflects the starting flags.
		ConnectRequest(new LicenseItemSearchRequest(filterInput));
		base.Init();
		CheckInteractable();
	}

	public Boolean IsVisible
	{
		get
		{
			if (!(valuesGroupElement != null))
			{
				return UIHelper.IsVisible(container.transform);
			}
			return UIHelper.IsVisible(valuesGroupElement);
		}
		set
		{
			// Setting the current value again does nothing, so listeners get no duplicate
			// visibility events.
			if (IsVisible == value)
			{
				return;
			}
			if (valuesGroupElement != null)
			{
				valuesGroupElement.enabled = value;
			}
			else
			{
				container.SetActive(value);
			}
			IsActive = value;
			OnVisiblityChanged?.Invoke(value);
			// Closing the list clears the filter text, so it opens unfiltered next time.
			if (!value)
			{
				filterInput.Clear();
			}
		}
	}

	private Boolean forceDisabled
	{
		get
		{
			return _forceDisabled;
		}
		set
		{
			_forceDisabled = value;
			CheckInteractable();
		}
	}

	private Boolean noSelectionChoise
	{
		get
		{
			return _noSelectionChoise;
		}
		set
		{
			_noSelectionChoise = value;
			CheckInteractable();
		}
	}

	private void CheckInteractable()
	{
		((Selectable)toggleBtn.button).interactable = Interactable;
	}

	/// <summary>
	/// True only when not force-disabled and the list has at least one item. Setting it only
	/// changes the force-disabled flag.
	/// </summary>
	public Boolean Interactable
	{
		get
		{
			if (!forceDisabled)
			{
				return !noSelectionChoise;
			}
			return false;
		}
		set
		{
			forceDisabled = !value;
		}
	}

	public void Clear()
	{
		Refresh(new List<License>());
	}

	public void Refresh(IList<License> licList)
	{
		// The old models are released before the list is cleared.
		items.ForEach(delegate(PickLicenseModel it)
		{
			it.Release();
		});
		items.Clear();
		for (Int32 i = 0; i < licList.Count; i++)
		{
			PickLicenseModel newitem = new PickLicenseModel(licList[i]);
			newitem.Click += delegate
			{
				HandleLicenceClick(newitem);
			};
			// Each new item gets its filtered state from the current filter, so an active search
			// stays applied after a refresh.
			newitem.isFiltered = !filter.PassFilter(newitem);
			items.Add(newitem);
		}
		items.Sort((PickLicenseModel x, PickLicenseModel y) => x.license.name.CompareTo(y.license.name));
		// Selection is matched again by license id. If the id is no longer in the list, Find
		// returns null, the selection clears and OnSelectedChanged fires with null.
		if (selected != null)
		{
			Select(selected.license, silent: false);
		}
		listBuilder.SetDirty();
		noSelectionChoise = items.Count == 0;
	}

	public void Select(License lic, Boolean silent = false)
	{
		PickLicenseModel licmodel = items.Find((PickLicenseModel m) => m.license.id == lic.id);
		Select(licmodel, silent);
	}

	/// <summary>
	/// The event fires only when not silent and the id changed or the selection ended up null. For
	/// example, reselecting id 7 while id 7 is selected does not fire. The labels and warnings are
	/// still refreshed.
	/// </summary>
	private void Select(PickLicenseModel licmodel, Boolean silent)
	{
		Int32 previousId = -1;
		if (selected != null)
		{
			previousId = selected.license.id;
			selected.ToggleSelected(false);
		}
		selected = licmodel;
		selected?.ToggleSelected(true);
		toggleBtn.text = ((selected != null) ? selected.license.name : string.Empty);
		expandedButton.text = ((selected != null) ? selected.license.name : string.Empty);
		((Component)expandedAuthWarningMessage).gameObject.SetActive(selected?.license.isValidAuth == false);
		((Component)authWarningMessage).gameObject.SetActive(selected?.license.isValidAuth == false);
		if (!silent && (selected == null || selected.license.id != previousId))
		{
			OnSelectedChanged?.Invoke(selected);
		}
	}

	private void ToggleVisible()
	{
		IsVisible = !IsVisible;
	}

	private void HandleLicenceClick(PickLicenseModel model)
	{
		Select(model.license);
		IsVisible = false;
	}

	private void LateUpdate()
	{
		// Closes the open list when the toggle button is visible and a click lands outside both
		// ClickRects.
		if (UIHelper.IsVisible(toggleBtn.button) && IsVisible && UnityHelpersShared.CheckExternalClick(ClickRects))
		{
			IsVisible = false;
		}
	}
}
