/*
 * Holds an axis-aligned crop rectangle used for hit testing and bounds. It produces no render data
 * and cannot be converted to vim. SetPosition must be called before IsClickedInternal or
 * GetBounds, because polygon stays unset until then.
 */
using UnityEngine;
using aux;
namespace markup
{
    public class CropMarkupData : SingleShapeData
    {
        public Polygon polygon;
        public Vector2 center;
        public Vector2 size;
        public CropMarkupData(RawVimMarkupData rawMarkup = null) : base(rawMarkup)
        {
        }

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // The border is tested before the interior; a hit on either counts as a click.
            for (int i = 0; i < polygon.edges.Length; i++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[ i ], pos, this.lineThreshold))
                    return true;
            }

            if (polygon.IsPointInside(pos))
                return true;

            return false;
        }

        public void SetPosition(Vector2 center, Vector2 size)
        {
            this.renderShapeChanged = true;
            this.center = center;
            this.size = size;

            Vector2[] vertexes = CreateVerticies(this.center, this.size);
            this.polygon = new Polygon(vertexes);
        }

        static Vector2[] CreateVerticies(Vector2 center, Vector2 size)
        {
            // Corners in the same order as the callout, without rotation. Example: centre (0,0)
            // and size (2,4) give (-1,-2), (1,-2), (1,2), (-1,2).
            Vector2[] vertexes = new Vector2[ 4 ];
            float xHalf = size.x / 2;
            float yHalf = size.y / 2;
            Vector2 verticeRightTop = new Vector2(xHalf, yHalf);
            Vector2 verticeRightBottom = new Vector2(xHalf, -yHalf);

            vertexes[ 0 ] = center - verticeRightTop;
            vertexes[ 1 ] = center + verticeRightBottom;
            vertexes[ 2 ] = center + verticeRightTop;
            vertexes[ 3 ] = center - verticeRightBottom;
            return vertexes;
        }

        protected override vim.Marker.Markup Convert2Vim()
        {
            // Logs an error and returns null instead of a markup.
            Debug.LogError("Convert2Vim not supported");
            return null;
        }

        public override Rect GetBounds()
        {
            return MarkupHelper.Math2d.CalculateAABB(this.polygon.vertices);
        }
    }
}
