/*
 * Base for 2D measurement markups: subclasses supply vertices, edges, hit testing and movement,
 * while this class turns edge lengths into text labels and forwards drawing calls to a
 * MeasurementCompositeShape that holds the line part and every label part. SetPosition, Move and
 * the ShowSegmentsLength setter all end in RebuildTexts. RebuildTexts sizes the label list to
 * GetCountOfTexts, rescales each edge by the image aspect ratio, asks the SheetDistanceCalculator
 * for lengths and places each label through a text-extent callback. Style properties write through
 * to strokeShape when a subclass has set it, and they flag renderShapeChanged so the composite
 * redraws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using markup;
using vim;
using Marker = vim.Marker;
using static aux.MarkupHelper;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace Measurements2D
{
    public abstract class MeasurementShape : IDrawbleMarkup
    {
        public abstract UnityEngine.Vector2[] vertices { get; }
        public abstract Edge[] edges { get; }
        /// <summary>
        /// Hit distance used by subclasses in IsBoundsClicked: half the stroke plus _lineThreshold
        /// divided by imgSize.x. With a stroke of 0.002 and an image 1200 wide, that is 0.001 + 6 /
        /// 1200 = 0.006.
        /// </summary>
        public float lineThreshold => strokeThickness * 0.5f + _lineThreshold / imgSize.x;
        public virtual bool CanAngleSnappingOnTablet => true;        
        protected float _lineThreshold = 6f;

        private bool _showFragmentsLength = true;
        /// <summary>
        /// Setting it rebuilds the labels at once. GetCountOfTexts counts one label per edge only
        /// while this is on, so the rebuild adds or removes label rects.
        /// </summary>
        public virtual bool ShowSegmentsLength
        {
            get => _showFragmentsLength;
            set
            {
                _showFragmentsLength = value;
                RebuildTexts();
            }
        }

        /// <summary>
        /// Label rects, with the segment labels first in edge order, then any labels counted by
        /// GetCountOfAdditionalTexts; each one is also a Text part of compositeShape.
        /// </summary>
        protected List<RectMarkupData> texts = new List<RectMarkupData>();
        
        /// <summary>
        /// Sum of the calculated edge lengths from the last RebuildTexts, or zero when that rebuild
        /// cleared it; subclasses read it in RefreshAdditionalTexts.
        /// </summary>
        protected float totalLength;
        public bool IsCreating;
        /// <summary>
        /// Set by subclasses to their line part; the style setters copy changes onto it whenever it
        /// is not null.
        /// </summary>
        protected SingleShapeData strokeShape;
        protected MeasurementCompositeShape compositeShape;
        
        protected readonly SheetDistanceCalculator calculator;
        protected IUIData uidata;
        protected float widthPoints;
        protected readonly MarkupsViewDecorator mupView;
        
        public MeasurementShape(float widthPoints, MarkupsViewDecorator mupView, SheetDistanceCalculator calculator, IUIData uidata)
        {            
            this.widthPoints = widthPoints;
            this.uidata = uidata;            
            this.calculator = calculator;
            this.mupView = mupView;
            // compositeShape must exist before strokeThickness is assigned below, because that
            // setter writes renderShapeChanged through to it.
            compositeShape = new MeasurementCompositeShape();

            // Example: widthPoints 600 gives 12 / 600 * 0.1 = 0.002.
            strokeThickness = 12.0f / widthPoints * 0.1f;
        }
        
        public abstract string ShapeName { get; }        
        protected virtual bool isShapeClosed => false;

        #region UI

        public virtual void SubscribeToInspector(IMeasurementInspector inspector)
        {
            inspector.OnColorChanged += Inspector_ColorChangedHandler;
        }

        public virtual void UnsubscribeFromInspector(IMeasurementInspector inspector)
        {
            inspector.OnColorChanged -= Inspector_ColorChangedHandler;
        }

        /// <summary>
        /// One inspector color applies to stroke, text and fill alike, and SaveProps then persists
        /// the choice.
        /// </summary>
        private void Inspector_ColorChangedHandler(ColorTypeEnum color)
        {
            eStrokeColor = color;
            eTextColor = color;
            eFillColor = color;

            SaveProps();
        }

        #region PlayerPrefs

        public abstract void SaveProps();
        public abstract void LoadProps();
        
        #endregion
        
        #endregion

        #region Position

        public abstract Vector2[] GetHelpersPosition();
        
        /// <summary>
        /// Geometry is updated first so that RebuildTexts reads the new vertices and edges.
        /// </summary>
        public void SetPosition(Vector2[] vertices)
        {
            InternalSetPosition(vertices);
            RebuildTexts();
        }            

        protected abstract void InternalSetPosition(Vector2[] vertices);
        
        #endregion

        #region Texts
        
        /// <summary>
        /// Trims from the end so that surviving labels keep their index, which matches their edge
        /// index. New rects start at vertices[0] with zero size and no stroke or opacity, and
        /// RefreshTextSize later gives them text, size and position. This needs at least one
        /// vertex, which RebuildTexts checks before calling it.
        /// </summary>
        protected void ReinstantiateTextRectMarkups(int neededTexts)
        {
            while (texts.Count > neededTexts)
            {
                var lastRect = texts[texts.Count - 1];
                texts.RemoveAt(texts.Count - 1);
                mupView.MarkupsView.RemoveMarkup(lastRect);
                compositeShape.RemoveShape(lastRect);
            }
            while (texts.Count < neededTexts)
            {
                RectMarkupData u = new RectMarkupData(eRectType.TEXT, vertices[0], Vector2.zero, 0, 0, null);
                u.eOpacity = OpacityTypeEnum.None;
                u.eStrokeType = LineTypeEnum.None;
                u.eTextColor = eTextColor;
                u.textAlignment = TextAlignmentEnum.Center;
                texts.Add(u);
                compositeShape.AddShape(u, MeasurementCompositeShape.ePartType.Text);
            }
        }

        /// <summary>
        /// Drops every label from the view and the composite and empties the list; the next
        /// RebuildTexts recreates as many as GetCountOfTexts asks for.
        /// </summary>
        public void ClearText()
        {
            foreach (var text in texts)
            {
                mupView.MarkupsView.RemoveMarkup(text);
                compositeShape.RemoveShape(text);
            }
            texts.Clear();
        }

        public void RebuildTexts()
        {
            // Label size is 12 units of 1 / widthPoints, kept between one such unit and 100 of
            // them. For widthPoints 600, that is 0.02 within the range 0.00167 to 0.1667.
            float t_size = 12.0f / widthPoints;
            var pixel = 1.0f / widthPoints;
            var maxTSize = 100.0f * pixel;
            t_size = Mathf.Clamp(t_size, pixel, maxTSize);
            // Labels are laid out only when there are at least two vertices and a known image
            // size; RefreshAdditionalTexts still runs either way.
            if (vertices.Length > 1 && imgSize != Vector2.zero)
            {
                var textsCount = GetCountOfTexts();
                if (textsCount != texts.Count)
                {
                    ReinstantiateTextRectMarkups(textsCount);
                }               

                totalLength = 0;                

                // Works on copies so the shape's own edges stay unchanged. Each y is multiplied by
                // the width-to-height ratio, so on a 2000x1000 image an edge from (0,0.1) to
                // (0,0.3) is measured as (0,0.2) to (0,0.6).
                Edge[] edgesCopy = new Edge[edges.Length];
                for (int i = 0; i < edges.Length; i++)
                {
                    var edgeP1 = edges[i].p1;
                    var edgeP2 = edges[i].p2;
                    edgeP1.y *= imgSize.x / imgSize.y;
                    edgeP2.y *= imgSize.x / imgSize.y;

                    edgesCopy[i] = new Edge(edgeP1, edgeP2);
                }

                bool success = calculator.TryCalculate(edgesCopy, out var distances);
                // A failed calculation shows no lengths: zero distances give empty labels.
                if (!success)
                    distances = new float[edges.Length];
                // True once the shape has three or more vertices; a two-vertex shape keeps
                // totalLength at zero.
                bool quitLastLengthPrint = vertices.Length > 2;

                // Label i shows the length of edge i. With lengths 2 and 3, the running total
                // becomes 5.
                for (int i = 0; i < distances.Length; ++i)
                {
                    totalLength += distances[i];
                    if (ShowSegmentsLength)
                    {
                        RefreshTextMP(texts[i], distances[i], edges[i], t_size);
                    }
                }

                // totalLength is cleared for a closed shape that is still being created and for
                // any shape with two vertices or fewer, so GetLengthStr then gives an empty total.
                if ((IsCreating && isShapeClosed) || !quitLastLengthPrint)
                { 
                    totalLength = 0;
                }
            }

            RefreshAdditionalTexts(t_size);
        }

        protected virtual void RefreshAdditionalTexts(float tsize) {}

        /// <summary>
        /// Example: a four-edge shape with segment labels on and one additional label needs 5
        /// rects; with segment labels off, it needs 1.
        /// </summary>
        private int GetCountOfTexts()
        {
            int count = 0;
            
            if (ShowSegmentsLength)
                count += edges.Length;

            count += GetCountOfAdditionalTexts();

            return count;
        }

        protected abstract int GetCountOfAdditionalTexts();

        /// <summary>
        /// Zero and negative distances give an empty string, so failed calculations and cleared
        /// totals leave blank labels.
        /// </summary>
        protected string GetLengthStr(float distance)
        {
            string distanceStr = "";
            if (distance > 0)
            {
                distanceStr = UnitsConverter.FormatLengthToString(Math.Abs(distance));
            }

            return distanceStr;
        }

        /// <summary>
        /// Places the label under the edge, turned to the edge's up-vector angle. The level
        /// argument lets a second label on the same edge be placed apart from the first. The text
        /// is sized once the view reports its extents through the callback.
        /// </summary>
        protected virtual void RefreshTextMP(RectMarkupData text, float length, Edge edge, float tSize, int level = 0)
        {
            var newPosition = Measurements2DHelper.GetPointUnderLine(edge, tSize, level);
            var angle = Measurements2DHelper.GetEdgeUpVectorAnle(edge);
            var str = GetLengthStr(length);

            mupView.GetTextLineExtents(str, tSize, (w, h) => { RefreshTextSize(str, text, tSize, newPosition, w, h, angle); }
            );
        }

        /// <summary>
        /// The null check covers a label passed in as null. The box is the text extents plus 1.2
        /// text sizes in width and one text size in height: a size of 0.02 with extents of 0.1 x
        /// 0.03 gives 0.124 x 0.05.
        /// </summary>
        protected void RefreshTextSize(string str, RectMarkupData text, float tsize, Vector2 pos, float w, float h, float angle)
        {
            if (text != null)
            {
                text.text = str;
                text.textSize = tsize;
                text.SetPosition(pos, new Vector2(1.2f * text.textSize + w, 1.0f * text.textSize + h), angle);
            }
        }

        #endregion

        #region Common

        /// <summary>
        /// Enum values are passed as their integer codes, together with the current stroke
        /// thickness.
        /// </summary>
        protected Marker.MarkupStroke GetVimStroke()
        {
            return new Marker.MarkupStroke((int)eStrokeColor, strokeThickness, (int)eStrokeType);
        }

        /// <summary>
        /// Axis-aligned box around the vertices only; the labels are not included.
        /// </summary>
        public Rect GetBounds()
        {
            return Math2d.CalculateAABB(vertices);
        }

        #endregion

        #region IDrawbleMarkup

        /// <summary>
        /// Drawing state and the calls below are delegated to compositeShape, which holds the line
        /// part and all label parts.
        /// </summary>
        public bool UpdateRenderShape { get => compositeShape.UpdateRenderShape; set=> compositeShape.UpdateRenderShape = value; }
        public bool renderShapeChanged { get => compositeShape.renderShapeChanged; set => compositeShape.renderShapeChanged = value; }
        public int partsCount => compositeShape.partsCount;
        public Vector2 imgSize => compositeShape.imgSize;
        public bool selectionChanged { get => compositeShape.selectionChanged; set => compositeShape.selectionChanged = value; }
        public bool Movable { get; private set; }
        public bool CanEditText { get; private set; }

        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            return compositeShape.GetRenderData();
        }

        /// <summary>
        /// Blank labels, such as those for zero or failed lengths, are skipped, and each exported
        /// label is set to non-editable first.
        /// </summary>
        public void AddTextsRawDataToList(List<IRawData> list)
        {
            foreach(var textMarkup in texts)
            {
                if(string.IsNullOrWhiteSpace(textMarkup.text))
                    continue;

                textMarkup.SetCanEditText(false);
                list.Add(textMarkup.Convert2Raw());
            }
        }

        public void AddLinesRawDataToList(List<IRawData> list)
        {
            list.Add(GetLineRawData());
        }

        public abstract IRawData GetLineRawData();

        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            return compositeShape.UpdateIn(holder, mupView);
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            return compositeShape.ChangeMarkupLayerIn(holder, mupView, layer);
        }

        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            compositeShape.RemoveMarkupPartsIn(holder, mupView);
        }
        
        /// <summary>
        /// Texts are shifted with the geometry, and RebuildTexts then recomputes their positions
        /// and lengths from the moved edges.
        /// </summary>
        public void Move(Vector2 offset)
        {            
            InternalMove(offset);
            foreach(var textMarkup in texts)
            {
                textMarkup.Move(offset);
            }
            RebuildTexts();
        }

        protected abstract void InternalMove(Vector2 offset);
        
        /// <summary>
        /// The shape itself is not a text element; its labels are separate parts of compositeShape.
        /// </summary>
        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate() { return null; }
        public bool IsTextElement() { return false; }

        public void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            compositeShape.RefreshWithTextExtents(tWidth, tHeight);
        }
        
        public void OnBeforeRender()
        {
            compositeShape.OnBeforeRender();
        }

        public void ChangeImageSize(Vector2 size)
        {
            compositeShape.ChangeImageSize(size);
        }

        public bool IsClicked(Vector2 pos)
        {
            return IsBoundsClicked(pos);
        }

        protected abstract bool IsBoundsClicked(Vector2 pos);

        public void ClearView()
        {
            compositeShape.ClearView();
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Builds a markup record that holds only the stroke and the vertices as line points; the
        /// arrow, fill, rect and text stay null.
        /// </summary>
        protected vim.Marker.Markup Convert2Vim()
        {
            var symbol = (Marker.MarkupType)8;

            Marker.MarkupArrow arrow = null;

            Marker.MarkupStroke stroke = GetVimStroke();

            Marker.MarkupFill fill = null;

            Marker.MarkupRect rect = null;

            Marker.MarkupText text = null;

            List<Marker.Vector2> localMarkupLinePoints = new List<Marker.Vector2>();
            for(int i = 0; i < vertices.Length; i++)
            {
                localMarkupLinePoints.Add(new Marker.Vector2 { x = vertices[i].x, y = vertices[i].y });
            }

            return new Marker.Markup(symbol, rect, fill, stroke, text, arrow, localMarkupLinePoints, false);
        }
        
        /// <summary>
        /// Carries the CanEditText and Movable flags onto the raw record.
        /// </summary>
        public IRawData Convert2Raw()
        {
            var ret = MarkupHelper.CreateRaw(Convert2Vim());
            ret.textEditable = CanEditText;
            ret.lineMoveable = Movable;
            return ret;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Each style setter below acts only on a real change: it stores the value, copies it to
        /// strokeShape when that is set, and flags renderShapeChanged for a redraw.
        /// </summary>
        public float strokeThickness
        {
            get => _strokeThickness;
            set
            {
                if (_strokeThickness != value)
                {
                    _strokeThickness = value;
                    if (strokeShape != null) strokeShape.strokeThickness = value;
                    renderShapeChanged = true;
                }
            }
        }
        /// <summary>
        /// Starting value; the constructor replaces it with a width-based thickness.
        /// </summary>
        private float _strokeThickness = 0.0001f;

        public Color strokeColor => ColorsDef.ConvertToColor(_eStrokeColor);

        public ColorTypeEnum eStrokeColor
        {
            get => _eStrokeColor;
            set
            {
                if (_eStrokeColor != value)
                {
                    _eStrokeColor = value;
                    if (strokeShape != null) strokeShape.eStrokeColor = value;
                    renderShapeChanged = true;
                }
            }
        }
        private ColorTypeEnum _eStrokeColor = ColorTypeEnum.Blue;

        public LineTypeEnum eStrokeType
        {
            get => _eStrokeType;
            set
            {
                if (_eStrokeType != value)
                {
                    _eStrokeType = value;
                    if (strokeShape != null) strokeShape.eStrokeType = value;
                    renderShapeChanged = true;
                }
            }
        }
        private LineTypeEnum _eStrokeType = LineTypeEnum.Type1;

        public Color fillColor => ColorsDef.ConvertToColor(_eFillColor);

        public ColorTypeEnum eFillColor
        {
            get => _eFillColor;
            set
            {
                if (_eFillColor != value)
                {
                    _eFillColor = value;
                    if (strokeShape != null) strokeShape.eFillColor = value;
                    renderShapeChanged = true;
                }
            }
        }
        private ColorTypeEnum _eFillColor;

        public float opacity => opacityValues[eOpacity];

        public OpacityTypeEnum eOpacity
        {
            get => _eOpacity;
            set
            {
                if (_eOpacity != value)
                {
                    _eOpacity = value;
                    if (strokeShape != null) strokeShape.eOpacity = value;
                    renderShapeChanged = true;
                }
            }
        }
        private OpacityTypeEnum _eOpacity;

        public TextStyleEnum textStyle
        {
            get => _eTextStyle;
            set
            {
                if (_eTextStyle != value)
                {
                    _eTextStyle = value;
                    // Text style and text color go to every label rect rather than to strokeShape.
                    texts?.ForEach(t => t.textStyle = value);
                    renderShapeChanged = true;
                }
            }
        }
        private TextStyleEnum _eTextStyle;

        public Color textColor => ColorsDef.ConvertToColor(_eTextColor);

        public ColorTypeEnum eTextColor
        {
            get => _eTextColor;
            set
            {
                if (_eTextColor != value)
                {
                    _eTextColor = value;
                    texts?.ForEach(t => t.eTextColor = value);
                    renderShapeChanged = true;
                }
            }
        }
        /// <summary>
        /// New label rects copy this color when ReinstantiateTextRectMarkups creates them.
        /// </summary>
        private ColorTypeEnum _eTextColor = ColorTypeEnum.Blue;
        #endregion
    }
}
