/*
 * Column cell that shows a text caption, or a localized "multiple" label in its place. Its caption
 * control, right-click area and double-click button feed the base class click events.
 */
using aux;
using Localization;
using UnityEngine;
using UnityEngine.UI;


namespace ClashDetection.ResultsPanel
{
	public class LabelColumnElement : ColumnElement
	{
		[SerializeField] private Text Caption;

		[SerializeField] private ui6.MultiStateButton6 captionStyleController;

		[SerializeField] private RightClickArea rightClickArea;

		[SerializeField] private DoubleClickButton doubleClickButton;

		[SerializeField] private Text multipleCaption;

		private bool isSelected;

		private void Awake()
		{
			captionStyleController.OnClick.AddListener(FireClickEvent);
			rightClickArea.onRightClick += FireRightClickEvent;
			doubleClickButton.onDoubleClick.AddListener(FireDoubleClickEvent);
			multipleCaption.text = UserText.multiple;
			// Retranslates the "multiple" label whenever the language changes; OnDestroy removes
			// this handler.
			LocalizationImpl.Instance.OnLanguageWasChanged += OnLanguageWasChanged;
		}

		private void OnDestroy()
		{
			LocalizationImpl.Instance.OnLanguageWasChanged -= OnLanguageWasChanged;
		}

		private void OnLanguageWasChanged()
		{
			multipleCaption.text = UserText.multiple;
		}

		public void Refresh(string caption, bool isMultiple = false)
		{
			Caption.text = caption;
			SetIsMultipleMode(isMultiple);
		}

		/// <summary>
		/// Keeps the base border update and also switches the caption style to state 1 when
		/// selected and 0 otherwise.
		/// </summary>
		public override void SetIsSelected(bool value)
		{
			base.SetIsSelected(value);
			isSelected = value;
			RefreshCaptionStyle();
		}

		/// <summary>
		/// Exactly one of the two captions is active at a time.
		/// </summary>
		private void SetIsMultipleMode(bool value)
		{
			multipleCaption.gameObject.SetActive(value);
			Caption.gameObject.SetActive(!value);
		}

		private void RefreshCaptionStyle() => captionStyleController.SetState(isSelected ? 1 : 0);
	}
}
