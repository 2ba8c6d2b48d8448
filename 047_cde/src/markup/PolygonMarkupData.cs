/*
 * Holds a polygon markup built from a vertex array, with stroke and fill, and handles hit tests,
 * rendering and export. Each position change rebuilds the Polygon object, which supplies the edges
 * and the inside test used by the click checks. A static factory scales a fixed unit arc of 17
 * points into a circle-slice polygon at a given position and size.
 */
using System.Collections.Generic;
using static aux.MarkupHelper;
using JetBrains.Annotations;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    public class PolygonMarkupData : SingleShapeData
    {
        public Polygon polygon { get; set; }
        public Vector2[] vertices => polygon.vertices;

        public static PolygonMarkupData CreateDummy()
        {
            // A two-point dummy, enough to build a Polygon.
            return new PolygonMarkupData(new Vector2[]{Vector2.zero, Vector2.one}, null);
        }
        
        public PolygonMarkupData(Vector2[] vertices, RawVimMarkupData rawMarkup = null)
            : base(rawMarkup)
        {
            SetPosition(vertices);
        }

        /// <summary>
        /// The shift acts on the polygon's own vertex array, which is then wrapped in a new Polygon
        /// so its edges follow the moved points.
        /// </summary>
        public void Move(Vector2 offset)
        {
            Math2d.ShiftVertices(vertices, offset);
            SetPosition(vertices);
        }

        public void SetPosition(Vector2[] vertices)
        {
            polygon = new Polygon(vertices);
            renderShapeChanged = true;
        }

        protected override Markup Convert2Vim()
        {
            MarkupText text = null;
            MarkupArrow arrow = null;
            MarkupRect rect = null;

            var stroke = GetVimStroke();
            var fill = GetVimFill();
            
            List<vim.Marker.Vector2> vimVertices = new List<vim.Marker.Vector2>();
            for (int i = 0; i < vertices.Length; i++)
                vimVertices.Add(new vim.Marker.Vector2(){x = vertices[i].x, y = vertices[i].y});
            
            // Exported under the Polyline type but carrying both stroke and fill.
            return new Markup(vim.Marker.MarkupType.Polyline, rect, fill, stroke, text, arrow, vimVertices, false);
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // When opacity is above zero, points inside the polygon also count as hits. At zero,
            // only points within lineThreshold of an edge count.
            if (opacity > 0) {
                return IsRectOrBoundsClicked(pos);
            }
            return IsBoundsClicked(pos);
        }
        
        public bool IsRectOrBoundsClicked(Vector2 pos)
        {
            return IsBoundsClicked(pos) || IsInsideRect(pos);
        }
        
        public bool IsBoundsClicked(Vector2 pos)
        {
            for (int i = 0; i < polygon.edges.Length; i++)
            {
                if (Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsInsideRect(Vector2 pos)
        {
            return polygon.IsPointInside(pos);
        }
        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = VectorDocumentProcessor.EMarkupType.Poly;
            data.fillColor = FillColorBGRA();
            FillStrokeData(ref data);

            // Interleaved layout: vertex i goes to slot 2i (x) and slot 2i+1 (y).
            data.points = new float[vertices.Length * 2];
            for (int i = 0; i < vertices.Length; i++)
            {
                data.points[2 * i] = vertices[i].x;
                data.points[2 * i + 1] = vertices[i].y;
            }
        }

        public override Rect GetBounds()
        {
            return Math2d.CalculateAABB(polygon.vertices);
        }

        #region forFistSymbol

        public static PolygonMarkupData CreateCircleSlice(Vector2 pos, float size)
        {
            return CreatePolyFromVertices(circleSlicePolyVertices, pos, size);
        }
        
        private static PolygonMarkupData CreatePolyFromVertices(Vector2[] sourceVertices, Vector2 pos, float size)
        {
            Vector2[] vertices = new Vector2[sourceVertices.Length];
            for (int i = 0; i < sourceVertices.Length; i++)
            {
                // Each unit vertex is scaled by size and then offset by pos. With size 2 at
                // (10,10), the arc's middle point (0,-0.5) lands at (10,9).
                vertices[i] = sourceVertices[i] * size + pos;
            }
            return new PolygonMarkupData(vertices);
        }
        private static Vector2 AngleToVector2(float radAngle)
        {
            return new Vector2(Mathf.Cos(radAngle), Mathf.Sin(radAngle));
        }

        /// <summary>
        /// The arc spans a quarter turn centred on straight down, from 1.25π to 1.75π radians (225°
        /// to 315°).
        /// </summary>
        private const float bottomSectorHalfAngle = Mathf.PI * 0.25f;
        private const float bottomSectorDirAngle = Mathf.PI * 1.5f;
        
        /// <summary>
        /// 17 points on a circle of radius 0.5 around the origin, stepping by an eighth of the half
        /// angle (π/32) from one end of the arc to the other. The first point is about (-0.354,
        /// -0.354) and the ninth is (0, -0.5).
        /// </summary>
        private static readonly Vector2[] circleSlicePolyVertices = new[]
        {
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.875f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.75f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.625f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.5f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.375f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.25f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle - bottomSectorHalfAngle * 0.125f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.125f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.25f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.375f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.5f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.625f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.75f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle * 0.875f) * 0.5f,
            AngleToVector2(bottomSectorDirAngle + bottomSectorHalfAngle) * 0.5f,
        };

        #endregion
    }
}
