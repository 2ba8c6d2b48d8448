/*
 * A two-state switch built from separate clickers and views: the view for the current state is
 * enabled and the other is disabled. Clicks on either clicker are only forwarded through
 * clickCallback. The state changes only through SetState and the members built on it, which then
 * raise CurrentStateChanged with 1 for on and 0 for off.
 */
namespace ui.common
{
	using System;
	using iGUI;
	using UnityEngine;

	[RequireComponent(typeof(iGUIElement))]
	public class ToggleButton2 : MonoBehaviour
	{
		[SerializeField]
		private iGUIElement container;
		[SerializeField]
		private Element clickerOn;
		[SerializeField]
		private Element clickerOff;
		[SerializeField]
		private iGUIElement viewOn;
		[SerializeField]
		private iGUIElement viewOff;
		[SerializeField]
		private bool _state = false;

		public event Action clickCallback;
		public event Action<int> CurrentStateChanged;

		private void Awake()
		{
			if (container == null)
			{
				container = GetComponent<iGUIElement>();
			}

			clickerOn.clickCallback += OnClick;

			// When one element serves as both clickers it is subscribed once, so each click is
			// forwarded once.
			if (clickerOn != clickerOff)
			{
				clickerOff.clickCallback += OnClick;
			}
		}

		private void OnClick()
		{
			clickCallback?.Invoke();
		}

		/// <summary>
		/// Keeps the two views in line with the serialized state when it is edited in the
		/// inspector.
		/// </summary>
		private void OnValidate()
		{
			viewOn.setEnabled(_state);
			viewOff.setEnabled(!_state);
		}

		public void SetEnabled(bool enab)
		{
			container.setEnabled(enab);
		}

		public bool IsEnabled()
		{
			return container.enabled;
		}

		public void Toggle()
		{
			SetState(!_state);
		}

		public void SetState(bool on)
		{
			if (_state != on)
			{
				_state = on;

				viewOn.setEnabled(on);
				viewOff.setEnabled(!on);

				CurrentStateChanged?.Invoke(CurrentState);
			}
		}

		public int CurrentState
		{
			set
			{
				// Only 1 means on; any other value, such as 2, switches off.
				SetState(value == 1);
			}
			get
			{
				int newState = _state ? 1 : 0;

				return newState;
			}
		}

		public void On()
		{
			SetState(true);
		}

		public void Off()
		{
			SetState(false);
		}

		public bool IsOn
		{
			get { return _state; }
		}

		public bool IsOff
		{
			get { return !_state; }
		}

		public void SetIntercactable(bool interactable)
		{
			clickerOn.Interactable = interactable;
			clickerOff.Interactable = interactable;
		}

		public void FireOnClick()
		{
			OnClick();
		}

		public bool Visible
		{
			get
			{
				return clickerOn.Visible || clickerOff.Visible;
			}
		}

		public bool Interactable
		{
			get
			{
				return clickerOn.Active || clickerOff.Active;
			}
		}
	}
}
