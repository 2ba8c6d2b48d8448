/*
 * Column cell that shows an optional framed icon with a tooltip and takes no part in the row's
 * hover grouping.
 */
using aux;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public class IconColumnElement : ColumnElement
	{
		[SerializeField]
		private GameObject BackgrounObj;

		[SerializeField]
		private Image Frame;

		[SerializeField]
		private Image Icon;

		[SerializeField]
		private StaticTooltip tooltip;

		/// <summary>
		/// The frame image is disabled when no sprite is given, and the background object follows
		/// isEnabled.
		/// </summary>
		public void Refresh(bool isEnabled, Sprite frame, Sprite icon, Color iconColor, string tooltipCaption = null)
		{
			BackgrounObj.SetActive(isEnabled);
			this.Frame.sprite = frame;
			this.Frame.enabled = frame != null;
			Icon.sprite = icon;
			Icon.color = iconColor;
			tooltip.SetText(tooltipCaption);
		}

		public override ButtonStateController GetButtonStateController() => null;
	}
}
