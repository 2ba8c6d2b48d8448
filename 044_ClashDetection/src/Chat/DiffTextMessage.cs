/*
 * Presents a field-change diff as caption text whose height is measured from that text. It matches
 * the field-changes filter and the caption, and it has no embedded viewer.
 */
using System.Linq;
using System.Text.RegularExpressions;
using vim;
using embedded_viewer;
using issueTracker.chat;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Mathf = UnityEngine.Mathf;

namespace Chat
{
    public class DiffTextMessage : BaseMessage<Marker.DiffComment>
    {
        private const int minTextContainerHeight = 16;
        private const int verticalTextPadding = 8;

        private string caption;

        public override eChatMessageType MessageType => eChatMessageType.Diff;

        protected override float defaultHeight => 14;

        public DiffTextMessage(Marker issue, Marker.DiffComment cmnt, string caption) : base(issue, cmnt)
        {
            this.caption = caption;
        }

        public override bool IsMatchesTypes(MarkerChatFilterContext.TypeFilterFlags typeFlags)
        {
            return (typeFlags & MarkerChatFilterContext.TypeFilterFlags.FieldChanges) != 0;
        }

        public override bool IsMatchesStringFilter(Regex wildcardRegex)
        {
            return wildcardRegex.IsMatch(caption);
        }

        public override IAttachmentViewerCaller TryGetEmbeddedViewerCaller()
        {
            return null;
        }

        protected override ChatMessageBaseView CreateView(ChatMessageBodyView parent)
        {
            return parent.CreateDiffTextMessage(caption);
        }
       
        /// <summary>
        /// Unlike the base, this ignores defaultHeight and sums the pin strip, the caption (at
        /// least 16), both offsets and 8 of padding. For example, unpinned with a 20-high caption
        /// and offsets 4 and 4 gives 36.
        /// </summary>
        public override float GetHeight(ChatMessageBodyView viewPrefab)
        {
            float height = 0;
            if (IsPinned)
                height += pinnedContainerHeight;

            // The caption is measured with the prefab's diff text component at the fixed width of
            // 231, so wrapping decides its height.
            float captionHeight = HelperV5.CalculateCaptionHeight(viewPrefab.DiffTextComponent, caption, new Vector2(contentWidth, 0));
            captionHeight = Mathf.Max(captionHeight, minTextContainerHeight);
            height += captionHeight + offsetBottom + offsetTop + verticalTextPadding;
            return height;
        }
    }
}
