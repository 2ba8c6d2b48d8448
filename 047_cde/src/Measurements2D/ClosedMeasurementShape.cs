/*
 * Models a closed polyline measurement: a PolygonMarkupData outline with per-edge length labels
 * and an optional total-length label, but no area label. The polygon backs vertices and edges and
 * is the stroke shape. Inspector toggles and LoadProps set the label flags. The single optional
 * extra slot is the last entry of texts, which RefreshAdditionalTexts fills when showTotalLength
 * is on.
 */
using aux;
using markup;
using System;
using UnityEngine;
using markup.create;

namespace Measurements2D
{
    public class ClosedMeasurementShape : MeasurementShape
    {
        public override string ShapeName
        {
            get
            {
                return UserText.Measurements_Polyline;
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
        /// Each assignment calls RebuildTexts, since the flag decides whether
        /// GetCountOfAdditionalTexts reports the extra slot.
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
        /// Chooses whether edge labels sit on the inner or outer side of the outline; RefreshTextMP
        /// reads it.
        /// </summary>
        private bool drawTextInsideShape = true;

        private PolygonMarkupData polygon;

        public ClosedMeasurementShape(
            float widthPoints, 
            Vector2[] vertices, 
            MarkupsViewDecorator mupView, 
            SheetDistanceCalculator calculator, 
            IUIData uidata)
            : base(widthPoints, mupView, calculator, uidata)
        {
            // Unlike AreaMeasurementShape, opacity and fill colour are not copied to the polygon;
            // only stroke thickness is.
            polygon = new PolygonMarkupData(vertices, null);
            compositeShape.AddShape(polygon, MeasurementCompositeShape.ePartType.Line);
            polygon.strokeThickness = this.strokeThickness;
            strokeShape = polygon;

            SetPosition(vertices);
        }

        /// <summary>
        /// Prefix of the PlayerPrefs keys, e.g. Polyline_showSegments, distinct from the Area
        /// prefix.
        /// </summary>
        private string saveKey
        {
            get { return "Polyline"; }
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
            // Text and fill colours reuse the stroke-colour key, so one stored value sets all
            // three; the defaults are colour 1, segments shown, total hidden and labels inside.
            eStrokeColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
            eTextColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
            eFillColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, 1);
            ShowSegmentsLength = PlayerPrefs.GetInt(showSegmentsSaveKey, 1) == 1;
            showTotalLength = PlayerPrefs.GetInt(showTotalLengthSaveKey, 0) == 1;
            drawTextInsideShape = PlayerPrefs.GetInt(drawLabelInsideShapeSaveKey, 1) == 1;
        }

        /// <summary>
        /// Toggles start from the current flags, and each subscribe needs a matching
        /// UnsubscribeFromInspector call, otherwise a handler runs once per extra subscription.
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

        /// <summary>
        /// drawTextInsideShape has no setter, so RebuildTexts is called here.
        /// </summary>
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
        /// A point 0.001 along the offset from the edge center decides the side: when its inside
        /// state differs from drawTextInsideShape, the label moves to center - dir. Example: labels
        /// are set outside and the test point is inside, so true differs from false and the label
        /// flips. RefreshTextSize runs in the callback that receives the text width and height.
        /// </summary>
        protected override void RefreshTextMP(RectMarkupData text, float length, Edge edge, float tSize, int level = 0)
        {
            Vector2 center, dir;
            Measurements2DHelper.GetEdgePosAndDir(edge, tSize, out center, out dir, level);
            var newPos = center + dir;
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

        /// <summary>
        /// One helper at the first vertex; with no vertices this throws IndexOutOfRangeException.
        /// </summary>
        public override Vector2[] GetHelpersPosition()
        {
            return new[] { vertices[0] };
        }

        /// <summary>
        /// With no area label, the total-length label always uses the last slot of texts and is
        /// placed along the last edge. Level 1 is passed when segment labels are shown, else 0, and
        /// the bounds check skips an empty list.
        /// </summary>
        protected override void RefreshAdditionalTexts(float tsize)
        {
            if (showTotalLength)
            {
                var idx = texts.Count - 1;

                if (idx >= 0 && idx < texts.Count)
                {
                    var text = texts[idx];
                    var edge = edges[edges.Length - 1];
                    RefreshTextMP(text, totalLength, edge, tsize, ShowSegmentsLength ? 1 : 0);
                }
            }
        }

        public override IRawData GetLineRawData()
        {
            polygon.SetMovable(false);
            return polygon.Convert2Raw();
        }

        /// <summary>
        /// Unlike the area shape, there is no intersection cache to invalidate here.
        /// </summary>
        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polygon.SetPosition(vertices);

            renderShapeChanged = true;
        }

        private Vector2 GetAreaTextPos()
        {
            return MarkupHelper.Math2d.GetMassCenter(vertices);
        }

        /// <summary>
        /// A hit is a point inside the polygon or within lineThreshold of any edge.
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

        protected override void InternalMove(Vector2 offset)
        {
            polygon.Move(offset);
        }

        /// <summary>
        /// Returns 0 or 1, matching the single slot that RefreshAdditionalTexts fills.
        /// </summary>
        protected override int GetCountOfAdditionalTexts()
        {
            var res = 0;

            if (showTotalLength)
            {
                res += 1;
            }

            return res;
        }
    }
}
