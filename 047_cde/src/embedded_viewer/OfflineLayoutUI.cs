/*
 * Hides parts of the offline indicator as the container narrows, using cumulative width
 * thresholds.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
	public class OfflineLayoutUI : OfflineLayoutBase
	{
		[SerializeField]
		public RectTransform container;

		[SerializeField]
		private ToggleActive5 icon, offilneText, LastSyncText;

		[SerializeField]
		private Text offlineSyncDateText;

		protected override bool IsActive => true;

		protected override float CurrentSize => container.rect.width;

		protected override void SetDateText(string str)
		{
			offlineSyncDateText.text = str;
		}

		/// <summary>
		/// Thresholds are cumulative: icon from 30, offline text from 70, last-sync text from 150.
		/// A width of 100 shows the icon and offline text but hides the last-sync text.
		/// </summary>
		protected override void Refresh(float currentSize)
		{
			float needSize = iconWidth;

			icon.SetState(currentSize >= needSize);

			needSize += offilneTextWidth;

			offilneText.SetState(currentSize >= needSize);
			
			needSize += lastSyncTextWidth;

			LastSyncText.SetState(currentSize >= needSize);
		}
	}
}
