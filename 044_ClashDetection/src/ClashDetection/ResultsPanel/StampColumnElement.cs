/*
 * Column cell that shows a coloured stamp with a tooltip, or a localized "multiple" caption
 * instead, retranslated when the language changes.
 */
using aux;
using Localization;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public class StampColumnElement : ColumnElement
	{
		[SerializeField]
		private StampView StampView;

		[SerializeField]
		private StaticTooltip tooltip;

		[SerializeField]
		private Text multipleCaption;

		private void Awake()
		{
			// Sets the caption once at start, since the handler runs only on later language
			// changes.
			refreshMultipleCaption();
			LocalizationImpl.Instance.OnLanguageWasChanged += refreshMultipleCaption;
		}

		private void OnDestroy()
		{
			LocalizationImpl.Instance.OnLanguageWasChanged -= refreshMultipleCaption;
		}

		private void refreshMultipleCaption() => multipleCaption.text = UserText.multiple;

		public void Refresh(string caption, Color color, string tooltipCaption)
		{
			multipleCaption.gameObject.SetActive(false);
			
			// A null or empty caption hides the stamp; the multiple caption is hidden either way.
			if (string.IsNullOrEmpty(caption))
				StampView.gameObject.SetActive(false);
			else
			{
				StampView.gameObject.SetActive(true);
				StampView.Refresh(caption, color);
			}
			
			tooltip.SetText(tooltipCaption);
		}

		/// <summary>
		/// Leaves the tooltip text as set by the last Refresh.
		/// </summary>
		public void SetMultipleMode()
		{
			StampView.gameObject.SetActive(false);
			multipleCaption.gameObject.SetActive(true);
		}
	}
}
