/*
 * Shows a markup comment as a caption plus an image. The text is set at once, and the image
 * arrives through the attachment request's callback.
 */
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
namespace issueTracker.chat
{
    public class ChatMessageMarkupView : ChatMessageBaseView
    {
        [SerializeField]
        private ImageViewComponent imageView;
        [SerializeField]
        private Text diffText;

        public void Refresh(vim.Marker marker, vim.Marker.MarkupsComment comment, string text)
        {
            // The text is assigned before the request, so it shows even when the attachment fails.
            diffText.text = text;
            vim.Marker.api.RequestAttachment(marker, comment, true, TextureHandler);
        }
        
        private void TextureHandler(ResultInfo result, string path)
        {
           
            if (result.IsOk)
            {
                imageView.SetTexture(path);
            }
        }

        /// <summary>
        /// Releases the cached texture so a recycled view does not keep the previous markup's
        /// image.
        /// </summary>
        public override void BeforeRecycle()
        {
            imageView.Dispose();
        }
    }
}
