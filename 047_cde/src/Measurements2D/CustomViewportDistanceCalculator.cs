/*
 * Measures distances and areas with user-defined viewports, each holding a sheet UV rectangle and
 * either a preset or a custom scale. Viewports are kept in an internal sorted copy. The first
 * viewport whose rectangle holds every point is used, and its scale is applied to lengths
 * converted from sheet units to feet. Without a viewport list both methods return false.
 */
using static aux.MarkupHelper;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace Measurements2D
{
    public class CustomViewportDistanceCalculator : SheetDistanceCalculator
    {
        private readonly Vector2 sheetSize;
        /// <summary>
        /// Stays null until a non-null list reaches the constructor or RefreshViewports is called.
        /// </summary>
        private List<CustomViewport> viewports;

        //PointsToFeet = 1/72f/12f;
        private const double PointsToFeet = 0.0011574074074074073;


        public CustomViewportDistanceCalculator(Vector2 sheetSize, List<CustomViewport> viewports)
        {
            this.sheetSize = sheetSize;
            if (viewports != null)
            {
                this.viewports = new List<CustomViewport>(viewports);
                this.viewports.Sort(ViewportComparer);
            }
        }

        /// <summary>
        /// Replaces the contents of the internal copy rather than keeping the caller's list. A null
        /// argument leaves an empty, non-null list, so later calls fail for lack of a match instead
        /// of for a missing list.
        /// </summary>
        public void RefreshViewports(List<CustomViewport> viewports)
        {
            if (this.viewports != null)
            {
                this.viewports.Clear();
            }
            else
            {
                this.viewports = new List<CustomViewport>();
            }

            if (viewports != null)
            {
                this.viewports.AddRange(viewports);
                this.viewports.Sort(ViewportComparer);
            }
        }

        /// <summary>
        /// Orders by IsWholePage with false before true. Specific viewports are therefore checked
        /// before whole-page ones and win when both contain the points.
        /// </summary>
        private int ViewportComparer(CustomViewport port1, CustomViewport port2)
        {
            return port1.IsWholePage.CompareTo(port2.IsWholePage);
        }

        /// <summary>
        /// Stops at the first matching viewport. When nothing matches, distances is a zero-filled
        /// array of edges.Length.
        /// </summary>
        public override bool TryCalculate(Edge[] edges, out float[] distances)
        {
            distances = new float[0];
            if (viewports == null)
            {
                return false;
            }


            distances = new float[edges.Length];
            bool customViewPortSucceeded = false;
            foreach (var viewport in viewports)
            {
                if (DistanceCalculatorHelper.AreEdgesInRect(edges, viewport.UV))
                {
                    for (int i = 0; i < edges.Length; i++)
                    {
                        // Edge deltas in UV are scaled per axis by the sheet size and then to feet
                        // before the length is taken, so non-square sheets are handled correctly.
                        Vector2 d = (edges[i].p2 - edges[i].p1);
                        d.x = d.x * sheetSize.x * (float)PointsToFeet;
                        d.y = d.y * sheetSize.y * (float)PointsToFeet;

                        float distance = d.magnitude;

                        if (viewport.IsUsingPresetScale)
                        {
                            distances[i] = (float)viewport.PresetScale.ScaleValue(distance);
                        }
                        else
                        {
                            var customScale = viewport.CustomScale;
                            var scaleValue = (float)customScale.GetScaleValue();

                            distances[i] = distance * scaleValue;
                        }
                    }

                    customViewPortSucceeded = true;
                    break;
                }
            }
            return customViewPortSucceeded;
        }

        /// <summary>
        /// When a viewport matches, the caller's verts array is overwritten with the scaled values.
        /// </summary>
        public override bool TryGetArea(Vector2[] verts, out float area)
        {
            area = 0f;
            if (viewports == null)
            {
                return false;
            }

            bool viewPortSucceeded = false;
            foreach (var viewport in viewports)
            {
                if (DistanceCalculatorHelper.AreVertsInRect(verts, viewport.UV))
                {
                    for (int i = 0; i < verts.Length; i++)
                    {
                        verts[i] = verts[i] * sheetSize * (float)PointsToFeet;
                    }

                    Math2d.GetMassCenter(verts, out area);

                    // The preset scale is applied twice to square it for area, matching the
                    // squared custom factor below.
                    if (viewport.IsUsingPresetScale)
                    {
                        area = (float)viewport.PresetScale.ScaleValue(area);
                        area = (float)viewport.PresetScale.ScaleValue(area);
                    }
                    else
                    {
                        float scaleValue = (float)viewport.CustomScale.GetScaleValue();

                        area = area * (scaleValue * scaleValue);
                    }

                    viewPortSucceeded = true;
                    break;
                }
            }
            return viewPortSucceeded;
        }
    }
}
