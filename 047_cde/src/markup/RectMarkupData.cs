/*
 * Rectangle-like markup geometry used for rects, ellipses and text boxes. Center, size and
 * rotation are stored with a four-corner polygon that SetPosition rebuilds, and that polygon
 * drives hit testing and bounds. The same data converts back to a vim Markup, wrapped in
 * RawRectMarkupData, for saving, and fills VectorDocumentProcessor.MarkupData for rendering. Text
 * boxes can grow to fit measured text through RefreshWithTextExtents. A sealed subclass fixes the
 * fill color at construction.
 */
using Shared;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using static VectorDocumentProcessor;
using aux;
using vim;
using static vim.Marker;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    /// <summary>
    /// CENTER_TOP has no branch of its own in Convert2Vim or UpdateRenderData, so it is saved and
    /// rendered as a plain rect.
    /// </summary>
    public enum eRectType
    {
        RECT,
        ELLIPSE,
        TEXT,
        CENTER_TOP // a sheet viewport's frame (ViewportMarkupData)
    }

    /// <summary>
    /// Rectangle Geometry, applicable to all shapes (excluding arrow lines, beziers and polygons)
    /// </summary>
    public class RectMarkupData : SingleShapeData
    {
        /// <summary>
        /// Margins are a factor of the text size: UpdateRenderData sends textSize * margins, so a
        /// text size of 12 with 0.5 gives 6.
        /// </summary>
        public const float DefaultMargin = 0.5f;

        public Vector2 position { get; private set; }
        public eRectType type { get; private set; }
        public Vector2 size { get; private set; }
        public float rotation { get; private set; }
        public float rounding { get; }
        /// <summary>
        /// Kept in step with rotation by SetPosition only.
        /// </summary>
        public float rotationRad { get; private set; }

        public float margins = DefaultMargin;
        public Polygon polygon { get; private set; }

        public VectorDocumentProcessor.TextTrimMode TrimMode { get; set; }
        public VectorDocumentProcessor.TextWrapMode WrapMode { get; set; } = VectorDocumentProcessor.TextWrapMode.WrapInfinit;

        #region construction
        /// <summary>
        /// Zero size at the origin and no raw markup, so text style and margins keep their
        /// defaults.
        /// </summary>
        public static RectMarkupData CreateDummy(eRectType type)
        {
            return new RectMarkupData(type, Vector2.zero, Vector2.zero, 0f, 0f);
        }

        /// <summary>
        /// rawMarkup may be null. Text style and margins are copied only when it is given;
        /// otherwise margins stays DefaultMargin.
        /// </summary>
        public RectMarkupData(eRectType type, Vector2 positionCenter, Vector2 pSize, float pRotation = 0, float rounding = 0, RawRectMarkupData rawMarkup = null)
            : base(rawMarkup)
        {
            this.type = type;
            this.rounding = rounding;
            SetPosition(positionCenter, pSize, pRotation);

            if (rawMarkup != null)
            {
                textStyle = rawMarkup.eTextStyle;
                margins = rawMarkup.margins;
            }
        }

        /// <summary>
        /// Every geometry change (Move, RefreshWithTextExtents, construction) goes through here, so
        /// the polygon and the render flag always match position, size and rotation. The C#
        /// remainder keeps the sign: 370 becomes 10 and -450 becomes -90.
        /// </summary>
        public void SetPosition(Vector2 positionCenter, Vector2 pSize, float pRotation = 0)
        {
            position = positionCenter;
            size = pSize;
            rotation = pRotation % 360f;
            rotationRad = rotation * Mathf.Deg2Rad;

            Vector2[] vert = CreateVerticies(position, size, rotationRad);
            polygon = new Polygon(vert);
            renderShapeChanged = true;
        }

        /// <summary>
        /// Rotates two half-diagonals and offsets the center by them. For center (0,0), size (4,2)
        /// and no rotation: upV=(2,1) and backV=(2,-1), giving (-2,-1), (2,-1), (2,1), (-2,1) in
        /// order around the rectangle.
        /// </summary>
        static Vector2[] CreateVerticies(Vector2 position, Vector2 size, float rotationRad)
        {
            float halfX = size.x / 2f;
            float halfY = size.y / 2f;
            Vector2 upV = new Vector2(halfX, halfY);
            Vector2 backV = new Vector2(halfX, -halfY);

            upV = MarkupHelper.Math2d.RotateVertex(upV, rotationRad);
            backV = MarkupHelper.Math2d.RotateVertex(backV, rotationRad);

            return new[]
            {
                position - upV,
                position + backV,
                position + upV,
                position - backV,
            };
        }
        #endregion

        #region serialization/deserialization
        /// <summary>
        /// Rect shapes carry no arrow and no line points, so both stay null. The type mapping
        /// mirrors the one in RawRectMarkupData, and the rotation is stored in degrees.
        /// </summary>
        protected override Markup Convert2Vim()
        {
            MarkupArrow arrow = null;
            MarkupStroke stroke = GetVimStroke();
            MarkupFill fill = GetVimFill();
            MarkupRect rect = new MarkupRect(position.ToMrkrV2(), size.ToMrkrV2(), rotation);
            MarkupText text = GetVimText();
            List<vim.Marker.Vector2> line = null;

            MarkupType markupType;
            if (type == eRectType.ELLIPSE) markupType = MarkupType.Ellipse;
            else if (type == eRectType.TEXT) markupType = MarkupType.Text;
            else markupType = MarkupType.Rect;
            return new Markup(markupType, rect, fill, stroke, text, arrow, line);
        }

        public override IRawData Convert2Raw()
        {
            // Wraps the vim Markup with the text style, margins and editability flags that the vim
            // Markup itself does not hold.
            return new RawRectMarkupData(Convert2Vim(), textStyle, margins) { textEditable = CanEditText, lineMoveable = Movable };
        }
        #endregion

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            // Set common fields
            if (type == eRectType.ELLIPSE)
            {
                data.markupType = VectorDocumentProcessor.EMarkupType.Ellipse;
            }
            else if (type == eRectType.TEXT)
            {
                data.markupType = VectorDocumentProcessor.EMarkupType.Text;
            }
            else
            {
                data.markupType = VectorDocumentProcessor.EMarkupType.Rect;
            }

            // Uses absolute size so a negative (flipped) size still gives a positive width and
            // height. For center (10,5) and size (-4,2): left 8, top 4, width 4, height 2.
            Vector2 absSize = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
            data.left = position.x - absSize.x / 2;
            data.top = position.y - absSize.y / 2;
            data.width = absSize.x;
            data.height = absSize.y;
            data.rotation = rotation;

            data.fillColor = this.FillColorBGRA();

            FillStrokeData(ref data);

            // Only text boxes send their text, as UTF-8 bytes; other types clear the field.
            if (type == eRectType.TEXT) data.textString = Encoding.UTF8.GetBytes(text);
            else data.textString = null;
            data.textColor = textColor.ToIntBGRA();
            data.textSize = textSize;
            data.textMargins = textSize * margins;
            if (textAlignment == TextAlignmentEnum.Left)
            {
                data.textAlignment = VectorDocumentProcessor.TextAlign.Left;
            }
            else if (textAlignment == TextAlignmentEnum.Right)
            {
                data.textAlignment = VectorDocumentProcessor.TextAlign.Right;
            }
            else
            {
                data.textAlignment = VectorDocumentProcessor.TextAlign.Center;
            }
            // A direct cast, which relies on TextStyleEnum and VectorDocumentProcessor.TextStyle
            // sharing numeric values.
            data.textStyle = (VectorDocumentProcessor.TextStyle)textStyle;
            data.rounding = rounding;
            data.textWrap = WrapMode;
            data.textTrim = TrimMode;
        }

        #region IShape

        public override bool IsTextElement()
        {
            return type == eRectType.TEXT;
        }

        /// <summary>
        /// Only grows the box, never shrinks it: height first, then width. The center moves by half
        /// the growth, rotated with the box, so the left edge and the larger-y edge stay put. With
        /// no rotation and a width of 12 against tWidth 20, dx is 4, the center x moves +4, and the
        /// left edge is unchanged. The size becomes positive whenever a change happens.
        /// </summary>
        public override void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            if (IsTextElement())
            {
                bool changed = false;
                var curSize = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y));
                var posOffset = Vector2.zero;
                if (!Mathf.Approximately(tHeight, curSize.y) && tHeight > curSize.y)
                {
                    var dy = (tHeight - curSize.y) / 2;
                    Vector2 offset = MarkupHelper.Math2d.RotateVertex(new Vector2(0, -dy), rotationRad);
                    posOffset += offset;
                    curSize = curSize.SetY(tHeight);
                    changed = true;
                }
                if (!Mathf.Approximately(tWidth, curSize.x) && tWidth > curSize.x)
                {
                    var dx = (tWidth - curSize.x) / 2;
                    Vector2 offset = MarkupHelper.Math2d.RotateVertex(new Vector2(dx, 0), rotationRad);
                    posOffset += offset;
                    curSize = curSize.SetX(tWidth);
                    changed = true;
                }
                if (changed)
                {
                    SetPosition(position + posOffset, curSize, rotation);
                }
            }
        }
        #endregion

        public void Move(Vector2 offset)
        {
            SetPosition(position + offset, size, rotation);
        }

        /// <summary>
        /// Ellipse hits are tested in the ellipse's unrotated frame, with the half-axes widened by
        /// half of lineThreshold. When opacity is 0, points inside an inner ellipse shrunk by the
        /// same amount miss, so only the rim counts. For size (10,6) and threshold 2, the outer
        /// half-axes are (6,4) and the inner ones (4,2). Point (5,0) gives 25/36&lt;1, so it is
        /// inside the outer ellipse, and 25/16&gt;1, so it is on the rim: a hit. Point (0,0) misses
        /// when unfilled. Falling through returns true.
        /// </summary>
        protected override bool IsClickedInternal(Vector2 pos)
        {
            if (type == eRectType.ELLIPSE)
            {
                // Unrotate click position to rotate axises of ideal ellipse
                Vector2 p = MarkupHelper.Math2d.RotateVertex(pos - position, -rotationRad);
                float lineHalf = lineThreshold / 2;
                Vector2 s = new Vector2(Math.Abs(size.x), Math.Abs(size.y)) * 0.5f;                 // Scale
                float p2x = p.x * p.x;
                float p2y = p.y * p.y;
                float sp2x = (s.x + lineHalf) * (s.x + lineHalf);
                float sp2y = (s.y + lineHalf) * (s.y + lineHalf);
                if (p2x / sp2x + p2y / sp2y > 1)
                {
                    // Out-of-bounds
                    return false;
                }
                else if (opacity == 0)
                {
                    float sp2xInner = (s.x - lineHalf) * (s.x - lineHalf);
                    float sp2yInner = (s.y - lineHalf) * (s.y - lineHalf);
                    if (p2x / sp2xInner + p2y / sp2yInner < 1)
                    {
                        // In-bounds
                        return false;
                    }
                }
            }
            else if (type == eRectType.TEXT || opacity > 0)
            {
                return IsRectOrBoundsClicked(pos);
            }
            else
            {
                return IsBoundsClicked(pos);
            }
            return true;
        }

        public bool IsRectOrBoundsClicked(Vector2 pos)
        {
            return IsBoundsClicked(pos) || IsInsideRect(pos);
        }

        /// <summary>
        /// True when pos lies within lineThreshold of any of the four polygon edges.
        /// </summary>
        public bool IsBoundsClicked(Vector2 pos)
        {
            for (int i = 0; i < polygon.edges.Length; i++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold)) return true;
            }
            return false;
        }

        public bool IsInsideRect(Vector2 pos)
        {
            return polygon.IsPointInside(pos);
        }

        /// <summary>
        /// Axis-aligned box around the rotated corners, so it is larger than size whenever the rect
        /// is rotated.
        /// </summary>
        public override Rect GetBounds()
        {
            return MarkupHelper.Math2d.CalculateAABB(polygon.vertices);
        }

    }

    /// <summary>
    /// Fill color is fixed at construction. No raw markup is passed, so text style and margins keep
    /// their defaults.
    /// </summary>
    public sealed class RectWithCustomColorData : RectMarkupData
    {
        public override Color fillColor { get; }

        public RectWithCustomColorData(
            eRectType type,
            Vector2 positionCenter,
            Vector2 pSize, float pRotation,
            Color color)
            : base(type, positionCenter, pSize, pRotation)
        {
            fillColor = color;
        }
    }

}
