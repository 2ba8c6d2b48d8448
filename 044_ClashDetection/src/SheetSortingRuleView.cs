/*
 * View for one sorting rule row. It shows the parameter name with an ascending or descending label
 * and forwards its remove and toggle buttons as events. It draws a drop line above or below the
 * row and answers pointer hit tests for the drag handle, the whole row and the drop side.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class SheetSortingRuleView : MonoBehaviour
{
	[SerializeField]
	RectTransform rectTransform;
	public RectTransform RectTransform
	{
		get
		{
			return rectTransform;
		}
	}
	[SerializeField]
	RectTransform dragAndDropArea;
	[SerializeField]
	Text nameCaption;

	[SerializeField]
	Button buttonRemove;

	[SerializeField]
	Button toggleAscending;
	[SerializeField]
	Text AscendingText;

	[SerializeField]
	GameObject topDropLine;
	[SerializeField]
	GameObject bottomDropLine;

	public event Action OnRemoveClicked;
	public event Action OnToggleAscendingClicked;

	void Awake()
	{
		// Clicks with no subscriber are ignored because of the null checks.
		buttonRemove.onClick.AddListener(() =>
		{
			if (OnRemoveClicked != null)
			{
				OnRemoveClicked();
			}
		});

		toggleAscending.onClick.AddListener(() =>
		{
			if (OnToggleAscendingClicked != null)
			{
				OnToggleAscendingClicked();
			}
		});
	}

	public void SetPosition(float x, float y)
	{
		// y is a downward offset and is negated for the anchored position, so y 66 places the row
		// at -66.
		rectTransform.anchoredPosition = new Vector2(x, -y);
	}

	public void Refresh(Gallery2DSortingCondition rule)
	{
		nameCaption.text = rule.parameter;
		AscendingText.text = rule.accending ? UserText.AscendingSort : UserText.DescendingSort;
	}

	public void RefreshDropLine(eDropPosition pos)
	{
		// None hides both lines, while Top or Bot shows only its own line.
		bottomDropLine.SetActive(pos == eDropPosition.Bot);
		topDropLine.SetActive(pos == eDropPosition.Top);
	}

	public bool IsDragStartHandled(Vector2 mouse)
	{
		return UnityHelpersShared.RectangleContainsUIPoint(dragAndDropArea, mouse);
	}

	public bool IsDragHandled(Vector2 mouse)
	{
		// Drop targets use the whole row, while drag start uses only the handle area.
		return UnityHelpersShared.RectangleContainsUIPoint(rectTransform, mouse);
	}

	public bool IsMouseYHigher(Vector2 mouse)
	{
		// Compares the pointer, converted from UI to screen coordinates, with the rect's world
		// pivot y minus half its height.
		float myYTop = rectTransform.position.y - rectTransform.rect.height / 2;
		mouse = UnityHelpersShared.AdoptUIToScreen(mouse);
		return mouse.y > myYTop;
	}

	public enum eDropPosition
	{
		Top,
		Bot,
		None
	}
}
