/*
 * Text chat message whose content goes to a selectable text component, and which re-exposes the
 * caption's URL and file clicks as its own events. The forwarding is wired once in Awake.
 */
using issue.chat;
using System;
using UnityEngine.UI;
namespace issueTracker.chat
{
    public class ChatMessageTextView : ChatMessageBaseView
    {
        [UnityEngine.SerializeField]
        private ChatSelectableText selectableText;
        [UnityEngine.SerializeField]
        private RegexZHypertext textComponent;
        [UnityEngine.SerializeField]
        private UrlTextComponent caption;

        public Text TextComponent => textComponent;

        public event Action<string> OnUrlClicked;
        public event Action<string> OnFileClicked;

        protected override void Awake()
        {
            base.Awake();

            // The wrappers read this view's events at click time, so listeners added after Awake
            // are still reached. Being anonymous, they cannot be unsubscribed later.
            caption.OnUrlClicked += delegate (string url)
            {
                OnUrlClicked?.Invoke(url);
            };
            caption.OnFileClicked += delegate (string fileName)
            {
                OnFileClicked?.Invoke(fileName);
            };
        }

        public void SetText(string text)
        {
            selectableText.SetText(text);
        }
    }
}
