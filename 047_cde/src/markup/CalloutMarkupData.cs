/*
 * Models a callout: a text rectangle, possibly rotated, with a leader line that runs from the
 * rectangle to a joint point and then on to an arrowhead end. SetPosition rebuilds the four-corner
 * polygon from centre, size and rotation. It then picks the edge whose midpoint lies nearest the
 * joint, and that midpoint (jointStart) and edge index feed both rendering and hit testing.
 * UpdateRenderData and Convert2Vim copy this state into the vector renderer's record and the vim
 * markup. RefreshWithTextExtents grows the rectangle to fit the text and re-places it through
 * SetPositionByArrowheadAndRectCenter, which keeps the arrowhead where it is.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using aux;
using markup.create;
namespace markup
{
    public class CalloutMarkupData : SingleShapeData
    {
        public Vector2 position { get; private set; }
        public Vector2 size { get; private set; }
        /// <summary>
        /// Four corners in the order position - rightTop, position + rightBottom, position +
        /// rightTop, position - rightBottom, rebuilt on every SetPosition.
        /// </summary>
        public Polygon polygon { get; private set; }
        // joint = объединение
        public Vector2 positionJoint { get; private set; }
        public Vector2 positionEnd { get; private set; }
        /// <summary>
        /// Midpoint of the polygon edge nearest positionJoint, where the leader leaves the
        /// rectangle.
        /// </summary>
        public Vector2 jointStart { get; private set; }
        /// <summary>
        /// Index into polygon.edges of the edge that jointStart sits on; hit testing rebuilds the
        /// first leader segment from it.
        /// </summary>
        public int jointEdgeIndex { get; private set; }
        public float rotation { get; private set; }
        public float rotationRad { get; private set; }
        public bool hasCalloutBorder { get; private set; }
        /// <summary>
        /// Written by IsClickedInternal: true for a click inside the rectangle without Control or
        /// on its border, false for a click on the leader.
        /// </summary>
        public bool lastSelectedByTextArea { get; private set; }

        public static CalloutMarkupData CreateDummy()
        {
            return new CalloutMarkupData(Vector2.zero, Vector2.one, 0, Vector2.one, Vector2.one, true);
        }

        public CalloutMarkupData(Vector2 position, Vector2 size, float rotation,
                                 Vector2 positionJoint, Vector2 positionEnd, bool hasCalloutBorder,
                                 RawVimMarkupData rawMarkup = null, bool lastSelectedByTextAreaValue = true) : base(rawMarkup)
        {
            jointEdgeIndex = 0;
            this.lastSelectedByTextArea = lastSelectedByTextAreaValue;
            this.hasCalloutBorder = hasCalloutBorder;
            // Runs last so the polygon, jointStart and jointEdgeIndex are derived from the
            // constructor arguments.
            SetPosition(position, size, rotation, positionJoint, positionEnd);
        }

        public void SetPositionByArrowheadAndRectCenter(Vector2 arrowhead, Vector2 rectCenter, Vector2 overrideSize)
        {
            // Gap between the rectangle and the joint, 25 divided by the image width; for example,
            // an image 1000 wide gives 0.025.
            float extraVal = 25.0f / imgSize.x;
            Vector2 direction = (arrowhead - rectCenter).normalized;
            Vector2 backOffset;
            // The joint goes on the side facing the arrowhead along the dominant axis. Example:
            // centre (0,0), arrowhead (1,0.2), size (0.4,0.2), gap 0.025 give an x-dominant
            // direction and backOffset (-0.225,0), so the joint lands at (0.225,0), 0.025 past the
            // right edge.
            if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
                backOffset = new Vector2(-Mathf.Sign(direction.x) * (extraVal + (overrideSize.x) / 2.0f), 0.0f);
            else
                backOffset = new Vector2(0.0f, -Mathf.Sign(direction.y)) * (extraVal + (overrideSize.y) / 2.0f);

            // Rotation is forced to 0, and the joint is rectCenter - backOffset, which lies on the
            // arrowhead's side.
            this.SetPosition(rectCenter, overrideSize, 0.0f, rectCenter - backOffset, arrowhead);
        }

        public void SetPosition(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
        {
            this.position = position;
            this.size = size;
            this.positionJoint = positionJoint;
            this.positionEnd = positionEnd;
            this.rotation = rotation;
            this.rotationRad = rotation * Mathf.Deg2Rad;

            // Only two half-extent corners are rotated; the opposite corners are their negations
            // about position.
            Vector2[] verticesTemp = new Vector2[ 4 ];
            float xHalf = size.x / 2.0f;
            float yHalf = size.y / 2.0f;
            Vector2 verticeRightTop = new Vector2(xHalf, yHalf);
            Vector2 verticeRightBottom = new Vector2(xHalf, -yHalf);
            verticeRightTop = MarkupHelper.Math2d.RotateVertex(verticeRightTop, rotationRad);
            verticeRightBottom = MarkupHelper.Math2d.RotateVertex(verticeRightBottom, rotationRad);

            verticesTemp[ 0 ] = position - verticeRightTop;
            verticesTemp[ 1 ] = position + verticeRightBottom;
            verticesTemp[ 2 ] = position + verticeRightTop;
            verticesTemp[ 3 ] = position - verticeRightBottom;

            polygon = new Polygon(verticesTemp);

            jointStart = positionJoint;
            float minSqrLength = float.MaxValue;
            // Squared distances avoid a square root. The strict < keeps the lowest edge index on
            // ties, and any edge beats the float.MaxValue start, so jointStart ends on an edge
            // midpoint whenever edges exist.
            for (int idEdge = 0; idEdge < polygon.edges.Length; idEdge++)
            {
                var edge = polygon.edges[idEdge];
                var point = positionJoint;
                float sqrDist = (point - edge.GetMiddle()).sqrMagnitude;
                if (sqrDist < minSqrLength)
                {
                    minSqrLength = sqrDist;
                    jointStart = edge.GetMiddle();
                    jointEdgeIndex = idEdge;
                }
            }

            // Tells the renderer the geometry must be rebuilt.
            this.renderShapeChanged = true;
        }

        protected override vim.Marker.Markup Convert2Vim()
        {
            // The vim arrow runs from positionJoint to positionEnd; the rectangle-to-joint segment
            // is implied by the rect.
            vim.Marker.MarkupArrow arrow = new vim.Marker.MarkupArrow(positionJoint.ToMrkrV2(), positionEnd.ToMrkrV2(), arrowSize, (int)eArrowStart, (int)eArrowEnd);
            vim.Marker.MarkupStroke stroke = GetVimStroke();
            vim.Marker.MarkupFill fill = GetVimFill();
            vim.Marker.MarkupRect rect = new vim.Marker.MarkupRect(position.ToMrkrV2(), size.ToMrkrV2(), rotation);
            vim.Marker.MarkupText text = GetVimText();
            System.Collections.Generic.List<vim.Marker.Vector2> verticies = null;

            return new vim.Marker.Markup(vim.Marker.MarkupType.Callout, rect, fill, stroke, text, arrow, verticies, hasCalloutBorder);
        }

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = VectorDocumentProcessor.EMarkupType.TextPointer;
            // Рисование вокруг оси
            data.left = this.position.x - this.size.x / 2.0f; // Мы знаем наверняка, что rect - ровный
            data.top = this.position.y - this.size.y / 2.0f;
            data.width = this.size.x;
            data.height = this.size.y;
            data.rotation = this.rotation;
            // Стрелка
            data.startX = this.positionJoint.x;
            data.startY = this.positionJoint.y;
            data.endX = this.positionEnd.x;
            data.endY = this.positionEnd.y;
            // The rectangle anchor (jointStart), so the renderer can draw the segment from the box
            // to the joint.
            data.calloutX = this.jointStart.x;
            data.calloutY = this.jointStart.y;
            data.calloutHasBorder = this.hasCalloutBorder;

            data.fillColor = FillColorBGRA();

            FillStrokeData(ref data);

            data.arrowSize = this.arrowSize;
            data.startType = (int)this.eArrowStart;
            data.endType = (int)this.eArrowEnd;

            data.textString = Encoding.UTF8.GetBytes(text);
            data.textColor = textColor.ToIntBGRA();
            data.textSize = this.textSize;
            // Margins are half the text size; for example, textSize 12 gives 6.
            data.textMargins = textSize * 0.5f;

            switch (textAlignment)
            {
                case TextAlignmentEnum.Left:
                    data.textAlignment = VectorDocumentProcessor.TextAlign.Left;
                    break;
                case TextAlignmentEnum.Right:
                    data.textAlignment = VectorDocumentProcessor.TextAlign.Right;
                    break;
                // Center and any other alignment value map to Center.
                default:
                    data.textAlignment = VectorDocumentProcessor.TextAlign.Center;
                    break;
            }

            data.textWrap = VectorDocumentProcessor.TextWrapMode.WrapInfinit;
            data.textTrim = VectorDocumentProcessor.TextTrimMode.None;
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // Tests run in this order: interior, border edges, box-to-joint segment, then
            // joint-to-end segment; the first hit wins.
            this.lastSelectedByTextArea = polygon.IsPointInside(pos);
            if (this.lastSelectedByTextArea)
            {
                // A Control-click inside still counts as a hit but is not treated as a text-area
                // selection.
                if (InputHelper.IsAnyControlPressed)
                    this.lastSelectedByTextArea = false;

                return true;
            }

            for (int idEdge = 0; idEdge < polygon.edges.Length; idEdge++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[ idEdge ], pos, this.lineThreshold))
                {
                    this.lastSelectedByTextArea = true;
                    return true;
                }
            }

            // Arrow
            var edge0 = new Edge(polygon.edges[ jointEdgeIndex ].GetMiddle(), positionJoint);
            if (MarkupHelper.Math2d.IsPointNearLine(edge0, pos, this.lineThreshold))
                return true;

            // Line
            var edge1 = new Edge(positionJoint, positionEnd);
            if (MarkupHelper.Math2d.IsPointNearLine(edge1, pos, this.lineThreshold))
                return true;

            return false;
        }

        public void SetCalloutBorder(bool value)
        {
            if (this.hasCalloutBorder == value) return;

            this.hasCalloutBorder = value;
            this.renderShapeChanged = true;
        }

        public override Rect GetBounds()
        {
            // The bounds cover the leader's joint and end as well as the rectangle corners.
            var verticies = new System.Collections.Generic.List<Vector2> { positionJoint, positionEnd };
            verticies.AddRange(polygon.vertices.ToList());
            return MarkupHelper.Math2d.CalculateAABB(verticies.ToArray());
        }

        public override bool IsTextElement()
        {
            return true;
        }

        /// <summary>
        /// Only grows the box, never shrinks it. Example: size (100,40) and text (140,60) give
        /// offset (20,-10) and new size (140,60). The box is then re-placed through
        /// SetPositionByArrowheadAndRectCenter with the same arrowhead, which also resets rotation
        /// and recomputes the joint.
        /// </summary>
        public override void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            bool refreshed = false;

            // Меняем размер markup rect'а и позицию (двигаем против хода стрелки на тот же размер, насколько расширились)
            Vector2 deltaSize = new Vector2(Mathf.Abs(this.size.x), Mathf.Abs(this.size.y));
            Vector2 offset = Vector2.zero;
            // Approximately filters float noise so equal extents don't trigger a re-layout.
            if (!Mathf.Approximately(tHeight, deltaSize.y) && tHeight > deltaSize.y)
            {
                var deltaY = new Vector2(0, -(tHeight - deltaSize.y) / 2.0f);
                offset += deltaY;

                deltaSize = deltaSize.SetY(tHeight);
                refreshed = true;
            }

            if (!Mathf.Approximately(tWidth, deltaSize.x) && tWidth > deltaSize.x)
            {
                var deltaX = new Vector2((tWidth - deltaSize.x) / 2, 0);
                offset += deltaX;

                deltaSize = deltaSize.SetX(tWidth);
                refreshed = true;
            }

            // With no growth nothing is touched, so renderShapeChanged stays as it was.
            if (refreshed)
                SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + offset, deltaSize);
        }
    }
}
