/*
 * Renders a selectable dropdown row with a label, a hotkey label and a button, and raises OnClick
 * when the button is pressed. SetHeight sizes the row through its rect and, when one is present,
 * through its layout element.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
	public class SimpleSelectableDropdownListElement7 : SelectedDropdownListElement7Base, ui6.IClickable
	{
		public event Action OnClick;

		[SerializeField] private ZText label;
		[SerializeField] private Text hotkeyLabel;
		[SerializeField] private Button button;
		[SerializeField] private LayoutElement containerLayoutElement;
		[SerializeField] private InteractableBehaviour interactableBehaviour;

		public ZText Label => label;
		public bool IsInteractable => interactableBehaviour.IsInteractable;

		public void SetInteractable (bool value) => interactableBehaviour.SetInteractable(value);

		protected override void Awake ()
		{
			TypeHelperShared.LogTask("REV-25033");
			base.Awake();
			// Subscribes only after the base Awake has run.
			button.onClick.AddListener(OnClickHandler);
		}

		private void OnClickHandler ()
		{
			OnClick?.Invoke();
		}

		public void Refresh (string labelText)
		{
			label.text = labelText;
		}

		public void RefreshHotkeyLabel (string text)
		{
			TypeHelperShared.LogTask("REV-25033");
			hotkeyLabel.text = text;
		}

		public void SetHeight (float height)
		{
			TypeHelperShared.LogTask("REV-25033");
			// Only the height changes; the width keeps its current sizeDelta.
			Vector2 size = thisContainer.sizeDelta;
			size.y = height;
			thisContainer.sizeDelta = size;

			// The layout element is optional. When it is set, its minimum and preferred heights
			// match so a layout group keeps the row at this height.
			if (containerLayoutElement != null)
			{
				containerLayoutElement.minHeight = height;
				containerLayoutElement.preferredHeight = height;
			}
		}
	}
}
