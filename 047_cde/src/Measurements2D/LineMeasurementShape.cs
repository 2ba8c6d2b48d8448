/*
 * A ruler measurement drawn as a single arrow with heads at both ends, where arrowMP holds the
 * only geometry. Vertices and edges are rebuilt from arrowMP's end points on every read.
 * Positioning, moving and hit testing act on arrowMP directly. Its stroke color is saved in
 * PlayerPrefs under a "Ruler" key.
 */
using UnityEngine;
using aux;
using markup;
using markup.create;
namespace Measurements2D
{
    public class LineMeasurementShape : MeasurementShape
    {
        private ArrowMarkupData arrowMP;
        public override string ShapeName { get => UserText.Measurements_Ruler; }
        /// <summary>
        /// A new array is built on each read, so writing into it leaves the shape unchanged.
        /// </summary>
        public override Vector2[] vertices => new Vector2[] { arrowMP.position.p1, arrowMP.position.p2 };
        public override Edge[] edges => new Edge[] { arrowMP.position };
        public LineMeasurementShape(float widthPoints, Vector2[] vertices, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, markup.IUIData uidata) : base(widthPoints, mupView, calculator, uidata)
        {
            // Created before anything else because vertices, edges and the position overrides all
            // read or write it. Both ends get the same arrowhead type.
            arrowMP = new ArrowMarkupData(vertices[0], vertices[1], null) { eArrowStart = markup.ArrowheadTypeEnum.Type4, eArrowEnd = markup.ArrowheadTypeEnum.Type4 };
            arrowMP.strokeThickness = strokeThickness;
            strokeShape = arrowMP;
            compositeShape.AddShape(arrowMP, MeasurementCompositeShape.ePartType.Line);
            SetPosition(vertices);
        }
        string saveKey { get => "Ruler"; }
        string strokeColorSaveKey { get => saveKey + "_strokeColor"; }
        public override void SaveProps()
        {
            // Stored as the enum's integer value.
            PlayerPrefs.SetInt(strokeColorSaveKey, (int)eStrokeColor);
        }

        public override void LoadProps()
        {
            // Defaults to red when nothing has been saved.
            eStrokeColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)vim.ColorTypeEnum.Red);
            eTextColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)vim.ColorTypeEnum.Red);
            eFillColor = (vim.ColorTypeEnum)PlayerPrefs.GetInt(strokeColorSaveKey, (int)vim.ColorTypeEnum.Red);
        }
        public override Vector2[] GetHelpersPosition()
        {
            // The ruler shows no extra helper handles.
            return new Vector2[] { };
        }
        protected override void InternalSetPosition(Vector2[] vertices)
        {
            // Only the first two entries are used, so at least two are required.
            arrowMP.SetPosition(vertices[0], vertices[1]);
            renderShapeChanged = true;
        }
        private Vector2 GetAreaTextPos()
        {
            return MarkupHelper.Math2d.GetMassCenter(vertices);
        }
        protected override bool IsBoundsClicked(Vector2 pos)
        {
            // A click counts when it falls within lineThreshold of the segment between the two
            // ends.
            return MarkupHelper.Math2d.IsPointNearLine(arrowMP.position, pos, lineThreshold);
        }
        protected override void InternalMove(Vector2 offset)
        {
            arrowMP.SetPosition(arrowMP.position.p1 + offset, arrowMP.position.p2 + offset);
        }
        protected override int GetCountOfAdditionalTexts()
        {
            return 0;
        }

        public override markup.IRawData GetLineRawData()
        {
            // The arrow stays non-movable after this call, not just in the returned data.
            arrowMP.SetMovable(false);
			return arrowMP.Convert2Raw();
        }
    }
}
