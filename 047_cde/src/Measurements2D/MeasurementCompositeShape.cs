/*
 * Groups the markup shapes that make up one measurement and fans flag changes, layer assignment,
 * updates and removal out to each of them. Line parts are inserted at the front of the list and
 * text parts are appended. That list order, and the layer offsets ChangeMarkupLayerIn hands out
 * from it, keeps every line below every text. partsCount sums each shape's own partsCount rather
 * than counting wrappers, and AddShape and RemoveShape keep it in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Measurements2D
{
    public class MeasurementCompositeShape
    {
        public enum ePartType
        {
            Text,
            Line
        }

        public struct PartWraper
        {
            public ePartType Type;
            public markup.SingleShapeData Shape;

            public PartWraper(markup.SingleShapeData shape, ePartType type)
            {
                this.Shape = shape;
                this.Type = type;
            }
        }

        /// <summary>
        /// Order matters: the part at index i receives layer + i.
        /// </summary>
        protected List<PartWraper> parts;
        private int _partsCount;
        public int partsCount { get { return _partsCount; } }

        public MeasurementCompositeShape()
        {
            parts = new List<PartWraper>();
            _partsCount = 0;
        }

        public void AddShape(markup.SingleShapeData shape, ePartType type)
        {
            PartWraper wraper = new PartWraper(shape, type);
            if (type == ePartType.Text)
            {
                parts.Add(wraper);
            }
            else if (type == ePartType.Line)
            {
                // A line added later also goes in front of earlier lines.
                parts.Insert(0, wraper);
            }
            _partsCount += shape.partsCount;
        }

        public void RemoveShape(markup.SingleShapeData shape)
        {
            // Only the first wrapper holding this shape is removed. The break right after Remove
            // stops the enumerator from advancing over a modified list, which would throw.
            foreach (var part in parts)
            {
                if (part.Shape == shape)
                {
                    parts.Remove(part);
                    _partsCount -= shape.partsCount;
                    break;
                }
            }
        }

        public bool UpdateRenderShape
        {
            // The getter reports true if any part wants updating, but the setter only touches Line
            // parts, so text parts keep their own flag.
            get { return parts.Exists(p => p.Shape.UpdateRenderShape); }
            set
            {
                parts.ForEach(p => { if (p.Type == ePartType.Line) p.Shape.UpdateRenderShape = value; });
            }
        }

        public bool renderShapeChanged
        {
            get { return parts.Exists(p => p.Shape.renderShapeChanged); }
            set
            {
                parts.ForEach(p => p.Shape.renderShapeChanged = value);
            }
        }

        public bool selectionChanged
        {
            get { return parts.Exists(p => p.Shape.selectionChanged); }
            set
            {
                parts.ForEach(p => p.Shape.selectionChanged = value);
            }
        }

        public Vector2 imgSize
        {
            // Read from the first part, so an empty composite throws here.
            get { return parts[0].Shape.imgSize; }
        }

        public bool ChangeMarkupLayerIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            bool result = true;
            for (int i = 0; i < parts.Count; i++)
            {
                // The &= operator does not short-circuit, so every part gets its layer even after
                // one fails. For example, base layer 5 with three parts uses 5, 6 and 7.
                result &= mupView.ChangeMarkupLayer(holder, parts[i].Shape, layer + i);
            }
            return result;
        }

        public bool UpdateIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            bool result = true;
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Shape.UpdateRenderShape)
                {
                    // Only flagged parts are pushed, so the result is true when none were flagged.
                    result &= mupView.UpdateMarkup(holder, parts[i].Shape);
                }
            }
            return result;
        }

        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            List<VectorDocumentProcessor.MarkupData> ret = new List<VectorDocumentProcessor.MarkupData>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (parts[i].Shape.UpdateRenderShape)
                {
                    ret.AddRange(parts[i].Shape.GetRenderData());
                }
            }
            return ret;
        }

        public void RemoveMarkupPartsIn(markup.IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            // Parts are removed from last to first, the reverse of the order in which they were
            // layered.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                mupView.RemoveMarkup(holder, parts[i].Shape);
            }
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            parts.ForEach(p => p.Shape.RefreshWithTextExtents(tWidth, tHeight));
        }

        public void OnBeforeRender()
        {
            parts.ForEach(p => p.Shape.OnBeforeRender());
        }

        public void ChangeImageSize(Vector2 size)
        {
            parts.ForEach(p => p.Shape.ChangeImageSize(size));
        }

        public void ClearView()
        {
            parts.ForEach(p => p.Shape.ClearView());
        }
    }
}
