/*
 * Bundles several shape parts behind one interface and fans each call out to every part in list
 * order. The flag getters report true if any part has the flag set, and their setters write the
 * value to all parts. Layer changes give the parts consecutive layers, and removal runs in reverse
 * drawing order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
    public class CompositeShape
    {
        protected List<SingleShapeData> parts;
        int _partsCount;
        public int partsCount => _partsCount;

        public CompositeShape(List<SingleShapeData> parts)
        {
            // Copies the list so later edits to the caller's list don't change the composite.
            // partsCount is summed once here and is not updated afterwards.
            this.parts = new List<SingleShapeData>(parts);
            this._partsCount = 0;
            parts.ForEach(p => _partsCount += p.partsCount);
        }

        // SHARED INTERFACE FOR MERGED SHAPES

        public bool UpdateRenderShape {
            get => parts.Exists(p => p.UpdateRenderShape);
            set { parts.ForEach(p => p.UpdateRenderShape = value); }
        }

        public bool renderShapeChanged
        {
            get => parts.Exists(p => p.renderShapeChanged);
            set { parts.ForEach(p => p.renderShapeChanged = value); }
        }

        public bool selectionChanged {
            get => parts.Exists(p => p.selectionChanged);
            set { parts.ForEach(p => p.selectionChanged = value); }
        }

        public Vector2 imgSize
        {
            get
            {
                // Taken from the first part, so parts must not be empty.
                return parts[ 0 ].imgSize;
            }
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            // &= still processes every part after a failure; the result is true only if all parts
            // succeed.
            bool retVal = true;
            for (int i = 0; i < parts.Count; i++)
            {
                // Example: layer 5 with three parts assigns layers 5, 6 and 7.
                retVal &= mupView.ChangeMarkupLayer(holder, parts[ i ], layer + i);
            }

            return retVal;
        }

        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            bool retVal = true;
            for (int i = 0; i < parts.Count; i++)
            {
                retVal &= mupView.UpdateMarkup(holder, parts[ i ]);
            }

            return retVal;
        }

        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            List<VectorDocumentProcessor.MarkupData> data = new List<VectorDocumentProcessor.MarkupData>();
            for (int i = 0; i < parts.Count; i++)
            {
                // Render records are concatenated in part order, so earlier parts come first.
                data.AddRange(parts[ i ].GetRenderData());
            }

            return data;
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            // удаляем в порядке, обратном отрисовке
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                mupView.RemoveMarkup(holder, parts[ i ]);
            }
        }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            parts.ForEach(p => p.RefreshWithTextExtents(tWidth, tHeight));
        }

        public void OnBeforeRender()
        {
            parts.ForEach(p => p.OnBeforeRender());
        }

        public void ChangeImageSize(Vector2 size)
        {
            parts.ForEach(p => p.ChangeImageSize(size));
        }

        public void ClearView()
        {
            parts.ForEach(p => p.ClearView());
        }
    }
}
