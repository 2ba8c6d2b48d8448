/*
 * Main, leftmost cell of an inspector row, showing the entity name and type icon together with
 * focus and select controls. Its buttons and hit areas are wired once in Awake and re-raised as
 * plain events. Its height is set to HelperV5.UIElementHeight, keeping the width.
 */
using System;
using SelInspector;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class SelectionInspectorElementRowMainColumn : BaseView5
{
	public RectTransform rectTransform => thisContainer;
	public event Action ShowBtn_Click;
	public event Action SelectBtn_Click;
	public event Action OnClick;
	public event Action OnRightClick;
	public event Action OnDoubleClick;

	[SerializeField] private MultiStateButton6 FocusBtn;
	public Text NameLabel;
	public const float NAME_LEFT_OFFSET = 13f;
	[SerializeField] private LayoutElement nameLayoutElement;
	[SerializeField] private ButtonToggle5 selectToggleBtn;
	[SerializeField] private GameObject hierarchyArrowIcon;
	[SerializeField] private RightClickArea rightClickArea;
	[SerializeField] private MultiStateButton6 clickArea;
	[SerializeField] private ButtonStateController textMultistate;
	[SerializeField] private Image objectTypeIcon;
	[SerializeField] private DoubleClickButton doubleClickButton;
	
	public void Awake()
	{
		// The focus button goes through ShowBtn_ClickHandler to ShowBtn_Click, while the select
		// toggle's callback raises SelectBtn_Click.
		FocusBtn.OnClick.AddListener(ShowBtn_ClickHandler);
		selectToggleBtn.clickCallback += () => SelectBtn_Click?.Invoke();
		
		thisContainer = transform as RectTransform;
		clickArea.OnClick.AddListener(() => OnClick?.Invoke());
		rightClickArea.onRightClick += ()=> OnRightClick?.Invoke();
		
		var rect = rectTransform.sizeDelta;
		rectTransform.sizeDelta = new Vector2(rect.x, HelperV5.UIElementHeight);
		doubleClickButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
	}

	#region Data

	public void SetValue(string Name)
	{
		NameLabel.text = Name;
	}

	public void SetWidth(float w)
	{
		// Only the name's layout element is resized, not the whole cell.
		nameLayoutElement.preferredWidth = w;
	}

	#endregion
	
	#region Presentation

	private bool isSelected = false;
	public void SetSelected(bool value)
	{
		isSelected = value;
		selectToggleBtn.SetState(value);
		// The toggle and click area are kept in step; the click area uses state 1 for selected and
		// 0 otherwise.
		clickArea.SetState(value ? 1 : 0);
	}
	
	#endregion

	private void ShowBtn_ClickHandler()
	{
		ShowBtn_Click?.Invoke();
	}
	
	public void SetIsFocused(bool value)
	{
		// The focus button uses state 1 when focused and 0 otherwise.
		FocusBtn.SetState(value ? 1 : 0);
	}

	public void SetObjectIcon(Sprite spr)
	{
		objectTypeIcon.sprite = spr;
	}

	public ButtonStateController GetButtonStateController() => textMultistate;

}
