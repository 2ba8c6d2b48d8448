/*
 * Projects each grid line's world endpoints to the screen and places name labels where the line
 * lies within the usable map area, a rectangle inset by fixed offsets and panel sizes. Refresh
 * handles endpoints behind the camera by extending from the visible end, converts positions to UI
 * coordinates, and clips each segment against the rectangle's four edges with Intersection.
 * DrawLineLabels places two labels per grid, indexed 2*gridIndex and 2*gridIndex+1, and skips a
 * grid whose name matches the last one drawn. When zoomed out beyond MinZoom, every label is
 * recycled.
 */
using System.Collections.Generic;

using aux;


using UnityEngine;
using UnityEngine.UI;

public sealed class MapGridRenderer : GridRenderer
{
    private Rect areaRectBorders;

    /// <summary>
    /// Read once, when the renderer is constructed, from the MapGrid3d singleton settings.
    /// </summary>
    private readonly float MinZoom = Singleton<MapGrid3d>.Instance.settings.MinZoomIn2d;
    private readonly int LabelFontSize = Singleton<MapGrid3d>.Instance.settings.prefabFontSize;

    private const float xOffset = 10f;
    private const float yOffset = 15f;

    /// <summary>
    /// Reused on each refresh; it never holds more than two points because the right and top edge
    /// tests run only while fewer than two hits exist.
    /// </summary>
    private readonly List<Vector2> intersections = new List<Vector2>(2);
    private string LastLabel = string.Empty;

    protected override void Refresh()
    {
        if (!HasGridModel)
        {
            return;
        }

        // Reset per refresh, so the duplicate-name check compares only grids drawn in the same
        // pass.
        LastLabel = string.Empty;

        var topY = yOffset;
        // Example: a UI width of 1920 with a 300 wide panel gives width 1610, so the area spans x
        // from 10 to 1620.
        var width = UnityHelpersShared.ui3ScreenWidth - ToggleablePanelConfigurator.PanelWidth - xOffset;
        var height = UnityHelpersShared.ui3ScreenHeight - ToggleablePanelConfigurator.PanelDeltaHeight - topY;

        areaRectBorders = new Rect(xOffset, topY, width, height);

        // A larger orthographic size is further out; beyond MinZoom no labels are shown.
        if (MainCamera.orthographicSize > MinZoom)
        {
            RecycleAllLabels();
            return;
        }

        // Twice the larger screen side, for example 3840 on a 1920 by 1080 screen, so an extended
        // endpoint lands well outside the area.
        var maxDistance = Mathf.Max(Screen.width, Screen.height) * 2;

        var areaLeftBottom = new Vector2(areaRectBorders.xMin, areaRectBorders.yMin);
        var areaLeftTop = new Vector2(areaRectBorders.xMin, areaRectBorders.yMax);
        var areaRightBottom = new Vector2(areaRectBorders.xMax, areaRectBorders.yMin);
        var areaRightTop = new Vector2(areaRectBorders.xMax, areaRectBorders.yMax);

        int pos1Index = 0, pos2Index = 0;
        Vector3 worldPos1 = default, worldPos2 = default;

        for (var gridIndex = 0; gridIndex < GridModel.Count; gridIndex++)
        {
            PrepareLabelData(gridIndex, out pos1Index, out pos2Index, out worldPos1, out worldPos2);

            var screenPos1 = MainCamera.WorldToScreenPoint(worldPos1);
            var screenPos2 = MainCamera.WorldToScreenPoint(worldPos2);

            // Negative z means the point is behind the camera; with both ends behind, the grid's
            // labels are recycled.
            if (screenPos1.z < 0 && screenPos2.z < 0)
            {
                RecycleLabel(pos1Index);
                RecycleLabel(pos2Index);

                continue;
            }

            Vector2 pos1, pos2;

            // With one end behind the camera, the line runs from the visible end a fixed distance
            // away from the hidden end's projected position; a z of exactly 0 falls to the last
            // branch.
            if (screenPos1.z > 0 && screenPos2.z < 0)
            {
                pos1 = screenPos1;
                pos2 = pos1 + ((Vector2)(screenPos1 - screenPos2)).normalized * maxDistance;
            }
            else if (screenPos2.z > 0 && screenPos1.z < 0)
            {
                pos2 = screenPos2;
                pos1 = pos2 + ((Vector2)(screenPos2 - screenPos1)).normalized * maxDistance;
            }
            else
            {
                pos1 = screenPos1;
                pos2 = screenPos2;
            }            

            var newPos1 = UnityHelpersShared.AdoptCameraToUI(pos1);
            var newPos2 = UnityHelpersShared.AdoptCameraToUI(pos2);

            var inRect1 = areaRectBorders.Contains(newPos1);
            var inRect2 = areaRectBorders.Contains(newPos2);

            var anyHit = inRect1 || inRect2;

            // Both ends inside: labels sit at the endpoints and are not treated as edge labels.
            if (inRect1 && inRect2)
            {
                DrawLineLabels(newPos1, newPos2, false, false, gridIndex, LabelFontSize);
            }
            else
            {
                intersections.Clear();

                // Edges are tested in the order left, bottom, right, top.
                if (Intersection(areaLeftBottom, areaLeftTop, newPos1, newPos2, out var intersection))
                {
                    intersections.Add(intersection);
                }

                if (Intersection(areaLeftBottom, areaRightBottom, newPos1, newPos2, out intersection))
                {
                    intersections.Add(intersection);
                }

                if (intersections.Count < 2 && Intersection(areaRightBottom, areaRightTop, newPos1, newPos2, out intersection))
                {
                    intersections.Add(intersection);
                }

                if (intersections.Count < 2 && Intersection(areaLeftTop, areaRightTop, newPos1, newPos2, out intersection))
                {
                    intersections.Add(intersection);
                }

                if (intersections.Count != 0)
                {
                    // One crossing with one endpoint inside: the label pair spans the inside
                    // endpoint and the edge point.
                    if (intersections.Count == 1 && (inRect1 || inRect2))
                    {
                        if (!inRect1)
                        {
                            DrawLineLabels(intersections[0], newPos2, true, false, gridIndex, LabelFontSize);
                        }
                        else
                        {
                            DrawLineLabels(newPos1, intersections[0], false, true, gridIndex, LabelFontSize);
                        }
                    }
                    else if (intersections.Count == 2 && !inRect1 && !inRect2)
                    {
                        // Both ends outside yet two edge crossings means the line passes through
                        // the area, so its labels are kept and placed on both edges.
                        anyHit = true;

                        DrawLineLabels(intersections[0], intersections[1], true, true, gridIndex, LabelFontSize);
                    }
                }
            }

            // Labels are recycled only when neither end is inside and no two-edge crossing was
            // found.
            if (!anyHit)
            {
                RecycleLabel(pos1Index);
                RecycleLabel(pos2Index);
            }
        }
    }

    public MapGridRenderer(Canvas canvas, Color color, Text labelPrefab, GameObject linePrefab, Transform gridContainer) : base(linePrefab, gridContainer, labelPrefab, canvas, color) { }

    private void DrawLineLabels(Vector2 pos1, Vector2 pos2, bool atEdge1, bool atEdge2, int gridIndex, int fontSize)
    {
        // Points from pos2 toward pos1 before SetLineDashDir may adjust it; the second label gets
        // the opposite direction.
        var dirNorm = (pos1 - pos2).normalized;

        SetLineDashDir(gridIndex, ref dirNorm);

        var label = GridModel[gridIndex].name;

        // A grid with the same name as the previous one drawn gets no labels, and its pair is
        // recycled.
        if (LastLabel != label)
        {
            DrawLabel2D(pos1, dirNorm, atEdge1, fontSize, 2 * gridIndex);
            DrawLabel2D(pos2, -dirNorm, atEdge2, fontSize, 2 * gridIndex + 1);

            LastLabel = label;
        }
        else
        {
            RecycleLabel(2 * gridIndex);
            RecycleLabel(2 * gridIndex + 1);
        }
    }

    private void DrawLabel2D(Vector2 screenPos, Vector2 dirNorm, bool atEdge, int fontSize, int indx)
    {
        TrySpawnLabelIfNull(indx, out var textLabel);

        // The dot product with (1, 1) is x + y; for a direction of (0.6, 0.8) it is 1.4, so an
        // endpoint label is LowerLeft and an edge label LowerRight.
        var dot = Vector2.Dot(Vector2.one, dirNorm);

        if (!atEdge)
        {
            textLabel.alignment = dot > 0 ? TextAnchor.LowerLeft : TextAnchor.LowerRight;
        }
        else
        {
            textLabel.alignment = dot > 0 ? TextAnchor.LowerRight : TextAnchor.LowerLeft;
        }

        textLabel.rectTransform.anchoredPosition = screenPos;
        textLabel.fontSize = Mathf.CeilToInt(fontSize);
    }

    private bool Intersection(in Vector2 a1, in Vector2 a2, in Vector2 b1, in Vector2 b2, out Vector2 intersection)
    {
        // Allows points a hair outside the segment bounds, such as at a rectangle corner, to still
        // count as hits.
        const float epsilon = 0.0001f;

        intersection = Vector2.zero;

        // Zero means the two lines are parallel, so no single crossing exists.
        double det = (a1.x - a2.x) * (b1.y - b2.y) - (a1.y - a2.y) * (b1.x - b2.x);

        if (det == 0)
        {
            return false;
        }

        double xyForA = a1.x * a2.y - a1.y * a2.x;
        double xyForB = b1.x * b2.y - b1.y * b2.x;

        // Example: a from (0,0) to (0,10) and b from (-5,5) to (5,5) give det -100, xyForA 0,
        // xyForB -50, hence X 0 and Y 5.
        var X = ((b1.x - b2.x) * xyForA - (a1.x - a2.x) * xyForB) / det;
        var Y = ((b1.y - b2.y) * xyForA - (a1.y - a2.y) * xyForB) / det;

        intersection = new Vector2((float)X, (float)Y);

        // The infinite lines always meet at X, Y; the result is true only when that point lies
        // within both segments' bounds.
        return X >= Mathd.Min(a1.x, a2.x) - epsilon && X <= Mathd.Max(a1.x, a2.x) + epsilon &&
            X >= Mathd.Min(b1.x, b2.x) - epsilon && X <= Mathd.Max(b1.x, b2.x) + epsilon &&
            Y >= Mathd.Min(a1.y, a2.y) - epsilon && Y <= Mathd.Max(a1.y, a2.y) + epsilon &&
            Y >= Mathd.Min(b1.y, b2.y) - epsilon && Y <= Mathd.Max(b1.y, b2.y) + epsilon;
    }
}
