/*
 * Wraps pin data and a polygon outline built from it, forwarding render, view and hit-test calls
 * to that polygon. Position, visibility and scale live in the data. Move shifts both the data and
 * the polygon, while changing Visible or PinSize builds a fresh polygon from the data and copies
 * the old polygon's ID and size onto it. Conversion to raw form goes through the converter given
 * to the constructor.
 */
using System;
using System.Collections.Generic;
using aux;
using static aux.MarkupHelper;
using JetBrains.Annotations;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace markup
{
    public class PinShape : IDrawbleMarkup    
    {
        private PolygonMarkupData polyline;
        private RegularPinMarkupRaw.MarkupData data;
        private Func<RegularPinMarkupRaw.MarkupData, IRawData> Converter2Raw;

        public bool UpdateRenderShape
        {
            get => polyline.UpdateRenderShape;
            set => polyline.UpdateRenderShape = value;
        }

        public bool renderShapeChanged
        {
            get => polyline.renderShapeChanged;
            set => polyline.renderShapeChanged = value;
        }

        public int partsCount => polyline.partsCount;

        public Vector2 imgSize => polyline.imgSize;

        public bool selectionChanged
        {
            get => polyline.selectionChanged;
            set => polyline.selectionChanged = value;
        }

        public Vector2 Position => data.pos;

        public Edge[] PolygonEdges => polyline.polygon.edges;

        public bool Visible
        {
            get => data.visible;
            set
            {
                data.visible = value;
                FullShapeRefreshFromData();
            }
        }

        public float PinSize
        {
            get => data.scale;
            set { 
                data.scale = value;
                FullShapeRefreshFromData();
            }
        }

        public PinShape(RegularPinMarkupRaw.MarkupData data, Func<RegularPinMarkupRaw.MarkupData, IRawData> Converter2Raw)
        {
            this.data = data;
            this.polyline = MarkupHelper.CreatePinShape(data);
            this.Converter2Raw = Converter2Raw;
            // Convert2Raw relies on this converter; a null one is only reported here.
            if(Converter2Raw == null)
                Debug.LogError("Converter2Raw == null not supported");
        }

        private void FullShapeRefreshFromData()
        {
            var oldPolyline = polyline;
            polyline = MarkupHelper.CreatePinShape(data);
            // Copying the ID and size ties the new polygon to the same identity and image size as
            // the one it replaces.
            MarkupHelper.SetIDAndSizeFromOldShape(polyline, oldPolyline);
        }

        public IRawData Convert2Raw()
        {
            return Converter2Raw(data);
        }
        
        public Rect GetBounds()
        {
            return polyline.GetBounds();
        }

        /// <summary>
        /// Counts hits on the outline or inside the polygon, whatever the pin's visibility.
        /// </summary>
        public bool IsClickedWithoutCheckForVisible(Vector2 pos)
        {
            return polyline.IsRectOrBoundsClicked(pos);
        }
        
        public bool IsClicked(Vector2 pos)
        {
            // Hidden pins are never hit.
            return data.visible && IsClickedWithoutCheckForVisible(pos);
        }
        
        public void Move(Vector2 offset)
        {
            data.pos += offset;
            polyline.Move(offset);
        }
        
        public void SetPosition(Vector2 pos)
        {
            // Turned into a relative move so that the data and the polygon shift by the same
            // offset.
            Vector2 moveDir = pos - data.pos;
            Move(moveDir);
        }

        /// <summary>
        /// Centre of the bounding box, not the area centroid: bounds from (0,0) to (4,2) give
        /// (2,1).
        /// </summary>
        public Vector2 GetMassCenter()
        {
            var bounds = polyline.GetBounds();
            return (bounds.max + bounds.min) / 2;
        }
        
        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            return polyline.GetRenderData();
        }

        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            return mupView.UpdateMarkup(holder, polyline);
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            return mupView.ChangeMarkupLayer(holder, polyline, layer);
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            mupView.RemoveMarkup(holder, polyline);
        }

        /// <summary>
        /// Pins carry no text, so the text-extent hooks return null or false, or do nothing.
        /// </summary>
        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
        {
            return null;
        }

        public bool IsTextElement()
        {
            return false;
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
        }

        public void OnBeforeRender()
        {
            polyline.OnBeforeRender();
        }

        public void ChangeImageSize(Vector2 size)
        {
            polyline.ChangeImageSize(size);
        }

        public void ClearView()
        {
            polyline.ClearView();
        }
    }
}
