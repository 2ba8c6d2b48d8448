/*
 * A chat message view whose text goes through a selectable-text component, with the underlying
 * Text exposed to callers.
 */
using issue.chat;
using UnityEngine;
using UnityEngine.UI;

namespace issueTracker.chat
{
	public class ChatMessageDiffTextView : ChatMessageBaseView
	{
		[SerializeField]
		private ChatSelectableText selectableText;

		[SerializeField]
		private Text textComponent;
		/// <summary>
		/// Exposed for callers that need the raw Text component, while SetText routes through the
		/// selectable text.
		/// </summary>
		public Text TextComponent => textComponent;
		
		public void SetText(string text)
		{
			selectableText.SetText(text);
		}
	}
}
