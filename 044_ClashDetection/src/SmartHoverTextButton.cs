/*
 * Provides a button row for hover action lists. It relays the Unity Button's click as OnClick,
 * passes pointer enter, exit and move to a HoverImpl that raises the hover events and is ticked
 * every frame, and paints a background colour for the selected state. When controlLayoutHeight is
 * set, the layout's minimum and preferred heights are pinned to HelperV5.UIElementHeight at Start
 * and on every SetActive call.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using ui6;
using aux;
using UnityEngine.EventSystems;

public class SmartHoverTextButton : MonoBehaviour, IHoverable, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
{
	[SerializeField] private bool controlLayoutHeight = true;
	[SerializeField] private LayoutElement layout;
	[SerializeField] private Button button;
	[SerializeField] private Image selectionBg;
	[SerializeField] private Color selectionColor;
	[SerializeField] private ZText label;

	readonly HoverImpl hoverImpl = new HoverImpl();
	/// <summary>
	/// White with zero alpha, so the background is fully transparent when not selected.
	/// </summary>
	readonly Color normalBgColor = UnityHelpersShared.WithAlpha(Color.white, 0f);

	public event Action OnClick;
	/// <summary>
	/// Subscribers attach directly to hoverImpl through its IHoverable interface, so hover state
	/// and events live there.
	/// </summary>
	public event Action OnBeginHover
	{
		add => ((IHoverable)hoverImpl).OnBeginHover += value;
		remove => ((IHoverable)hoverImpl).OnBeginHover -= value;
	}
	public event Action OnEndHover
	{
		add => ((IHoverable)hoverImpl).OnEndHover += value;
		remove => ((IHoverable)hoverImpl).OnEndHover -= value;
	}

	public bool IsVisible => gameObject.activeSelf;
	/// <summary>
	/// Requires both the object's own active flag and the button's interactable flag.
	/// </summary>
	public bool IsActive => IsVisible && button.interactable;
	public string Caption => label.text;
	public Text Label => label;
	/// <summary>
	/// The float preferred height is truncated, e.g. 31.7 becomes 31.
	/// </summary>
	public int Height => (int)layout.preferredHeight;

	private void Start()
	{
		TryRefreshHeight();
		// The listener is added in Start, so clicks raise OnClick only after Start has run.
		button.onClick.AddListener(Button_OnClick);
	}

	private void Update()
	{
		hoverImpl.Update();
	}

	public void SetActive(bool active)
	{
		// The height is refreshed on every call, including when deactivating.
		TryRefreshHeight();
		gameObject.SetActive(active);
	}

	public void SetCaption(string caption)
	{
		label.text = caption;
	}

	public void SetInteractable(bool value)
	{
		button.interactable = value;
	}

	public void SetSelected(bool isSelected)
	{
		selectionBg.color = isSelected ? selectionColor : normalBgColor;
	}

	#region Hover
	void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
	{
		hoverImpl.OnPointerEnter(eventData);
	}

	void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
	{
		hoverImpl.OnPointerExit(eventData);
	}

	void IPointerMoveHandler.OnPointerMove(PointerEventData eventData)
	{
		hoverImpl.OnPointerMove(eventData);
	}
	#endregion Hover

	private void Button_OnClick()
	{
		OnClick?.Invoke();
	}

	void TryRefreshHeight()
	{
		if(controlLayoutHeight)
		{
			// Height should be refreshed when button is activated (or maybe when it is needed - SmartHoverManager.Show()) to avoid invisible buttons taking space
			layout.minHeight = layout.preferredHeight = HelperV5.UIElementHeight;
		}
	}
}
