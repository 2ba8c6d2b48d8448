/*
 * Polyline measurement whose geometry lives in a PolylineMarkupData, which also serves as the
 * stroke part and as the composite's line part. It adds an optional total-length label after the
 * per-segment labels. That label is toggled from the inspector and stored in PlayerPrefs along
 * with the segment toggle and the color. Hit testing checks the distance to each edge against
 * lineThreshold.
 */
using UnityEngine;
using vim;
using aux;
using static aux.MarkupHelper;
using markup;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace Measurements2D
{
    public class OpenedMeasurementShape : MeasurementShape
    {        
        /// <summary>
        /// Setting showTotalLength rebuilds the labels at once, adding or removing the single total
        /// label.
        /// </summary>
        private bool _showTotalLength;
        private PolylineMarkupData polylineMP;

        public override string ShapeName => UserText.Measurements_Polyline;
        public override Vector2[] vertices => polylineMP.vertices;
        public override Edge[] edges => polylineMP.edges;

        private bool showTotalLength
        {
            get => _showTotalLength;
            set
            {
                _showTotalLength = value;
                RebuildTexts();
            }
        }

        public OpenedMeasurementShape(float widthPoints, Vector2[] vertices, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, IUIData uidata)
            : base(widthPoints, mupView, calculator, uidata)
        {
            // Built with the base's stroke thickness and set as strokeShape so that later style
            // changes reach it. SetPosition runs last so that the labels are built from the stored
            // geometry.
            polylineMP = new PolylineMarkupData(vertices, null) { strokeThickness = this.strokeThickness };
            this.strokeShape = polylineMP;
            this.compositeShape.AddShape(polylineMP, MeasurementCompositeShape.ePartType.Line);
            this.SetPosition(vertices);
        }
        
        public override void SubscribeToInspector(IMeasurementInspector inspector)
        {
            base.SubscribeToInspector(inspector);

            // The inspector toggles are set to the current values before the change handlers are
            // attached.
            inspector.EnableToggleSegmentsLength(ShowSegmentsLength);
            inspector.OnToggleSegmentsLengthChangeValue += OnInspector_ToggleSegmentsLengthChangeValue;
            inspector.EnableToggleTotalLength(showTotalLength);
            inspector.OnToggleTotalLengthChangeValue += OnInspector_ToggleTotalLengthChangeValue;
        }       

        public override void UnsubscribeFromInspector(IMeasurementInspector inspector)
        {
            base.UnsubscribeFromInspector(inspector);

            inspector.OnToggleSegmentsLengthChangeValue -= OnInspector_ToggleSegmentsLengthChangeValue;
            inspector.OnToggleTotalLengthChangeValue -= OnInspector_ToggleTotalLengthChangeValue;
        }

        private void OnInspector_ToggleSegmentsLengthChangeValue(bool value)
        {
            ShowSegmentsLength = value;
        }

        private void OnInspector_ToggleTotalLengthChangeValue(bool value)
        {
            showTotalLength = value;
        }

        #region PlayerPrefs

        /// <summary>
        /// The keys become "Polyline_strokeColor", "Polyline_showSegments" and
        /// "Polyline_showTotalLength".
        /// </summary>
        private string saveKey => "Polyline";
        private string strokeColorSaveKey => saveKey + "_strokeColor";
        private string showSegmentsSaveKey => saveKey + "_showSegments";
        private string showTotalLengthSaveKey => saveKey + "_showTotalLength";

        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
            PlayerPrefs.SetInt(showSegmentsSaveKey, ShowSegmentsLength ? 1 : 0);
            PlayerPrefs.SetInt(showTotalLengthSaveKey, showTotalLength ? 1 : 0);
        }

        /// <summary>
        /// The one stored color is applied to stroke, text and fill, matching the inspector
        /// handler. Without saved values, the defaults are blue, segment labels on and total off.
        /// Each toggle setter triggers its own RebuildTexts.
        /// </summary>
        public override void LoadProps()
        {
            eStrokeColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);
            eTextColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);
            eFillColor = (ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)ColorTypeEnum.Blue);

            ShowSegmentsLength = PlayerPrefs.GetInt(showSegmentsSaveKey, 1) == 1;
            showTotalLength = PlayerPrefs.GetInt(showTotalLengthSaveKey, 0) == 1;
        }
        #endregion

        /// <summary>
        /// With more than two vertices, returns the first and the second-to-last vertex, for
        /// example vertices[0] and vertices[2] for four vertices; otherwise it returns none.
        /// </summary>
        public override Vector2[] GetHelpersPosition()
        {                 
            if (vertices.Length > 2)
            {
                return new Vector2[]
                {
                    vertices[0],
                    vertices[vertices.Length - 2]
                };
            }
            else
            {
                return new Vector2[0];
            }
        }

        #region Position

        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polylineMP.SetPosition(vertices);
        }

        private Vector2 GetAreaTextPos()
        {
            return Math2d.GetMassCenter(vertices);
        }
        #endregion

        /// <summary>
        /// A click counts as a hit if it lies within lineThreshold of any edge; with no edges, it
        /// never hits.
        /// </summary>
        protected override bool IsBoundsClicked(Vector2 pos)
        {
            for (int i = 0; i < polylineMP.edges.Length; i++)
            {
                if (Math2d.IsPointNearLine(polylineMP.edges[i], pos, lineThreshold))
                    return true;                
            }

            return false;
        }

        protected override void InternalMove(Vector2 offset)
        {
            polylineMP.Move(offset);
        }

        /// <summary>
        /// The total label is the last rect, because GetCountOfTexts adds extra labels after the
        /// segment labels. It sits on the last edge at level 1 when segment labels are also shown,
        /// so the two labels on that edge are not placed at the same level.
        /// </summary>
        protected override void RefreshAdditionalTexts(float tsize)
        {
            if(showTotalLength)
            {
                var text = texts[texts.Count - 1];
                var edge = edges[edges.Length - 1];
                RefreshTextMP(text, totalLength, edge, tsize, ShowSegmentsLength ? 1 : 0);
            }
        }

        protected override int GetCountOfAdditionalTexts()
        {
            if (!showTotalLength)
                return 0;

            return 1;
        }

        /// <summary>
        /// The line is marked non-movable before it is converted.
        /// </summary>
        public override IRawData GetLineRawData()
        {
            polylineMP.SetMovable(false);
            return polylineMP.Convert2Raw();
        }
    }
}
