/*
 * Header toggle for a clash group. It shows an up or a down arrow for the open state and the clash
 * count, and recolours its arrows, counter and icon in the group's colour. Both the main click
 * area and the icon raise the same OnClicked event.
 */
using info;
using ui.groups_list;
using ui;
using ui6;
using System;
using ui6.styles;
using UnityEngine;
using UnityEngine.UI;

public class ToggleClashGroup6 : MonoBehaviour
{
	[SerializeField]
	private Button clickArea;

	[SerializeField]
	private Button iconClickArea;

	[SerializeField]
	private Image clashGroupIcon;

	[SerializeField]
	private Image arrowUp;

	[SerializeField]
	private Text countLbl;

	[SerializeField]
	private Image arrowDown;

	[SerializeField]
	private DynamicSelectableStyleController6 arrowsStyleController;

	[SerializeField]
	private DynamicSelectableStyleController6 iconStyleController;

	public event System.Action OnClicked;

	public bool IsVisible
	{
		set
		{
			base.gameObject.SetActive(value);
		}
	}

	private void Awake()
	{
		clickArea.onClick.AddListener(() =>
		{
			this.OnClicked?.Invoke();
		});
		iconClickArea.onClick.AddListener(() =>
		{
			this.OnClicked?.Invoke();
		});
	}

	/// <summary>
	/// Example: opened = true with 5 clashes shows only the up arrow and the text "5".
	/// </summary>
	public void SetState(bool opened, Color color, int clashes)
	{
		arrowUp.gameObject.SetActive(opened);
		arrowDown.gameObject.SetActive(!opened);
		countLbl.text = clashes.ToString();
		RefreshStyle(arrowsStyleController, color);
		RefreshStyle(iconStyleController, color);
	}

	/// <summary>
	/// The styles are cleared first, so repeated SetState calls replace the colour presets and do
	/// not stack them. Each element gets the group colour plus the fixed selected and passive
	/// colours.
	/// </summary>
	private void RefreshStyle(DynamicSelectableStyleController6 styleController, Color color)
	{
		styleController.ClearStyles();
		styleController.AddColorStyle(new ColorStyle6(arrowUp, new ColorStyle6.Preset(color, selectedColor, passiveColor)));
		styleController.AddColorStyle(new ColorStyle6(arrowDown, new ColorStyle6.Preset(color, selectedColor, passiveColor)));
		styleController.AddColorStyle(new ColorStyle6(countLbl, new ColorStyle6.Preset(color, selectedColor, passiveColor)));
		styleController.AddColorStyle(new ColorStyle6(clashGroupIcon, new ColorStyle6.Preset(color, selectedColor, passiveColor)), true);
	}

	/// <summary>
	/// These are shared by every instance and go into every preset built by RefreshStyle.
	/// </summary>
	private static Color selectedColor = new Color(0.1137255f, 0.4352941f, 0.9294118f);

	private static Color passiveColor = new Color(0.8117647f, 0.8117647f, 0.8117647f);
}
