/*
 * Pooled Unity view for a category row. It raises click, toggle and pre-context-menu events from
 * its controls. It displays the name, the open/closed arrows, the selection state and the
 * custom-category sign set by its presenter. The context-menu button appears only when the row is
 * a user category and custom-property management is allowed. Awake sizes the row from the favorite
 * flag and starts a width observer ticked in Update, so the name's minimum width is recalculated
 * when the container width changes or the name is set.
 */
using AppProfiler;
using aux;
using Properties;
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

public class PropertiesElementCategory : BaseView5
{
	[SerializeField]
	private Text categoryName;

	[SerializeField]
	private LayoutElement categoryNameLayout;

	[SerializeField]
	private Button clickArea;

	[SerializeField]
	private MultiStateButton6 selectionStates;

	[SerializeField]
	private DropdownButton contextMenuDropDown;

	[SerializeField]
	private GameObject customCategorySign;

	[SerializeField]
	private LayoutElement customCategorySignLayout;

	[SerializeField]
	private GameObject desktopArrowDown;

	[SerializeField]
	private GameObject desktopArrowUp;

	[SerializeField]
	private bool isFavorite;

	private bool isUserCategory;

	private bool isUserPropContextMenuBtnVisible;

	/// <summary>
	/// Width reserved for the custom-category sign, subtracted from the name's space when the row
	/// is narrow.
	/// </summary>
	private float minCustomSignWidth = 35f;

	/// <summary>
	/// Width of the row's fixed elements, subtracted from the container width to get the space
	/// shared by the name and the sign.
	/// </summary>
	private float staticElementsWidth = 147f;

	private WidthChangeObserver widthObs;

	public event Action OnToggleClicked;

	public event Action OnClick;

	public event Action BeforeOpenUserCatContextMenu;

	private void Awake()
	{
		if (customCategorySignLayout != null)
		{
			// Tablet layouts use a taller sign.
			customCategorySignLayout.preferredHeight = (RuntimePropertiesShared.IsTablet.Value ? 20 : 18);
			customCategorySignLayout.minWidth = minCustomSignWidth;
		}
		thisContainer = base.transform as RectTransform;
		UpdateHeight();
		selectionStates.OnClick.AddListener(delegate
		{
			this.OnToggleClicked?.Invoke();
		});
		clickArea.onClick.AddListener(delegate
		{
			this.OnClick?.Invoke();
		});
		// Ties context-menu visibility to the favorite-attribute setting; the handler only
		// re-evaluates the button's visibility.
		TypeHelperShared.SetHandlerAndCall(RuntimeProperties.Instance.IsManageFavoriteAttribOperationEnabled, IsManageFavoriteAttribOperationEnabled_OnChanged);
		if (contextMenuDropDown != null)
		{
			contextMenuDropDown.BeforeOpening += delegate
			{
				this.BeforeOpenUserCatContextMenu?.Invoke();
			};
		}
		CalculateCategoryNameWidth();
		widthObs = new WidthChangeObserver(thisContainer);
		widthObs.OnChanged += CalculateCategoryNameWidth;
	}

	private void IsManageFavoriteAttribOperationEnabled_OnChanged(bool value)
	{
		RefreshUserCatContextMenuBtnVisibility();
	}

	public void ApplyContextDropdown(AppProfiler.Dropdown dropdown)
	{
		contextMenuDropDown?.SetDropdown(dropdown);
	}

	private void UpdateHeight()
	{
		Vector2 sizeDelta = thisContainer.sizeDelta;
		sizeDelta.y = (isFavorite ? PropertiesFacade.FAVORITE_CAT_HEIGHT : PropertiesFacade.PROP_HEIGHT);
		thisContainer.sizeDelta = sizeDelta;
	}

	public void SetIsUserCategory(bool value)
	{
		isUserCategory = value;
		if (customCategorySign != null)
		{
			customCategorySign.SetActive(value);
		}
		RefreshUserCatContextMenuBtnVisibility();
	}

	public void SetIsCustomPropsContextMenuBtnVisible(bool value)
	{
		isUserPropContextMenuBtnVisible = value;
		RefreshUserCatContextMenuBtnVisibility();
	}

	private void RefreshUserCatContextMenuBtnVisibility()
	{
		if (contextMenuDropDown != null)
		{
			// Both flags must be true, so either setter alone can hide the button.
			bool active = isUserPropContextMenuBtnVisible && isUserCategory;
			contextMenuDropDown.gameObject.SetActive(active);
		}
	}

	public void SetName(string name)
	{
		categoryName.text = name;
		CalculateCategoryNameWidth();
	}

	/// <summary>
	/// Always reports the property row height, even for a favorite row whose actual height
	/// UpdateHeight sets from FAVORITE_CAT_HEIGHT.
	/// </summary>
	public float GetHeight()
	{
		return PropertiesFacade.PROP_HEIGHT;
	}

	public void SetSelectedState(SelectionState state)
	{
		// The SelectionState value is used directly as the button's state index.
		int stateIndex = (int)state;
		selectionStates.SetState(stateIndex);
	}

	public void SetIsOpen(bool value)
	{
		desktopArrowDown.SetActive(!value);
		desktopArrowUp.SetActive(value);
	}

	private void CalculateCategoryNameWidth()
	{
		// Only rows that have the custom sign layout need the name width limited.
		if (customCategorySignLayout != null)
		{
			Text text = categoryName;
			Vector2 generationSettingsSizeDelta = new Vector2(0f, 30f);
			float preferredWidth = UIHelperShared.GetPreferredWidth(text, ref generationSettingsSizeDelta);
			// Example: a 400-wide container leaves 253. A name preferring 150 fits beside the 35
			// sign because 253 > 185, so its minimum is 150. A name preferring 240 does not fit,
			// so its minimum is capped at 253 - 35 = 218.
			float flexibleWidth = thisContainer.rect.width - staticElementsWidth;
			if (flexibleWidth > preferredWidth + minCustomSignWidth)
			{
				categoryNameLayout.minWidth = preferredWidth;
			}
			else
			{
				categoryNameLayout.minWidth = flexibleWidth - minCustomSignWidth;
			}
		}
	}

	private void Update()
	{
		// Polls for container width changes each frame; CalculateCategoryNameWidth runs through
		// the observer's OnChanged.
		widthObs.Tick();
	}
}
