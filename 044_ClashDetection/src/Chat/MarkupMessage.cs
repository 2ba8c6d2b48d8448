/*
 * Presents a markup comment. It is labelled "created" when it is the issue's first non-null
 * comment and "changed" otherwise, with a suffix when the comment came through clash sync.
 */
using System.Text.RegularExpressions;
using vim;
using embedded_viewer;
using issueTracker.chat;
using UnityEngine;
using aux;
using Mathf = UnityEngine.Mathf;

namespace Chat
{
    public class MarkupMessage : BaseMessage<Marker.MarkupsComment>
    {
        private string diffCaption;

        public override eChatMessageType MessageType => eChatMessageType.Markup;

        protected override float defaultHeight => 196;

        public MarkupMessage(Marker issue, Marker.MarkupsComment cmnt) : base(issue, cmnt)
        {
            var notNullComments = issue.notNullComments();
            // The comment is compared by GUID with the first non-null comment; an empty list means
            // "changed".
            bool isFirstComment = notNullComments.Count > 0 && notNullComments[0].GUID == comment.GUID;
            diffCaption = isFirstComment ? UserText.MarkupCreated : UserText.MarkupChanged;
            // Either clash sync flag appends the via-sync suffix.
            if (comment.IsClashSync || comment.IsRClashSync)
            {
                diffCaption += " " + UserText.ViaClashSync;
            }
        }

        public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
        {
            return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.MarkupChanges) != 0;
        }

        public override bool IsMatchesStringFilter(Regex wildcardRegex)
        {
            // This checks the two fixed labels rather than this message's caption. A pattern
            // matching either label therefore matches every markup message.
            return wildcardRegex.IsMatch(UserText.MarkupChanged) || wildcardRegex.IsMatch(UserText.MarkupCreated);
        }

        public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
        {
            return null;
        }

        protected override ChatMessageBaseView CreateView(ChatMessageBodyView parent)
        {
            return parent.CreateMarkupMessage(Marker, comment, diffCaption);
        }
    }
}
