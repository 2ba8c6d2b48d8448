/*
 * Toggles a linked Dropdown on click. Its opened flag and pressed style (state 1 open, 0 closed)
 * change only through the dropdown's OnDropdownOpened and OnDropdownClosed callbacks, so a close
 * by outside click also resets the button.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using ui6;

namespace AppProfiler
{
	public class DropdownButton : MonoBehaviour
	{
		private RectTransform rectTransform;

		public RectTransform RectTransform
		{
			get
			{
				if (rectTransform == null)
					rectTransform = transform as RectTransform;
				return rectTransform;
			}
		}

		[SerializeField] MultiStateButton6 clickArea;
		[SerializeField] Dropdown targetDropdown;
		/// <summary>
		/// When set, Open gives the dropdown this button's width and locks width fitting until the
		/// dropdown hides.
		/// </summary>
		[SerializeField] bool resizeDropdownByRectWidth;

		[SerializeField] bool changeButtonStyleOnOpen = true;

		public ButtonTypeEnum Type;

		bool opened;

		bool isInteractable;

		/// <summary>
		/// Open dropdown from same parent wtih offsets.
		/// </summary>
		public RectTransform DropdownAnchor;

		public Dropdown LinkedDropdown => targetDropdown;

		public event System.Action BeforeOpening;

		public bool interactable
		{
			get { return isInteractable; }
			set
			{
				clickArea.SetInteractable( value);

				isInteractable = value;
			}
		}

		private void Awake()
		{
			clickArea.OnClick.AddListener(OnClick_Handler);

			rectTransform = transform as RectTransform;
		}

		public void SetDropdown(Dropdown dropdown)
		{
			targetDropdown = dropdown;
		}

		void OnClick_Handler()
		{
			if (!opened)
				Open();
			else
				Close();
		}

		public void OnDropdownOpened()
		{
			opened = true;

			if (changeButtonStyleOnOpen)
				clickArea?.SetState(1);
		}

		public void OnDropdownClosed()
		{
			opened = false;

			if (changeButtonStyleOnOpen)
				clickArea?.SetState(0);
		}

		void Open()
		{
			if (resizeDropdownByRectWidth)
			{
				targetDropdown.SetWidth(rectTransform.rect.width);
				targetDropdown.SetBlockWidthRecalc(true);
			}

			// Listeners run after any width lock and before the dropdown opens and sizes itself.
			BeforeOpening?.Invoke();

			targetDropdown.OpenByDropdownButton(this);
		}

		void Close()
		{
			targetDropdown.Hide();
		}

		public enum ButtonTypeEnum { Square, Rectangle }

	}
}
