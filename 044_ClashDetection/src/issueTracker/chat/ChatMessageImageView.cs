/*
 * Shows an image attachment from a marker comment. Refresh requests the attachment with
 * TextureHandler as callback, a successful result's path is handed to the image component, and
 * BeforeRecycle releases its texture before the view is reused.
 */
using amazon.lib;
using UnityEngine;
namespace issueTracker.chat
{
    public class ChatMessageImageView : ChatMessageBaseView
    {
        private const int maxHeight = 362;
        private const int maxWidth = 232;
        [SerializeField]
        private ImageViewComponent imageView;
        
        public void Refresh(vim.Marker marker, vim.Marker.BaseAttachmentComment attach)
        {
            vim.Marker.api.RequestAttachment(marker, attach, true, TextureHandler);
        }
        
        public override void BeforeRecycle()
        {
            imageView.Dispose();
        }
        
        private void TextureHandler(ResultInfo result, string path)
        {
            // A failed request changes nothing in the image component.
            if (result.IsOk)
            {
                imageView.SetTexture(path);
            }
        }
    }
}
