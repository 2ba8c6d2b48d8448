/*
 * Presents a plain text comment. It keeps the comment text as a caption, matches type and string
 * filters, creates a text view inside the message body and handles link and file clicks in that
 * text. Its height is measured from the caption, so the body can lay out before any view exists.
 */
using System;
using System.Text.RegularExpressions;
using aux;
using embedded_viewer;
using issueTracker.chat;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using vim;

namespace Chat
{
    public class TextMessage : BaseMessage<Marker.TextComment>
    {
        private ChatMessageTextView textView;

        private string caption;
        public override eChatMessageType MessageType => eChatMessageType.Text;
        protected override float defaultHeight => 19;

        public TextMessage(Marker marker, Marker.TextComment cmnt) : base(marker, cmnt)
        {
            // A null comment text becomes an empty string, so measurement and view creation always
            // get a string.
            caption = comment.Text ?? string.Empty;
        }

        /// <summary>
        /// Matches only when the UserComments flag is set in typeFlags.
        /// </summary>
        public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags) =>
            (typeFlags & MarkerChatFilterContext.TypeFilterFlags.UserComments) != 0;
        public override bool IsMatchesStringFilter(Regex wildcardRegex) => wildcardRegex.IsMatch(comment.Text ?? string.Empty);
        public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller() => null;

        protected override ChatMessageBaseView CreateView(ChatMessageBodyView parent)
        {
            textView = parent.CreateTextMessage(caption);
            return textView;
        }

        /// <summary>
        /// Handlers are attached only when a text view exists; UnsubscribeFromEvents removes the
        /// same pair.
        /// </summary>
        protected override void SubscribeForEvents()
        {
            base.SubscribeForEvents();
            if (textView != null)
            {
                textView.OnUrlClicked += UrlClickedHandler;
                textView.OnFileClicked += FileClickedHandler;
            }
        }

        protected override void UnsubscribeFromEvents()
        {
            base.UnsubscribeFromEvents();
            if (textView != null)
            {
                textView.OnUrlClicked -= UrlClickedHandler;
                textView.OnFileClicked -= FileClickedHandler;
            }
        }

        private void UrlClickedHandler(string url)
        {
            UnityHelpersShared.OpenURL(url);
        }

        /// <summary>
        /// A failure to open the preview is logged and not rethrown, so a bad file name does not
        /// break the chat.
        /// </summary>
        private void FileClickedHandler(string fileName)
        {
            try
            {
                DocumentHelperShared.Preview(fileName, null);
            }
            catch (Exception _e)
            {
                Debug.Log($"Error while opening file: {fileName} {_e.Message}");
            }
        }
        /// <summary>
        /// Pinned messages get 24 extra. The caption is measured with the prefab's text component
        /// at width 231, and both offsets are added. Example: pinned, a caption of 38 and offsets
        /// of 8 and 0 give 70.
        /// </summary>
        public override float GetHeight(ChatMessageBodyView viewPrefab)
        {
            return (IsPinned ? 24 : 0) + HelperV5.CalculateCaptionHeight(viewPrefab.NormalTextComponent, caption, new Vector2(231, 0)) + (offsetBottom + offsetTop);
        }
    }
}
