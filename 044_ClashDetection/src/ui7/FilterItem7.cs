/*
 * Shows one filter entry with a title, a value caption and an optional delete button, and reports
 * clicks on the entry and on delete through its two events. The expanded state is pushed into an
 * ExpandableBehaviour for other components to react to.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui7
{
	public class FilterItem7 : MonoBehaviour
	{
		/// <summary>
		/// Right padding of the value layout: wider when the delete button is hidden, narrower when
		/// the button sits beside the value.
		/// </summary>
		private const int valueNoButtonRightOffset = 8;
		private const int valueHasButtonRightOffset = 4;

		[SerializeField] private RectTransform rectTransform;
		[SerializeField] private Text title;
		[SerializeField] private HorizontalLayoutGroup valueLayoutGroup;
		[SerializeField] private Text valueCaption;
		[SerializeField] private Button clickArea;
		[SerializeField] private Button deleteButton;
		[SerializeField] private ExpandableBehaviour expandableBehaviour;

		public RectTransform RectTransform => rectTransform;

		public bool IsActivated {get; private set;}

		public event Action OnDeleteClicked;
		public event Action OnClicked;

		private void Awake ()
		{
			clickArea.onClick.AddListener(() => OnClicked?.Invoke());
			deleteButton.onClick.AddListener(() => OnDeleteClicked?.Invoke());
		}

		public void Refresh (string title, string value)
		{
			this.title.text = title;
			valueCaption.text = value;
		}

		public void SetTitle (string value)
		{
			title.text = value;
		}

		public void SetValueCaption (string value)
		{
			valueCaption.text = value;
		}

		public void SetIsExpanded (bool value)
		{
			expandableBehaviour.Value = value;
		}

		public void SetButtonDeleteVisible (bool value)
		{
			deleteButton.gameObject.SetActive(value);
			// For example, hiding the button sets the padding to 8 and showing it sets 4.
			valueLayoutGroup.padding.right = value ? valueHasButtonRightOffset : valueNoButtonRightOffset;
		}
	}
}
