/*
 * Measures the angle at the middle vertex of a three-point polyline and places a label showing it.
 * The polyline is both the stroke and the only Line part of the composite shape, so moving,
 * repositioning, hit testing and raw export all act on it directly. When there are exactly three
 * vertices, one extra text is requested from the base class. RefreshAdditionalTexts then fills the
 * last text with the formatted angle and picks one of three placement rules by angle size. It
 * measures the text and passes the chosen position on to RefreshTextSize.
 */
using UnityEngine;
using markup;
using MC = Measurements2D.MeasurementCompositeShape;
using markup.create;

namespace Measurements2D
{
    public class AngleMeasurementShape : MeasurementShape
    {
        /// <summary>
        /// Growth per caption character, in text-size units, of the label's distance from the apex,
        /// so longer captions sit farther out.
        /// </summary>
        private const float CHAR_SIZE = 0.1f;
        private const float LABEL_STATIC_DIST = 2f;
        private const float LABEL_DYNAMIC_POS_COEF = 1.2f;
        private const float LABEL_DYNAMIC_ADDITIONAL_DIST = 1.5f;

        private PolylineMarkupData polyline;
        /// <summary>
        /// Stays empty, so the shape exposes no helper handles.
        /// </summary>
        private Vector2[] helpersPos = new Vector2[0];

        public override string ShapeName
        {
            get { return aux.UserText.Measurements_Angle; }
        }

        public override Vector2[] vertices
        {
            get { return polyline.vertices; }
        }

        public override Edge[] edges
        {
            get { return polyline.edges; }
        }

        public override bool ShowSegmentsLength
        {
            get { return false; }
        }

        public override bool CanAngleSnappingOnTablet
        {
            get { return false; }
        }

        public AngleMeasurementShape(float widthPoints, Vector2[] vertices, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, IUIData uidata)
          : base(widthPoints, mupView, calculator, uidata)
        {
            polyline = new PolylineMarkupData(vertices);
            // Copies the base stroke thickness into the polyline. Registering it as a Line part
            // puts it at the front of the composite's part list.
            polyline.strokeThickness = strokeThickness;

            strokeShape = polyline;

            compositeShape.AddShape(polyline, MC.ePartType.Line);
        }

        private string saveKey
        {
            get { return "Angle"; }
        }

        private string strokeColorSaveKey
        {
            get { return saveKey + "_strokeColor"; }
        }

        public override void SaveProps()
        {
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
        }

        public override void LoadProps()
        {
            // All three colours are read from the stroke-colour key and default to Yellow when it
            // was never saved.
            eStrokeColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)vim.ColorTypeEnum.Yellow);
            eTextColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)vim.ColorTypeEnum.Yellow);
            eFillColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)vim.ColorTypeEnum.Yellow);
        }

        public override Vector2[] GetHelpersPosition()
        {
            return helpersPos;
        }

        public override IRawData GetLineRawData()
        {
            // The live polyline stays immovable after this call, not only in the returned data.
            polyline.SetMovable(false);
            return polyline.Convert2Raw();
        }

        protected override int GetCountOfAdditionalTexts()
        {
            if (vertices.Length != 3)
                return 0;

            return 1;
        }

        protected override void RefreshAdditionalTexts(float tsize)
        {
            if (vertices.Length == 3)
            {
                var texts = this.texts;
                // The angle label is the last text, matching the single extra text requested in
                // GetCountOfAdditionalTexts.
                var t = texts[texts.Count - 1];

                // Vertex 1 is the apex, and both legs are measured from it.
                var v1 = this.vertices[0] - this.vertices[1];
                var v2 = this.vertices[2] - this.vertices[1];

                // The average of the two unit legs points along the bisector. For a straight
                // 180-degree angle it is zero, normalizing gives zero, and the label lands on the
                // apex.
                var direction = (v1.normalized + v2.normalized) / 2;

                // Dynamic placement never pushes the label beyond the shorter leg.
                var maximum = Mathf.Min(v1.magnitude, v2.magnitude);

                float angle = aux.MarkupHelper.Math2d.AngleRad(v1, v2) * Mathf.Rad2Deg;
                // Folds a reflex result back into 0..180; for example, 300 becomes 60.
                if (angle > 180)
                    angle = 360 - angle;

                string txt = UnitsConverter.FormatAngleToString(angle, (settings.AngularUnitsEnum)SettingsServiceBase.Instance.CurrentSettings.AngularUnits, settings.MeterAccuracyEnum.METER_001, true);
                Vector2 pos;

                // Angles of 70 or more use a fixed distance along the bisector. Angles below 23
                // put the label just above or below the apex. Angles in between use a distance
                // that grows as the angle narrows, through the cotangent.
                if (angle >= 70)
                {
                    pos = GetAngleTextPos(direction, tsize, txt.Length);
                }
                else if (angle < 23)
                {
                    var angleBase = aux.MarkupHelper.Math2d.AngleRad(direction, new Vector2(1, 0)) * Mathf.Rad2Deg;
                    pos = GetPointUnderCenter(tsize, angleBase > 180);
                }
                else
                {
                    pos = GetAngleForLessThan45deg(direction, angle * Mathf.Deg2Rad, tsize, maximum, txt.Length);
                }

                // The text extents arrive through the callback and are passed, with the already
                // computed position, to RefreshTextSize.
                mupView.GetTextLineExtents(txt, tsize, (w, h) => RefreshTextSize(txt, t, tsize, pos, w, h, 0));
            }
        }

        private Vector2 GetPointUnderCenter(float tsize, bool under)
        {
            // Offsets the apex vertically by one text size; passing under flips the offset
            // downward.
            return this.vertices[1] + new Vector2(0, 1) * (under ? -1 : 1) * tsize;
        }

        private Vector2 GetAngleForLessThan45deg(Vector2 dir, float angleRad, float tSize, float maxLength, int captionLength)
        {
            // At 45 degrees the cotangent is 1, so k = 1.2. With a 6-character caption the
            // distance is (1.2 + 1.5 + 0.6) × tSize = 3.3 × tSize, before clamping to maxLength.
            var k = LABEL_DYNAMIC_POS_COEF * (1 / Mathf.Tan(angleRad));

            dir = dir.normalized * k * tSize + dir.normalized * (LABEL_DYNAMIC_ADDITIONAL_DIST + captionLength * CHAR_SIZE) * tSize;

            if (dir.magnitude > maxLength)
                dir = dir.normalized * maxLength;

            return this.vertices[1] + dir;
        }

        private Vector2 GetAngleTextPos(Vector2 dir, float tSize, int captionLength)
        {
            // A 6-character caption gives (2 + 0.6) × tSize = 2.6 × tSize from the apex along the
            // bisector.
            return this.vertices[1] + dir.normalized * (LABEL_STATIC_DIST + captionLength * CHAR_SIZE) * tSize;
        }

        protected override void InternalMove(Vector2 offset)
        {
            polyline.Move(offset);
        }

        protected override void InternalSetPosition(Vector2[] vertices)
        {
            polyline.SetPosition(vertices);
        }

        protected override bool IsBoundsClicked(Vector2 pos)
        {
            // A click counts as a hit when it lies within lineThreshold of any edge; the area
            // between the legs is not tested.
            for (int i = 0; i < polyline.edges.Length; i++)
            {
                if (aux.MarkupHelper.Math2d.IsPointNearLine(polyline.edges[i], pos, this.lineThreshold))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
