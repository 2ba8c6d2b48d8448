/*
 * Shows one message by putting its text into the inspector-assigned Text element and naming the
 * game object after it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace clashes
{
	using static MessagesController;

	public sealed class MessageView : UIBehaviour
	{
		// INSPECTOR

		[SerializeField]
		private Text messageElement = default;

		public void Repaint(MessageData model)
		{
			var messageText = model.text;

			messageElement.text = messageText;
			gameObject.name = messageText;
		}
	}
}
