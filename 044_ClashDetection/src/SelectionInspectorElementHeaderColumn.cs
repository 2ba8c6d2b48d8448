/*
 * Header cell of one column in the inspector table. Its width is clamped to the layout minimum.
 * Its label switches between one line (category and name concatenated) and two stacked texts,
 * depending on whether the one-line form fits in the width left after the text offset and the
 * arrow icon. It also reports whether a screen-space mouse position lies within its horizontal
 * span, and it re-raises clicks.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorElementHeaderColumn : ui6.BaseView5
{
	public RectTransform rectTransform => thisContainer;
	public RectTransform rightBorderRT;
	[SerializeField] private Button clickArea;
	public event Action OnClick;

	public bool MainColumn = false;
	[SerializeField] private LayoutElement layoutElement;
	[SerializeField] private Text textCategory;
	[SerializeField] private Text textName;
	[SerializeField] private RectTransform textAreaRT;
	[SerializeField] int arrowSize;
	private const float textLeftOffset = 12f;
	private const float arrowIconWidth = 16f;
	[SerializeField] private Text textOneLine;
	private float oneLineSize = 0;
	private ralveto.db.AttribBase attrib;
	
	public float Width 
	{ 
		get => layoutElement.preferredWidth;
		set
		{
			// Values below the layout's minimum width are raised to it, and the text area is refit
			// after every change.
			float transfValue = Mathf.Max(layoutElement.minWidth, value);
			layoutElement.preferredWidth = transfValue;
			RefreshTextAreaWidth();
		}
	}

	private void Awake()
	{
		thisContainer = transform as RectTransform;
		clickArea.onClick.AddListener(() => OnClick?.Invoke());
	}
	
	public void SetLabel(string categoryName, string value)
	{
		textCategory.text = categoryName;
		textName.text = value;
		textOneLine.text = categoryName + value;
		
		// The one-line width must be measured first, because RefreshTextAreaWidth compares against
		// it.
		CalculateOneLineSize();
		RefreshTextAreaWidth();
	}
	
	public bool IsConsumeMouseByDrag(Vector2 mouse)
	{
		// Only the horizontal span is tested: the transform's screen position is treated as the
		// centre, and half of the size converted by AdoptUIToScreen is taken on each side.
		var mainCameraScreenPosition = RectTransformUtility.WorldToScreenPoint(UnityHelpersShared.UICamera,rectTransform.position);
		var rect =  UnityHelpersShared.AdoptUIToScreen(new Vector2(rectTransform.rect.width, rectTransform.rect.height));

		var lx = mainCameraScreenPosition.x - rect.x/2;
		var rx = mainCameraScreenPosition.x + rect.x/2;
		
		if(lx <= mouse.x && rx >= mouse.x)
			return true;

		return false;
	}

	private void RefreshTextAreaWidth()
	{
		// Example: Width 100 leaves 100 − 12 − 16 = 72, so a one-line label of 80 falls back to
		// two lines. Preferred widths of 90 and 50 then give 90, and because 90 + 28 > 100 it is
		// trimmed to 72.
		bool canShowOneSizeName = Width - textLeftOffset - arrowIconWidth >= oneLineSize;

		if (canShowOneSizeName == true)
		{
			textCategory.gameObject.SetActive(false);
			textName.gameObject.SetActive(false);
			textOneLine.gameObject.SetActive(true);
		}
		else 
		{
			textCategory.gameObject.SetActive(true);
			textName.gameObject.SetActive(true);
			textOneLine.gameObject.SetActive(false);
		}

		float transfValue;

		if(canShowOneSizeName == true)
			transfValue = oneLineSize;
		else 
		{
			transfValue = Mathf.Max(textName.GetPreferredWidth(), textCategory.GetPreferredWidth());
			
			if(transfValue + arrowIconWidth + textLeftOffset > Width)
				transfValue = Width - arrowIconWidth - textLeftOffset;
		}

		textAreaRT.sizeDelta = new Vector2(transfValue, textAreaRT.sizeDelta.y);
	}

	private void CalculateOneLineSize()
	{
		oneLineSize = textOneLine.GetPreferredWidth();
	}
}
