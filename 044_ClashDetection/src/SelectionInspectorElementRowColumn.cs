/*
 * One text cell in an inspector row, holding a label, a preferred layout width and a colour state,
 * where hover outranks selection when the text colour is picked. After new text is set, the next
 * Update measures the label and stores the result in Width.
 */
using UnityEngine;
using UnityEngine.UI;
using ui5;

public class SelectionInspectorElementRowColumn : MonoBehaviour
{
	[SerializeField] private Text label;
	[SerializeField] private LayoutElement layoutElement;
	[SerializeField] private ColorToggle5 colorToggle;
	SelectionInspectorElementHeaderColumn column;
	enum TextColorStates
	{
		Normal,
		Selected,
		Hover
	}

	[SerializeField] private ColorMultistate5 textColorstate;
	private bool isSelected = false;
	private bool isHover = false;

	public void SetText(string text)
	{
		label.text = text;
		recalcWidth = true;
	}

	public void SetWidth(float width)
	{
		layoutElement.preferredWidth = width;
	}

	private void Update()
	{
		if(recalcWidth)
		{
			recalcWidth = false;
			// This runs a frame after SetText and adds the label's left offset plus 2 extra units
			// to its preferred width.
			Width = label.preferredWidth + label.rectTransform.offsetMin.x + 2;
		}
	}

	private void Column_ChangeActiveStateHandler(bool isActive)
	{
		gameObject.SetActive(isActive);
	}

	private void Column_ChandeWidthHandler(float w)
	{
		SetWidth(w);
	}

	private bool recalcWidth = false;
	public float Width;

	public void SetSelected(bool value)
	{
		colorToggle.SetState(value);
		isSelected = value;
		
		RefreshTextColorState();
	}

	public void SetHover(bool value)
	{
		isHover = value;
		
		RefreshTextColorState();
	}

	private void RefreshTextColorState()
	{
		// Hover wins over selection; only when neither is set does the text use Normal.
		TextColorStates state = TextColorStates.Normal;

		if (isHover == true)
			state = TextColorStates.Hover;
		else if (isSelected == true)
			state = TextColorStates.Selected;

		textColorstate.State = (int)state;
	}
}
