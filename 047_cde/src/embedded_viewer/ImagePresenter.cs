/*
 * Shows a flat image in a UI Image. The texture becomes the override sprite through TextureCache,
 * the rect is sized to the texture's pixel size and the view is fitted. Zoom, fit and margin
 * requests are forwarded to the gesture handler.
 */
using ui5;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
    public class ImagePresenter : BaseImagePresenter, IZoomButtonsHandler
    {
        Image               img;
        Texture2D           currentTexture;
        ImageGestureHandler5 gestureHandler;

        public ImagePresenter(Image img, ImageGestureHandler5 gestureHandler, BaseImagePresenterUI ui) : base(ui)
        {
			this.img			= img;
            this.gestureHandler = gestureHandler;
        }
        
        public ImageGestureHandler5 GetGestureHandler() => gestureHandler;

        /// <summary>
        /// A null texture is still passed to RefreshOverrideSprite. The method returns true only
        /// when a texture is set.
        /// </summary>
        protected override bool SetCurrentTexture(Texture2D texture)
        {
			this.currentTexture = texture;

			TextureCache.RefreshOverrideSprite(img, currentTexture);


			if (currentTexture != null)
			{
				img.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, currentTexture.width); 
				img.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, currentTexture.height);
				
                // Fit runs after the rect is resized, so fitting uses the new image size.
                gestureHandler.Fit();
            }

            return currentTexture != null;
        }

        public void SetMargins(RectOffset margins)
        {
            gestureHandler.SetMargins(margins);
        }

        public void ZoomIn()
        {
	        gestureHandler.ZoomIn();
        }

        public void ZoomOut()
        {
	        gestureHandler.ZoomOut();
        }

        public void Fit()
        {
	        gestureHandler.Fit();
        }
    }
}
