/*
 * Holds an open chain of points as a stroke-only markup. The vertices and the edges between
 * neighbouring points are rebuilt together on every position change. Edges serve hit tests, while
 * vertices serve export, rendering and bounds.
 */
using System.Collections.Generic;
using static aux.MarkupHelper;
using JetBrains.Annotations;
using UnityEngine;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace markup
{
    public class PolylineMarkupData : SingleShapeData
    {
        public Edge[] edges { get; private set; }
        public Vector2[] vertices { get; private set; }

        public static PolylineMarkupData CreateDummy()
        {
            // Two points give one edge, the least that makes a line.
            return new PolylineMarkupData(new Vector2[]{Vector2.zero, Vector2.one}, null);
        }
        
        public PolylineMarkupData(Vector2[] vertices, RawVimMarkupData rawMarkup = null)
            : base(rawMarkup)
        {
            SetPosition(vertices);
        }

        public void Move(Vector2 offset)
        {
            // The shift acts on the stored array, and the edges are then rebuilt to match the
            // moved points.
            Math2d.ShiftVertices(vertices, offset);
            SetPosition(vertices);
        }

        public void SetPosition(Vector2[] vertices)
        {
            this.vertices = vertices;
            // Needs at least one vertex. n vertices give n-1 edges, so a single vertex yields no
            // edges and is never hit.
            this.edges = new Edge[vertices.Length - 1];
            for (int i = 0; i < vertices.Length - 1; i++)
            {
                edges[i] = new Edge(vertices[i], vertices[i + 1]);
            }
            renderShapeChanged = true;
        }

        protected override Markup Convert2Vim()
        {
            MarkupText text = null;
            MarkupArrow arrow = null;
            MarkupRect rect = null;
            MarkupFill fill = null;

            var stroke = GetVimStroke();         
            List<vim.Marker.Vector2> vimVertices = new List<vim.Marker.Vector2>();
            for (int i = 0; i < vertices.Length; i++)
                vimVertices.Add(new vim.Marker.Vector2() {x = vertices[i].x, y = vertices[i].y});

            return new Markup(vim.Marker.MarkupType.Polyline, rect, fill, stroke, text, arrow, vimVertices, false);
        }


        /// <summary>
        /// Only nearness to a segment counts, since an open line has no inside.
        /// </summary>
        protected override bool IsClickedInternal(Vector2 pos)
        {
            return IsBoundsClicked(pos);
        }
        
        public bool IsBoundsClicked(Vector2 pos)
        {
            for (int i = 0; i < edges.Length; i++)
            {
                if (Math2d.IsPointNearLine(edges[i], pos, lineThreshold))
                {
                    return true;
                }
            }
            return false;
        }
        
        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = VectorDocumentProcessor.EMarkupType.Polyline;
            // No fill colour is written, and Convert2Vim exports no fill either.
            FillStrokeData(ref data);

            data.points = new float[vertices.Length * 2];
            for (int i = 0; i < vertices.Length; i++)
            {
                data.points[2 * i] = vertices[i].x;
                data.points[2 * i + 1] = vertices[i].y;
            }
        }

        public override Rect GetBounds()
        {
            return Math2d.CalculateAABB(vertices);
        }
    }
}
