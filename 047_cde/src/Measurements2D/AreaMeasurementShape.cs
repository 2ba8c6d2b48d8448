/*
 * Models a closed polygon measurement that labels each edge with its length and can add a
 * total-length label and, for a simple polygon, an area label at its mass center. One
 * PolygonMarkupData holds the geometry, is registered as the line part of the composite shape, and
 * backs vertices and edges. Inspector toggles and LoadProps set the label flags.
 * RefreshAdditionalTexts fills the extra label slots that GetCountOfAdditionalTexts counts, with
 * the area text last and the total length before it. Moving vertices through InternalSetPosition
 * marks a cached self-intersection result stale.
 */
using System;
using aux;
using markup;
using UnityEngine;
using markup.create;

namespace Measurements2D
{
    public class AreaMeasurementShape : MeasurementShape
    {
        public override string ShapeName
        {
            get
            {
                return UserText.Measurements_Polygon;
            }
        }

        public override Vector2[] vertices
        {
            get
            {
                return polygon.vertices;
            }
        }

        public override Edge[] edges
        {
            get
            {
                return polygon.polygon.edges;
            }
        }
        
        private bool _showTotalLength;
        /// <summary>
        /// Every assignment, whether from the inspector or from LoadProps, calls RebuildTexts,
        /// since the flag changes how many extra label slots GetCountOfAdditionalTexts reports.
        /// </summary>
        private bool showTotalLength
        {
            get
            {
                return _showTotalLength;
            }

            set
            {
                _showTotalLength = value;

                RebuildTexts();
            }
        }

        protected override bool isShapeClosed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Needs at least 3 vertices and no crossing of non-adjacent edges, so a self-crossing
        /// outline such as a four-point bow-tie gets no area label; both the slot count and
        /// TryToDrawAreaText read this.
        /// </summary>
        private bool canDrawAreaText
        {
            get
            {
                return vertices.Length >= 3 && !HasIntersectingEdges();
            }
        }

        /// <summary>
        /// True puts edge labels on the side facing into the polygon and false puts them outside;
        /// RefreshTextMP applies it.
        /// </summary>
        private bool drawTextInsideShape = true;

        private PolygonMarkupData polygon;

        public AreaMeasurementShape(float widthPoints, Vector2[] vertices, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, IUIData uidata)
            : base(widthPoints, mupView, calculator, uidata)
        {
            // Opacity is set before the polygon copies it, so the fill starts at Opacity20.
            eOpacity = OpacityTypeEnum.Opacity20;
            polygon = new PolygonMarkupData(vertices, null);
            compositeShape.AddShape(polygon, MeasurementCompositeShape.ePartType.Line);
            polygon.eOpacity = this.eOpacity;
            polygon.eFillColor = this.eFillColor;
            polygon.strokeThickness = this.strokeThickness;
            strokeShape = polygon;
            
            SetPosition(vertices);
        }

        /// <summary>
        /// Each toggle starts from the current flag; the three handlers added here are removed in
        /// UnsubscribeFromInspector, and subscribing twice without unsubscribing would run a
        /// handler twice per change.
        /// </summary>
        public override void SubscribeToInspector(IMeasurementInspector inspector)
        {
            base.SubscribeToInspector(inspector);

            inspector.EnableToggleDrawLabelInsideShape(drawTextInsideShape);
            inspector.OnToggleDrawLabelInsideShapeChangeValue += OnInspector_ToggleDrawLabelInsideShapeChangeValue;

            inspector.EnableToggleSegmentsLength(ShowSegmentsLength);
            inspector.OnToggleSegmentsLengthChangeValue += OnInspector_ToggleSegmentsLengthChangeValue;

            inspector.EnableToggleTotalLength(showTotalLength);
            inspector.OnToggleTotalLengthChangeValue += OnInspector_ToggleTotalLengthChangeValue;
        }

        public override void UnsubscribeFromInspector(IMeasurementInspector inspector)
        {
            base.UnsubscribeFromInspector(inspector);

            inspector.OnToggleDrawLabelInsideShapeChangeValue -= OnInspector_ToggleDrawLabelInsideShapeChangeValue;
            inspector.OnToggleSegmentsLengthChangeValue -= OnInspector_ToggleSegmentsLengthChangeValue;
            inspector.OnToggleTotalLengthChangeValue -= OnInspector_ToggleTotalLengthChangeValue;
        }

        private void OnInspector_ToggleDrawLabelInsideShapeChangeValue(bool value)
        {
            drawTextInsideShape = value;
            RebuildTexts();
        }

        private void OnInspector_ToggleSegmentsLengthChangeValue(bool value)
        {
            ShowSegmentsLength = value;
        }

        private void OnInspector_ToggleTotalLengthChangeValue(bool value)
        {
            showTotalLength = value;
        }

        /// <summary>
        /// Prefix of the PlayerPrefs keys, e.g. Area_strokeColor, which keeps these settings apart
        /// from the Polyline shape's.
        /// </summary>
        private string saveKey
        {
            get { return "Area"; }
        }

        private string strokeColorSaveKey
        {
            get { return saveKey + "_strokeColor"; }
        }

        private string showSegmentsSaveKey
        {
            get { return saveKey + "_showSegments"; }
        }

        private string showTotalLengthSaveKey
        {
            get { return saveKey + "_showTotalLength"; }
        }

        private string drawLabelInsideShapeSaveKey
        {
            get { return saveKey + "_drawLabelInsideShape"; }
        }

        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
            PlayerPrefs.SetInt(showSegmentsSaveKey, ShowSegmentsLength ? 1 : 0);
            PlayerPrefs.SetInt(showTotalLengthSaveKey, showTotalLength ? 1 : 0);
            PlayerPrefs.SetInt(drawLabelInsideShapeSaveKey, drawTextInsideShape ? 1 : 0);
        }

        public override void LoadProps()
        {
            // Stroke, text and fill colours all read the stroke-colour key, so one stored value
            // sets all three; with nothing stored the defaults are colour 1, segment lengths
            // shown, total hidden and labels inside.
            eStrokeColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
            eTextColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
            eFillColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
            ShowSegmentsLength = PlayerPrefs.GetInt(showSegmentsSaveKey, 1) == 1;
            showTotalLength = PlayerPrefs.GetInt(showTotalLengthSaveKey, 0) == 1;
            drawTextInsideShape = PlayerPrefs.GetInt(drawLabelInsideShapeSaveKey, 1) == 1;
        }

        /// <summary>
        /// GetEdgePosAndDir gives the edge center and an offset. A point 0.001 along that offset is
        /// tested against the polygon, and if its inside state differs from drawTextInsideShape the
        /// label goes to center - dir instead. Example: labels are inside and the test point is
        /// outside, so false differs from true and the label is mirrored. RefreshTextSize runs in
        /// the callback that receives the measured width and height.
        /// </summary>
        protected override void RefreshTextMP(RectMarkupData text, float length, Edge edge, float tSize, int level = 0)
        {
            Vector2 center, dir;
            Measurements2DHelper.GetEdgePosAndDir(edge, tSize, out center, out dir, level);
            var newPos = center + dir;
            // The tiny step tests only which side of this edge the offset points to, not where the
            // full offset lands.
            var testPos = center + dir.normalized * 0.001f;

            if (polygon.polygon.IsPointInside(testPos) != drawTextInsideShape)
            {
                newPos = center - dir;
            }

            var upAngle = Measurements2DHelper.GetEdgeUpVectorAnle(edge);
            var str = GetLengthStr(length);

            mupView.GetTextLineExtents(str, tSize, (w, h) =>
            {
                RefreshTextSize(str, text, tSize, newPos, w, h, upAngle);
            });
        }

        public override Vector2[] GetHelpersPosition()
        {
            return new[] { vertices[0] };
        }

        /// <summary>
        /// The area text takes the last slot, so the total-length slot moves back by one when an
        /// area label exists. With 5 texts and both extras, area uses index 4 and total uses index
        /// 3. The total sits on the last edge, and level 1 is passed to GetEdgePosAndDir when
        /// segment labels are also shown.
        /// </summary>
        protected override void RefreshAdditionalTexts(float tsize)
        {
            var hasAreaText = TryToDrawAreaText(tsize);

            if (showTotalLength)
            {
                var idx = texts.Count - 1;

                if (hasAreaText)
                {
                    idx -= 1;
                }

                if (idx >= 0 && idx < texts.Count)
                {
                    var text = texts[idx];
                    var edge = edges[edges.Length - 1];
                    RefreshTextMP(text, totalLength, edge, tsize, ShowSegmentsLength ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Reads texts[Count - 1] without a check, so the extra slots must already exist. Returns
        /// true whenever the area slot was used, even when TryGetArea fails and the label is empty,
        /// which keeps the total-length index right.
        /// </summary>
        private bool TryToDrawAreaText(float tsize)
        {
            var hasAreaText = false;

            if (canDrawAreaText)
            {
                var texts = this.texts;
                var idx = texts.Count - 1;
                var text = texts[idx];
                float area = 0;
                var str = string.Empty;

                var pVertices = new Vector2[vertices.Length];

                // original vertices shouldn't be modified, working with copy
                Array.Copy(vertices, pVertices, vertices.Length);

                // Only the copy's y values are scaled, by imgSize.x / imgSize.y; e.g. with imgSize
                // 2000 by 1000, a y of 0.25 becomes 0.5.
                for (int i = 0; i < pVertices.Length; i++)
                {
                    pVertices[i].y *= imgSize.x / imgSize.y;
                }

                if (calculator.TryGetArea(pVertices, out area))
                {
                    // Math.Abs drops any negative sign from the computed area.
                    str = UnitsConverter.FormatAreaFeetToString(Math.Abs(area), true);
                }
                
                mupView.GetTextLineExtents(str, tsize, (w, h) =>
                {
                    RefreshTextSize(str, text, tsize, GetAreaTextPos(), w, h, 0);
                });

                hasAreaText = true;
            }

            return hasAreaText;
        }

        /// <summary>
        /// Returns the stored result unless InternalSetPosition has flagged it stale; in that case
        /// the pairwise test runs and its result is stored.
        /// </summary>
        private bool HasIntersectingEdges()
        {
            if (!needRecalcEdgeIntersetion)
            {
                return areAnyEdgesIntersecting;
            }

            areAnyEdgesIntersecting = AnyEdgesIntersecting();

            return areAnyEdgesIntersecting;
        }

        private bool areAnyEdgesIntersecting = false;
        private bool needRecalcEdgeIntersetion = false;

        /// <summary>
        /// Checks every ordered pair of edges, so each unordered pair is checked twice, O(n²),
        /// skipping pairs that are the same edge or neighbours.
        /// </summary>
        private bool AnyEdgesIntersecting()
        {
            for (int i = 0; i < edges.Length; i++)
            {
                for (int k = 0; k < edges.Length; k++)
                {
                    if (!IsIndexesNeigboursOrSame(i, k) && HasIntersect(edges[i], edges[k]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Neighbours differ by at most 1 in index, plus the wrap-around pair of the first and last
        /// edge. Example with 4 edges: (1, 2) and (0, 3) are neighbours, while (0, 2) are not.
        /// </summary>
        private bool IsIndexesNeigboursOrSame(int i, int k)
        {
            var dist = Mathf.Abs(i - k);
            
            if (
                i == k ||
                (i == 0 && k == edges.Length - 1) ||
                (i == edges.Length - 1 && k == 0)
            )
            {
                return true;
            }
            else
            {
                return dist <= 1;
            }
        }

        /// <summary>
        /// Each product multiplies the signed sides of one segment's endpoints relative to the
        /// other segment's line, and the segments cross when neither product is positive. Both zero
        /// counts as collinear with no crossing, while an endpoint on the other segment counts as a
        /// crossing. Example: a (0,0)-(2,2) and b (0,2)-(2,0) give d1 = 4 * -4 = -16 and d2 = -4 *
        /// 4 = -16, so the result is true.
        /// </summary>
        private bool HasIntersect(Edge a, Edge b)
        {
            float d1 = CounterClockwiseDir(a.p1, a.p2, b.p1) * CounterClockwiseDir(a.p1, a.p2, b.p2);
            float d2 = CounterClockwiseDir(b.p1, b.p2, a.p1) * CounterClockwiseDir(b.p1, b.p2, a.p2);

            if (d1 == 0 && d2 == 0)
                return false; // Collinear
            return d1 > 0 || d2 > 0 ? false : true;
        }

        /// <summary>
        /// Cross product of a-&gt;b and a-&gt;c: positive when c lies counter-clockwise of a-&gt;b,
        /// negative when clockwise, zero when collinear.
        /// </summary>
        private float CounterClockwiseDir(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y);
        }

        public override IRawData GetLineRawData()
        {
            polygon.SetMovable(false);
            return polygon.Convert2Raw();
        }

        /// <summary>
        /// New vertices can add or remove edge crossings, so the cached result is marked stale.
        /// </summary>
        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polygon.SetPosition(vertices);

            renderShapeChanged = true;
            needRecalcEdgeIntersetion = true;
        }

        private Vector2 GetAreaTextPos()
        {
            return MarkupHelper.Math2d.GetMassCenter(vertices);
        }

        /// <summary>
        /// A click hits when it is inside the polygon or within lineThreshold of any edge.
        /// </summary>
        protected override bool IsBoundsClicked(Vector2 pos)
        {
            var res = false;

            if (polygon.polygon.IsPointInside(pos))
            {
                res = true;
            }
            else
            {
                res = IsAnyEdgeClicked(pos);
            }

            return res;
        }

        private bool IsAnyEdgeClicked(Vector2 pos)
        {
            for (int i = 0; i < edges.Length; i++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(edges[i], pos, lineThreshold))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The intersection cache is left alone because a translation cannot change whether edges
        /// cross.
        /// </summary>
        protected override void InternalMove(Vector2 offset)
        {
            polygon.Move(offset);
        }

        /// <summary>
        /// Returns 0 to 2 and must match the slot order used in RefreshAdditionalTexts.
        /// </summary>
        protected override int GetCountOfAdditionalTexts()
        {
            var res = 0;

            if (canDrawAreaText)
            {
                res += 1;
            }

            if (showTotalLength)
            {
                res += 1;
            }

            return res;
        }
    }
}
