/*
 * Shows a single image texture in a GUI image and hosts markups over it. The image gesture handler
 * owns position and zoom; the layer forwards zoom-button calls to it. Each Tick the layer passes
 * the handler's current rect to the markup manager so the markups follow the image. Construction
 * runs Refresh, which sets the texture, sizes the GUI image to it, positions the view and resets
 * the markups to an empty list.
 */
using iGUI;
using issue;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
    public class ImageLayer : IMarkupLayer, IZoomButtonsHandler
    {
        private readonly iGUIImage guiImg;
        private readonly ImageGestureHandler imgGestures;

        public TextureInfo textureInfo;

        public IGestureHandler2 handler => imgGestures;
        public MarkupManager markups { get; set; }
        public MarkupLayerType layerType => MarkupLayerType.IMAGE;

        public ImageLayer(iGUIImage guiImg, ImageGestureHandler gestureHandler, MarkupManager markups, TextureInfo textureInfo, ImgProps props)
        {
            this.guiImg = guiImg;
            imgGestures = gestureHandler;
            this.markups = markups;
            Refresh(textureInfo, props);
        }

        public void RefreshRender()
        {
        }

        public void Refresh(TextureInfo textureInfo, ImgProps props)
        {
            this.textureInfo = textureInfo;

            Texture2D tex2d = textureInfo.texture;
            guiImg.image = tex2d;

            guiImg.setWidth(tex2d.width);
            guiImg.setHeight(tex2d.height);

            // When image properties are given, the gesture handler applies them; otherwise it fits
            // the image to the view.
            if (props != null)
                imgGestures.ApplyPosition(props);
            else
                imgGestures.Fit();

            // A new texture starts with an empty markup list; SetMarkups loads markups afterwards
            // with the same rect and point width.
            markups.Refresh(new List<IRawData>(), null, GetRect(), PointsWidth, null);
        }

        /// <summary>
        /// Three quarters of the image's pixel width; for example, a 2000-pixel-wide image gives
        /// 0.75 × 2000 = 1500.
        /// </summary>
        private float PointsWidth => guiImg.image.width * 0.75f;
        private Rect GetRect() => imgGestures.GetRect();

        void IZoomButtonsHandler.Fit()
        {
            imgGestures.Fit();
        }

        void IZoomButtonsHandler.ZoomIn()
        {
            imgGestures.ZoomIn();
        }

        void IZoomButtonsHandler.ZoomOut()
        {
            imgGestures.ZoomOut();
        }

        Rect IRectProvider.GetRect()
        {
            return GetRect();
        }

        public void Tick()
        {
            markups.SetImageRect(GetRect());
        }

        public void SetMarkups(List<IRawData> rawMarkups)
        {
            markups.Refresh(rawMarkups, null, GetRect(), PointsWidth, null);
        }

        public IUIData GetAuxData()
        {
            return markups.GetAuxData();
        }

        public void ClearMarkups()
        {
            markups.Clear();
        }

        public Vector2? FitMarkupsOnFinish()
        {
            Rect uvRect = markups.GetUVRectOfCropAndMarkups(out bool isAreaChanged);

            // Flips the vertical origin of the rect. For example, y 0.2 with height 0.3 becomes 1
            // − 0.2 − 0.3 = 0.5.
            uvRect.y = 1 - uvRect.y - uvRect.height;

            // Which fit is used depends on whether the crop-and-markup area changed; either way,
            // the handler's result is returned.
            if (isAreaChanged)
            {
                return imgGestures.FitToUVRect(uvRect);
            }
            else
            {
                return imgGestures.FitToUVRect2(uvRect);
            }
        }

        public void RefreshMarkupsRect() => markups.SetImageRect(GetRect());
    }
}
