/*
 * Drives the button that opens a dropdown. Clicks are only reported through Clicked, while
 * SetExpanded, ShowSelectedText and ShowPlaceholderText change what is shown. Each of these three
 * raises ViewRefreshed so a style controller can redraw. IsOn mirrors the expanded flag, or it can
 * instead be bound to an external property through AttachTo.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ui7
{
	public class DropdownToggle7 : MonoBehaviour, IDropdown7Button
	{
		[SerializeField] protected Button button;
		[SerializeField] private RectTransform listPlacementArea;

		[Space]
		[SerializeField] private string defaultPlaceholderTextKey;
		[SerializeField] private Text text;
		[SerializeField] private Text placeholderText;

		[Space]
		[SerializeField] private InteractableBehaviour interactableBehaviour;

		public EventedProperty<bool> IsOn { get; } = new EventedProperty<bool>();

		/// Invokes when the Button is clicked.
		public event Action Clicked;

		public event Action<bool> ExpandedChanged;
		public event Action ViewRefreshed;

		public bool IsExpanded {get; private set;}
		public bool IsFilled {get; private set;}

		public RectTransform ToggleAreaRectTransform => button.transform as RectTransform;
		public RectTransform ListPlacementArea => listPlacementArea;
		public bool IsInteractable => interactableBehaviour.IsInteractable;

		public void SetInteractable (bool value) => interactableBehaviour.SetInteractable(value);

		private void Awake ()
		{
			button.onClick.AddListener(OnClick);
			// Starts collapsed without raising ExpandedChanged; ViewRefreshed is still raised.
			SetExpanded(false, true);
		}

		private void OnClick ()
		{
			Clicked?.Invoke();
		}

		public void SetExpanded (bool isExpanded, bool silent = false)
		{
			// IsOn is set before any event fires, so listeners see it already updated.
			IsOn.Value = isExpanded;
			IsExpanded = isExpanded;

			if (!silent)
				ExpandedChanged?.Invoke(isExpanded);

			ViewRefreshed?.Invoke();
		}

		public void ShowSelectedText (string value)
		{
			// Only one of the two text components is enabled at a time, and IsFilled tells which
			// one is showing.
			text.enabled = true;
			placeholderText.enabled = false;
			text.text = value;
			IsFilled = true;
			ViewRefreshed?.Invoke();
		}

		public void ShowPlaceholderText (string value = null)
		{
			text.enabled = false;
			placeholderText.enabled = true;

			// Null means the default: the localized default key, or an empty string when no key is
			// set. Any other value, even an empty string, is shown as given.
			if (value == null)
			{
				if (string.IsNullOrEmpty(defaultPlaceholderTextKey))
				{
					placeholderText.text = string.Empty;
				}
				else
				{
					placeholderText.text = defaultPlaceholderTextKey.LocalizeString();
				}
			}
			else
			{
				placeholderText.text = value;
			}

			IsFilled = false;

			ViewRefreshed?.Invoke();
		}

		public Button GetAreaForHotKey() => button;

		// IDropdown7Button API

		public void AttachTo (IEventedProperty<bool> property)
		{
			// Clicks toggle the external property, and changes to it drive IsOn; this binding
			// never touches IsExpanded or ExpandedChanged.
			Clicked += () => property.Toggle();
			property.SetHandlerAndCall(value => IsOn.Value = value);
		}
	}
}
