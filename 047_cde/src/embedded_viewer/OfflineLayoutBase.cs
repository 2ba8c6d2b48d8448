/*
 * Abstract base for offline indicators. Every frame while IsActive holds, it compares CurrentSize
 * with the last seen size and calls Refresh only when they differ. Connect binds the date text as
 * OfflineLayout does.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
	public abstract class OfflineLayoutBase : MonoBehaviour
	{
		/// <summary>
		/// Starts at 0, so the first non-zero size always triggers Refresh.
		/// </summary>
		private float lastSize;

		/// <summary>
		/// Widths that subclasses add up to decide which parts fit.
		/// </summary>
		protected const float iconWidth = 30f;
		protected const float offilneTextWidth = 40f;
		protected const float lastSyncTextWidth = 80f;

		private IGetEventedProperty<string>? lastConnection;

		protected abstract bool IsActive { get; }
		protected abstract float CurrentSize { get; }

		protected abstract void Refresh(float size);

		protected abstract void SetDateText(string str);

		private void Update()
		{
			if (IsActive)
			{
				float size = CurrentSize;
				if (lastSize != size)
				{
					lastSize = size;
					Refresh(size);
				}
			}
		}

		public void Connect(IGetEventedProperty<string>? stringConnection)
		{
			if (lastConnection != null)
			{
				lastConnection.OnChanged -= SetDateText;
			}
			lastConnection = stringConnection;
			if (lastConnection != null)
			{
				lastConnection.SetHandlerAndCall(SetDateText);
			}
			else
			{
				SetDateText(string.Empty);
			}
		}
	}
}
