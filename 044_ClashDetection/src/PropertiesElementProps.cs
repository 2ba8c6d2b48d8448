/*
 * Pooled Unity view for one property row. Awake wires the click, toggle, right-click, value-click
 * and edit-button areas to plain events. Its setters show the name, value, favorite icon, edit
 * button and background highlights chosen by a presenter. The text style is one of four multistate
 * indices combining two flags: whether the row is selected and whether its value is clickable. The
 * style is recomputed when either flag changes. PartBeforeValue gives the horizontal offset where
 * the value text begins, and BeforeRelease resets the edit toggle before the row is reused.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;

public class PropertiesElementProps : BaseView5
{
	public const int IconsLayoutMinWidth = 32;

	public HorizontalLayoutGroup IconsLayout;

	public Text Name;

	public Text Value;

	[SerializeField]
	private Button clickArea;

	[SerializeField]
	private Button toggleClickArea;

	[SerializeField]
	private Image background;

	[SerializeField]
	private Image backgroundName;

	[SerializeField]
	private Image backgroundValue;

	[SerializeField]
	private ButtonToggle5 toggleButton;

	[SerializeField]
	private RightClickArea rightClickArea;

	[SerializeField]
	private RightClickArea valueRightClickArea;

	[SerializeField]
	private MultiStateButton6 multistateStyle;

	[SerializeField]
	private Button valueClickArea;

	[SerializeField]
	private ToggleButton6 editButton;

	public RectTransform ValueRt;

	[SerializeField]
	private Color finderColor;

	[SerializeField]
	private Color selectedColor;

	[SerializeField]
	private GameObject isFavoriteIcon;

	[Header("For calculating width")]
	[SerializeField]
	private LayoutElement ToggleLayout;

	[SerializeField]
	private LayoutElement PropNameLayout;

	[SerializeField]
	private HorizontalLayoutGroup horizontalLayoutGroup;

	private const float ValueTextLeftOffset = 12f;

	private bool isSelected;

	private bool hasUrlInValue;

	private RectTransform editButtonRT;

	/// <summary>
	/// Example: a toggle min width of 32, a name min width of 120 and a left padding of 8 give 2 +
	/// 32 + 120 + 8 + 12 = 174. The trailing 12 equals ValueTextLeftOffset.
	/// </summary>
	public float PartBeforeValue => 2f + ToggleLayout.minWidth + PropNameLayout.minWidth + (float)(int)horizontalLayoutGroup.padding.left + 12f;

	public event Action OnClick;

	public event Action OnToggleClick;

	public event Action OnRightClick;

	public event Action OnValueClicked;

	public event Action OnValueRightClicked;

	public event Action<RectTransform> OnEditButtonClicked;

	private void Awake()
	{
		thisContainer = base.transform as RectTransform;
		editButtonRT = editButton.transform as RectTransform;
		clickArea.onClick.AddListener(OnClickHandler);
		toggleClickArea.onClick.AddListener(OnToggleClickHandler);
		rightClickArea.onRightClick += delegate
		{
			this.OnRightClick?.Invoke();
		};
		valueRightClickArea.onRightClick += delegate
		{
			this.OnValueRightClicked?.Invoke();
		};
		valueClickArea.onClick.AddListener(delegate
		{
			this.OnValueClicked?.Invoke();
		});
		editButton.OnClick.AddListener(delegate
		{
			// Listeners receive the edit button's RectTransform along with the click.
			this.OnEditButtonClicked?.Invoke(editButtonRT);
		});
	}

	public void SetCanEdit(bool value)
	{
		editButton.gameObject.SetActive(value);
	}

	public void SetEditButtonToggleState(bool value)
	{
		editButton.SetState(value);
	}

	private void OnToggleClickHandler()
	{
		this.OnToggleClick?.Invoke();
	}

	private void OnClickHandler()
	{
		this.OnClick?.Invoke();
	}

	public void SetName(string name)
	{
		Name.text = name;
	}

	public void SetValue(string value)
	{
		Value.text = value;
	}

	public void SetHeight(float height)
	{
		Vector2 sizeDelta = thisContainer.sizeDelta;
		sizeDelta.y = height;
		thisContainer.sizeDelta = sizeDelta;
	}

	public void SetIsSelected(bool value)
	{
		toggleButton.SetState(value);
		// The selection flag is stored before the style refresh, which reads it.
		isSelected = value;
		RefreshTextMultistate();
	}

	private void RefreshTextMultistate()
	{
		// Index 0 is unselected plain, 1 is unselected with a clickable value, 2 is selected
		// plain, and 3 is selected with a clickable value.
		multistateStyle.SetState(isSelected ? (hasUrlInValue ? 3 : 2) : (hasUrlInValue ? 1 : 0));
	}

	public void SetNameState(PropertiesPropertyPresenter.FindSelectState state)
	{
		SetNameBackgroundColor(GetStateColor(state));
	}

	public void SetValueState(PropertiesPropertyPresenter.FindSelectState state)
	{
		SetValueBackgroundColor(GetStateColor(state));
	}

	private Color GetStateColor(PropertiesPropertyPresenter.FindSelectState state)
	{
		// Any state other than FINDED or SELECTED yields fully transparent, clearing the
		// highlight.
		Color result = new Color(0f, 0f, 0f, 0f);
		switch (state)
		{
		case PropertiesPropertyPresenter.FindSelectState.FINDED:
			result = finderColor;
			break;
		case PropertiesPropertyPresenter.FindSelectState.SELECTED:
			result = selectedColor;
			break;
		}
		return result;
	}

	private void SetNameBackgroundColor(Color color)
	{
		backgroundName.color = color;
	}

	private void SetValueBackgroundColor(Color color)
	{
		backgroundValue.color = color;
	}

	public void SetIsFavorite(bool value)
	{
		isFavoriteIcon.SetActive(value);
	}

	public void SetValueIsClicked(bool value)
	{
		// The same flag shows the value click area and moves the text to style index 1 or 3.
		hasUrlInValue = value;
		valueClickArea.gameObject.SetActive(value);
		RefreshTextMultistate();
	}

	public override void BeforeRelease()
	{
		base.BeforeRelease();
		// Clears the edit toggle so a reused row does not start in the pressed state.
		editButton.SetState(false);
	}
}
