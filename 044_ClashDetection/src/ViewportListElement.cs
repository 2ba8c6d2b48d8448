/*
 * A viewport list row with a name, a scale caption and a selection toggle. It has two click areas
 * that raise OnClick and OnToggleClick. Setting the name sizes the scale caption to the width left
 * over.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class ViewportListElement : BaseView5
{
	private const int leftAndRightOffsets = 53;

	private const int minScaleCaptionWidth = 83;

	[SerializeField]
	private Button clickArea;

	[SerializeField]
	private Text NameCaption;

	[SerializeField]
	private Text ScaleCaption;

	[SerializeField]
	private Button toggleClickArea;

	[SerializeField]
	private Toggle5 toggle;

	public event Action OnClick;

	public event Action OnToggleClick;

	private void Awake()
	{
		clickArea.onClick.AddListener(delegate
		{
			this.OnClick?.Invoke();
		});
		toggleClickArea.onClick.AddListener(delegate
		{
			this.OnToggleClick?.Invoke();
		});
	}

	public void SetName(string name)
	{
		NameCaption.text = name;
		RefreshLayout();
	}

	public void SetScaleCaption(string scale)
	{
		// The caption width depends only on the name, so changing the scale text does not rerun
		// the layout.
		ScaleCaption.text = scale;
	}

	private void RefreshLayout()
	{
		// For example, a row 300 wide with a name needing 200 leaves 300−53−200 = 47. That is
		// raised to the 83 minimum.
		float num = thisContainer.rect.width - 53f;
		float preferredWidth = NameCaption.GetPreferredWidth(null);
		float num2 = num - preferredWidth;
		if (num2 < 83f)
		{
			num2 = 83f;
		}
		ScaleCaption.rectTransform.sizeDelta = new Vector2(num2, ScaleCaption.rectTransform.sizeDelta.y);
	}

	public void SetIsSelected(bool value)
	{
		toggle.SetState(value);
	}
}
