/*
 * Represents an arrow markup as a single edge between two points and converts it both to the vim
 * marker model and to renderer data. Both conversions read the same endpoints, arrowSize and
 * arrowhead types, so a change made through SetPosition shows up in each. The renderer receives
 * the arrow as a line with arrowheads.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using static VectorDocumentProcessor;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace markup
{
    public class ArrowMarkupData : SingleShapeData
    {
        public Edge position { get; private set; }

        public static ArrowMarkupData CreateDummy()
        {
            // A zero-length arrow at the origin.
            return new ArrowMarkupData(Vector2.zero, Vector2.zero);
        }
        
        public ArrowMarkupData(Vector2 start, Vector2 end, RawVimMarkupData vimMarkup = null) : base(vimMarkup)
        {
            SetPosition(start, end);
        }

        public void SetPosition(Vector2 start, Vector2 end)
        {
            position = new Edge(start, end);
            // Flags the render shape as stale so the new endpoints reach the renderer.
            renderShapeChanged = true;
        }
        
        protected override vim.Marker.Markup Convert2Vim()
        {
            // The arrowhead enums are passed as their integer values.
            vim.Marker.MarkupArrow arrow = new vim.Marker.MarkupArrow(TypeHelperShared.ToMrkrV2(position.p1), TypeHelperShared.ToMrkrV2(position.p2), (float)arrowSize,
                (int)GetArrowStart(), (int)GetArrowEnd());
            
            vim.Marker.MarkupStroke stroke = GetVimStroke();
            vim.Marker.MarkupFill fill = null;
            vim.Marker.MarkupRect rect = null;
            vim.Marker.MarkupText text = null;
            List<vim.Marker.Vector2> points = null;

            // Only the stroke and arrow parts are set; rect, fill, text and points stay null for
            // an arrow.
            return new vim.Marker.Markup(vim.Marker.MarkupType.Arrow, rect, fill, stroke, text, arrow, points, false);
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // A click counts as a hit when the point lies within lineThreshold of the edge.
            return MarkupHelper.Math2d.IsPointNearLine(position, pos, lineThreshold);
        }

        public override void UpdateRenderData(ref MarkupData data)
        {
            data.markupType = EMarkupType.Line;
            data.startX = position.p1.x;
            data.startY = position.p1.y;
            data.endX = position.p2.x;
            data.endY = position.p2.y;
            FillStrokeData(ref data);
            data.arrowSize = (float)arrowSize;
            data.startType = (int)GetArrowStart();
            data.endType = (int)GetArrowEnd();
            // Arrows carry no fill, so the fill color is zeroed.
            data.fillColor=0;
        }

        private ArrowheadTypeEnum GetArrowStart()
        {
            return eArrowStart;
        }

        private ArrowheadTypeEnum GetArrowEnd()
        {
            return eArrowEnd;
        }

        public override Rect GetBounds()
        {
            // The box is computed from the two endpoints alone; arrowSize is not passed in.
            return MarkupHelper.Math2d.CalculateAABB(new List<Vector2> {position.p1, position.p2}.ToArray());
        }
    }
}
