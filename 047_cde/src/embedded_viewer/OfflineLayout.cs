/*
 * Shows an offline last-sync date from an evented string. Connect detaches the handler from the
 * previous property before binding the new one, and clears the text when given null.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
	public class OfflineLayout : MonoBehaviour
	{
		[SerializeField]
		private Text offlineSyncDateText;

		private IGetEventedProperty<string>? lastConnection;

		private void SetDateText(string str)
		{
			offlineSyncDateText.text = str;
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
				// The current value is shown immediately, not only on the next change.
				lastConnection.SetHandlerAndCall(SetDateText);
			}
			else
			{
				SetDateText(string.Empty);
			}
		}
	}
}
