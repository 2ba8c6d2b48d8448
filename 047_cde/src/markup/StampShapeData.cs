/*
 * Wraps a stamp's raw data and shows it as two rectangle markups, an outline and a text part,
 * which StampsHelperShared builds from the data's color, abr, sheet width, position, scale and
 * visibility. Both parts live in a CompositeShape, which handles rendering, layering, removal and
 * the render flags; this class forwards those calls to it. Changing color, size or visibility
 * rebuilds both parts and the composite, while moving only shifts the existing parts. The raw
 * record is produced by a constructor delegate that the caller supplies.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using static VectorDocumentProcessor;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    public class StampShapeData : IDrawbleMarkup
    {
        /// <summary>
        /// The source values the parts are built from; kept in step with moves and property
        /// changes.
        /// </summary>
        StampMarkupRaw.MarkupData data;
        RectMarkupData stroke;
        RectMarkupData text;
        /// <summary>
        /// Replaced on every rebuild, so the flag properties read from the new instance afterwards.
        /// </summary>
        CompositeShape compositeShape;
        
        public Polygon polygon
        {
            get
            {
                return this.stroke.polygon;
            }
        }
        public Vector2 Position => data.pos;
        public vim.ColorTypeEnum PinColor
        {
            get => data.color;
            set
            {
                data.color = value;
                FullShapeRefreshFromData();
            }
        }

        public float PinSize
        {
            get => data.scale;
            set
            {
                data.scale = value;
                FullShapeRefreshFromData();
            }
        }
        public bool Visible
        {
            get => data.visible;
            set
            {
                data.visible = value;
                FullShapeRefreshFromData();
            }
        }
        
        public bool UpdateRenderShape
        {
            get => compositeShape.UpdateRenderShape;
            set => compositeShape.UpdateRenderShape = value;
        }
        
        public bool renderShapeChanged
        {
            get => compositeShape.renderShapeChanged;
            set => compositeShape.renderShapeChanged = value;
        }
        
        public int partsCount => compositeShape.partsCount;
        
        public Vector2 imgSize => compositeShape.imgSize;
        
        public bool selectionChanged
        {
            get => compositeShape.selectionChanged;
            set => compositeShape.selectionChanged = value;
        }
        
        /// <summary>
        /// Supplied by the caller and used by Convert2Raw to turn the current data into a raw
        /// markup.
        /// </summary>
        private Func<StampMarkupRaw.MarkupData, StampMarkupRaw> constructor;
        public StampShapeData(StampMarkupRaw.MarkupData data, Func<StampMarkupRaw.MarkupData, StampMarkupRaw> constructor)
        {
            this.data = data;
            this.constructor = constructor;
            StampsHelperShared.CreateMarkups(data.color, data.abr, data.sheetSize.x, data.pos, data.scale, data.visible, out stroke, out text);
            compositeShape = new CompositeShape(new List<SingleShapeData>(){stroke, text});
        }

        private void FullShapeRefreshFromData()
        {
            var oldStroke = stroke;
            var oldText = text;
            StampsHelperShared.CreateMarkups(data.color, data.abr, data.sheetSize.x, data.pos, data.scale, data.visible, out stroke, out text);
            // The new parts take over the old parts' ID and size through MarkupHelper before they
            // are grouped.
            MarkupHelper.SetIDAndSizeFromOldShape(stroke, oldStroke);
            MarkupHelper.SetIDAndSizeFromOldShape(text, oldText);
            // A new composite replaces the old one; flags set on the old composite are not copied
            // over here.
            compositeShape = new CompositeShape(new List<SingleShapeData>(){stroke, text});
        }
        
        public void Move(Vector2 offset)
        {
            // Shifts the data and both parts by the same offset without rebuilding them.
            data.pos += offset;
            stroke.Move(offset);
            text.Move(offset);
        }

        public void SetPosition(Vector2 pos)
        {
            // Turns an absolute target into an offset: a target of (10,5) from (4,2) gives (6,3).
            Vector2 newOffset = pos - data.pos;
            Move(newOffset);
        }

        public IRawData Convert2Raw()
        {
		    return constructor(data);
        }

        public Rect GetBounds()
        {
            // Bounds, hit testing and mass center all come from the outline part; the text part is
            // not consulted.
            return stroke.GetBounds();
        }

        public bool IsClicked(Vector2 pos)
        {
            return stroke.IsRectOrBoundsClicked(pos);
        }

        public Vector2 GetMassCenter()
        {
            return stroke.position;
        }
        
        public List<MarkupData> GetRenderData()
        {
            return compositeShape.GetRenderData();
        }

        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            return compositeShape.UpdateIn(holder, mupView);
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            return compositeShape.ChangeMarkupLayerIn(holder, mupView, layer);
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            compositeShape.RemoveMarkupPartsIn(holder, mupView);
        }
        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
        {
            // Returns null: no part of the stamp is offered for a text-extents update.
            return null;
        }

        public bool IsTextElement()
        {
            return false;
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            // Passed on to the composite even though IsTextElement reports false.
            compositeShape.RefreshWithTextExtents(tWidth, tHeight);
        }

        public void OnBeforeRender()
        {
            compositeShape.OnBeforeRender();
        }
        
        public void ChangeImageSize(Vector2 size)
        {
            // Forwarded only to the current composite.
            compositeShape.ChangeImageSize(size);
        }
        
        public void ClearView()
        {
            compositeShape.ClearView();
        }
    }
}
