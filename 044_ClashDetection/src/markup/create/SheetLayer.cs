/*
 * Adapts a sheet view to the markup layer interface for sheet documents. It pushes the sheet's
 * document rect to the MarkupManager so markups follow the sheet, forwards zoom buttons to the
 * supplied zoom handler, and exposes the background gesture handler. Tick, OnSheetPositionUpdated
 * and RefreshMarkupsRect each do the same push.
 */
using System.Collections.Generic;
using UnityEngine;
using issue;
using markup;

using static ralveto.Project;
using ralveto;

namespace markup.create
{
    public class SheetLayer : IMarkupLayer
    {
        public readonly ISheetView sheetView;

        public MarkupManager markups { get ; set; }
        public markup.MarkupLayerType layerType => MarkupLayerType.SHEET;

        private readonly IGestureHandler2 backgroundHandler;
        /// <summary>
        /// Taken once in the constructor and given to the manager on each SetMarkups.
        /// </summary>
        private readonly IVectorTexureView markupsOverVector;
        private readonly IZoomButtonsHandler zoomHandler;
        /// <summary>
        /// Null allowed; passed through to MarkupManager.Refresh unchanged.
        /// </summary>
        readonly Rect? customVectorDocumentViewportUIRect;

        public SheetLayer(ISheetView sheetView, Sheet sheetDocument, IGestureHandler2 backgroundHandler,
            IZoomButtonsHandler zoomHandler, MarkupManager markups, Rect? customVectorDocumentViewportUIRect)
        {
            this.sheetView = sheetView;
            this.backgroundHandler = backgroundHandler;
            this.markups = markups;
            this.markupsOverVector = sheetView.GetVectorTexureView();
            this.zoomHandler = zoomHandler;
            this.customVectorDocumentViewportUIRect = customVectorDocumentViewportUIRect;
        }

        public void RefreshRender()
        {
            sheetView.RefreshRender();
        }
        
        public void OnSheetPositionUpdated()
        {
            markups.SetImageRect(GetRect());
        }

        Rect GetRect()
        {
            return sheetView.GetDocumentRect();
        }

        /// <summary>
        /// Explicit IRectProvider implementation routed to the same document rect.
        /// </summary>
        Rect IRectProvider.GetRect()
        {
            return GetRect();
        }

        public IUIData GetAuxData()
        {
            return markups.GetAuxData();
        }
        
        public IGestureHandler2 handler => backgroundHandler;

        public void Tick()
        {
            // Runs each frame, so markups follow any pan or zoom of the sheet.
            markups.SetImageRect(GetRect());
        }

        public void RefreshMarkupsRect()
        {
            markups.SetImageRect(GetRect());
        }

        public void SetMarkups(List<IRawData> rawMarkups)
        {
            // Rebuilds the markups from raw data with the current document rect and the sheet's
            // width in points.
            markups.Refresh(rawMarkups, markupsOverVector, GetRect(), sheetView.WidthInPoints, customVectorDocumentViewportUIRect);
        }

        public void ClearMarkups()
        {
            markups.Clear();
        }


        /// <summary>
        /// The zoom actions are explicit implementations, reachable only through
        /// IZoomButtonsHandler.
        /// </summary>
        void IZoomButtonsHandler.Fit()
        {
            zoomHandler.Fit();
        }

        void IZoomButtonsHandler.ZoomIn()
        {
            zoomHandler.ZoomIn();
        }

        void IZoomButtonsHandler.ZoomOut()
        {
            zoomHandler.ZoomOut();
        }

        public Vector2? FitMarkupsOnFinish()
        {
            // Always null: this layer gives no position to fit on finish.
            return null;
        }

        public void CreateRegular2DPinIfNotCreated(bool visible, float scale)
        {
            // The pin is placed from the sheet extents.
            markups.Create2DPinIfNotCreated(sheetView.SheetExtents, visible, scale);
        }
    }
}
