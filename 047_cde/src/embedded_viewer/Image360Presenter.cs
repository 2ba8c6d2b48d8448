/*
 * Displays a 360 image by giving a source texture to the View360Controller singleton, which draws
 * it into a render texture shown through a RawImage. The base presenter calls SetCurrentTexture,
 * which passes the texture through View360TextureProcessor with 4096 by 4096 arguments and stores
 * the result as the source. The render texture is sized to the container rect and rebuilt on
 * resolution changes while a source is set. Both the source and the render texture are released
 * here when they are replaced or cleared.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;
using view360;

namespace embedded_viewer
{
    public class Image360Presenter : BaseImagePresenter
    {
        private RawImage         rawImage;
        private RectTransform    imageContainerRect;
        private Texture          sourceTexture;
        private RenderTexture    current360RenderTexture;
        private View360GestureHandler gestures;

        public View360GyroControl gyroControl;

        public Image360Presenter(RawImage rawImage, RectTransform imageContainerRect, View360GestureHandler gestures, View360GyroControl img360GyroControl, BaseImagePresenterUI ui) : base(ui)
        {
            this.rawImage = rawImage;
            this.imageContainerRect = imageContainerRect;
            this.gestures = gestures;
            this.gyroControl = img360GyroControl;
        }

        public IGestureHandler2 GetGestureHandler() => gestures;

        public void ZoomIn() => gestures.ZoomIn();

        public void ZoomOut() => gestures.ZoomOut();

        /// <summary>
        /// Returns true only when a source texture ends up set, and gesture input is enabled only
        /// in that case.
        /// </summary>
        protected override bool SetCurrentTexture(Texture2D texture)
        {
            if (texture != null)
            {
                var scaled = Singleton<View360TextureProcessor>.Instance.ProcessTexture(texture, 4096, 4096);
                // When the processor returned a different texture, the incoming one is no longer
                // kept; if UnUse reports false it is destroyed here.
                if (scaled != texture)
                {
                    if (!texture.UnUse())
                    {
                        TextureHelper.DestroyTexture(texture);
                    }
                }
                SetSourceTexture(scaled);
                
                // Removing the handler before adding it avoids stacking a second subscription when
                // textures are set more than once.
                Events.Unsubscribe<ResolutionChange>(OnResolutionChanged);
                Events.Subscribe<ResolutionChange>(OnResolutionChanged);
            }
            else
            {
                // A null texture clears the source, which also stops drawing and frees the render
                // texture, resets the 360 camera and stops listening for resolution changes.
                SetSourceTexture(null);
                Singleton<View360Controller>.Instance.ResetCamera();
                
                Events.Unsubscribe<ResolutionChange>(OnResolutionChanged);
            }
            
            gestures.enabled = sourceTexture != null;
            return sourceTexture != null;
        }

        private void SetSourceTexture(Texture texture)
        {
            // The previous source is released before the field is overwritten, so each replacement
            // frees the old texture.
            ReleaseSourceTexture();
            sourceTexture = texture;
            
            RefreshRenderTexture(sourceTexture);
        }

        void OnResolutionChanged(ResolutionChange e)
        {
            RefreshRenderTexture(sourceTexture);
        }

        void RefreshRenderTexture(Texture source)
        {
            if (source != null)
            {
                // The casts truncate, so a 1023.6 by 511.9 rect gives a 1023 by 511 render
                // texture; a new one is allocated only when this size differs from the current
                // one.
                int width = (int)imageContainerRect.rect.width;
                int height = (int)imageContainerRect.rect.height;
                if (current360RenderTexture == null || current360RenderTexture.width != width || current360RenderTexture.height != height)
                {
                    if (current360RenderTexture != null)
                    {
                        TextureHelper.ReleaseRenderTexture(current360RenderTexture);
                    }
                    current360RenderTexture = TextureHelper.GetRenderTexture("view360Mode", false, width, height);
                }

                // Drawing is restarted on every refresh, even when the existing render texture is
                // reused.
                Singleton<View360Controller>.Instance.StartDrawing(source, current360RenderTexture);
                
                if (current360RenderTexture != null)
                {
                    // The RawImage is sized to the render texture's pixel size, so the image
                    // matches the container rect.
                    rawImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, current360RenderTexture.width);
                    rawImage.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, current360RenderTexture.height);
                }

                rawImage.texture = current360RenderTexture;
            }
            else
            {
                // With no source, drawing is stopped and the render texture released only if one
                // exists, so repeated clears do nothing.
                if (current360RenderTexture != null)
                {
                    Singleton<View360Controller>.Instance.StopDrawing();
                    
                    TextureHelper.ReleaseRenderTexture(current360RenderTexture);
                    current360RenderTexture = null;
                }
            }
        }

        /// <summary>
        /// A texture for which UnUse reports false is freed according to its type: a RenderTexture
        /// is released, a Texture2D is destroyed through TextureHelper, and any other Texture goes
        /// to Object.Destroy.
        /// </summary>
        private void ReleaseSourceTexture()
        {
            if (sourceTexture != null && !sourceTexture.UnUse())
            {
                if (sourceTexture is RenderTexture rt)
                {                    
                    TextureHelper.ReleaseRenderTexture(rt);
                    return;
                }
                else
                {
                    if (sourceTexture is Texture2D t2d)
                    {
                        TextureHelper.DestroyTexture(t2d);
                        return;
                    }
                    else
                    {
                        Object.Destroy(sourceTexture);
                    }
                }
            }
            sourceTexture = null;
        }
    }
}
