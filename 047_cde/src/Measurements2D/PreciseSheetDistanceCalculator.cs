/*
 * Measures distances and areas with viewports read from a vector document, each holding a bounding
 * box in sheet coordinates and per-axis scales. Points arrive in UV and are multiplied by the
 * sheet view's extents. Viewports are tried in the order set by SheetViewportsComparer, and the
 * first box holding all points supplies scaleX and scaleY. A null viewport collection makes both
 * methods return false.
 */
using static aux.MarkupHelper;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace Measurements2D
{

    public class PreciseSheetDistanceCalculator : SheetDistanceCalculator
    {
        private readonly ISheetView sheetView;
        private readonly List<VectorDocumentProcessor.DocumentViewport> _viewports;
        /// <summary>
        /// Feet per typographic point: 72 points per inch and 12 inches per foot give 1/864.
        /// </summary>
        private const double PointsToFeet = 0.0011574074074074073;


        public PreciseSheetDistanceCalculator(ISheetView sheetView, IEnumerable<VectorDocumentProcessor.DocumentViewport> viewports)
        {
            this.sheetView = sheetView;
            if (viewports != null)
            {
                _viewports = new List<VectorDocumentProcessor.DocumentViewport>(viewports);
                _viewports.Sort(VectorDocumentProcessor.SheetViewportsComparer.Instance);
            }
        }

        public override bool TryCalculate(Edge[] edges, out float[] distances)
        {
            distances = Array.Empty<float>();
            if (_viewports == null)
            {
                return false;
            }

            // Works on a fresh array, so the caller's edges are left untouched.
            Vector2[] verts = DistanceCalculatorHelper.EdgesToVertices(edges);

            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = Vector2.Scale(verts[i], sheetView.SheetExtents);
            }

            foreach (var viewport in _viewports)
            {
                Rect r = Rect.MinMaxRect(viewport.minX, viewport.minY, viewport.maxX, viewport.maxY);

                if (DistanceCalculatorHelper.AreVertsInRect(verts, r))
                {
                    distances = new float[edges.Length];
                    for (int i = 0; i < distances.Length; i++)
                    {
                        // Distance i runs between vertices i and i+1, with each axis scaled
                        // separately before the length is taken. Example: a delta of (100, 0) with
                        // scaleX 48 gives 100 × 48 / 864 ≈ 5.56 feet.
                        Vector2 v1 = verts[i] - verts[i + 1];

                        v1.x = (float)(viewport.scaleX * v1.x * PointsToFeet);
                        v1.y = (float)(viewport.scaleY * v1.y * PointsToFeet);

                        distances[i] = v1.magnitude;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scales the caller's verts array in place. Its entries stay changed even when no viewport
        /// matches and false is returned.
        /// </summary>
        public override bool TryGetArea(Vector2[] verts, out float area)
        {
            area = 0f;
            if (_viewports == null)
            {
                return false;
            }

            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = Vector2.Scale(verts[i], sheetView.SheetExtents);
            }

            foreach (var viewport in _viewports)
            {
                Rect r = Rect.MinMaxRect(viewport.minX, viewport.minY, viewport.maxX, viewport.maxY);

                if (DistanceCalculatorHelper.AreVertsInRect(verts, r))
                {
                    // The per-axis scales are applied before GetMassCenter, so the area already
                    // reflects both factors and needs no squaring.
                    for (int i = 0; i < verts.Length; i++)
                    {
                        Vector2 scaleVector = new Vector2((float)viewport.scaleX, (float)viewport.scaleY);
                        verts[i] = Vector2.Scale(verts[i], scaleVector);
                        verts[i] *= (float)PointsToFeet;
                    }

                    Math2d.GetMassCenter(verts, out area);
                    return true;
                }
            }

            return false;
        }
    }
}
