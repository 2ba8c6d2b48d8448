/*
 * Single-shape markup that is either a link drawn as a polyline or, for an elevation marker, a
 * filled circular bubble; the constructor used fixes which. Every method branches on
 * isElevationMarker, and only links create a polyline. Color changes go through linkStrokeColor so
 * that the drawer sees renderShapeChanged and redraws the shape.
 */
using aux;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using markup.create;

namespace markup
{
  public class LinkMarkupData : SingleShapeData
  {
    public Polyline polyline { get; private set; }
    public bool isElevationMarker { get; private set; }
    public Vector2 bubblePosition { get; private set; }
    public float bubbleSize { get; private set; }
    /// <summary>
    /// Divisor for the link stroke thickness in SetHighlight.
    /// </summary>
    float widthPoints;
    /// <summary>
    /// Setting the color also flags the shape as changed so the next drawer update redraws it.
    /// </summary>
    public Color linkStrokeColor 
    { 
      get => _linkStrokeColor; 
      set 
      {
        _linkStrokeColor= value;
        renderShapeChanged = true;
      } 
    }

    Color _linkStrokeColor;

    /// <summary>
    /// Link form: the polyline is built from the edges, and no bubble position is set.
    /// </summary>
    public LinkMarkupData(float bubbleSize, Edge[] edges, float widthPoints) 
      : base(null)
    {
      this.bubbleSize = bubbleSize;
      this.widthPoints = widthPoints;

      polyline = new Polyline(edges);
      isElevationMarker = false;
      SetHighlight(false);
    }

    /// <summary>
    /// Elevation form: only a bubble position is kept; polyline stays null.
    /// </summary>
    public LinkMarkupData(float bubbleSize, Vector2 bubblePosition, float widthPoints)
      : base(null)
    {
      this.bubbleSize = bubbleSize;
      this.bubblePosition = bubblePosition;
      this.widthPoints = widthPoints;

      isElevationMarker = true;
      SetHighlight(false);
    }

    static Color defaultLinkColor = new Color(0.3f, 0.4f, 1, 0.3f);
    static Color highlighLinkColor  = new Color(0.1f, 0.1f, 1, 1);
    /// <summary>
    /// Thickness applies only to links. Example: widthPoints 500 gives a stroke of 5 / 500 = 0.01.
    /// </summary>
    public void SetHighlight(bool value)
    {
      linkStrokeColor = value ? highlighLinkColor : defaultLinkColor;
      if (!isElevationMarker)
      { strokeThickness = 5 / widthPoints; }
    }

    /// <summary>
    /// Gets bubble position and optional callout position.
    /// </summary>
    /// <param name="mousePos">mouse pos for subsequent bubble placement, for elevation mark is ignored</param>
    /// <param name="pos">return bubble post</param>
    /// <param name="calloutPos">return callout position if it exist</param>
    public void GetBubblePosition(Vector2 mousePos, out Vector2 pos, out Vector2? calloutPos)
    {
      if (isElevationMarker)
      {
        pos = bubblePosition;
        calloutPos = null;
        return;
      }
      // Bubble sits past the nearest polyline vertex along the callout vector. Example: with
      // bubbleSize 0.02 and callout (0, 1) it is 0.03 above the vertex, which itself is returned
      // as the callout point.
      var bubble = polyline.FindNearestVertexAndCallout(mousePos, out var callout);
      pos = bubble + callout * bubbleSize * 1.5f;
      calloutPos = bubble;
    }

    /// <summary>
    /// Links go out as a polyline whose stroke and fill use the same color; elevation markers go
    /// out as an ellipse with fill only, stroke color 0.
    /// </summary>
    public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
    {
      if (!isElevationMarker)
      {
        data.strokeColor = linkStrokeColor.ToIntBGRA();
        data.fillColor = linkStrokeColor.ToIntBGRA();
        data.strokeThinkness = strokeThickness;
        data.markupType = VectorDocumentProcessor.EMarkupType.Polyline;
        data.strokeType = 0;
        // An existing points array is reused, and only a missing one is allocated, with one x,y
        // pair per vertex.
        if (data.points == null)
        {
          data.points = new float[polyline.vertices.Length * 2];
        }
        for (int i = 0; i < polyline.vertices.Length; i++)
        {
          data.points[2 * i] = polyline.vertices[i].x;
          data.points[2 * i + 1] = polyline.vertices[i].y;
        }
      }
      else
      {
        data.markupType = VectorDocumentProcessor.EMarkupType.Ellipse;
        data.fillColor = linkStrokeColor.ToIntBGRA();
        data.strokeType = 0;
        data.strokeColor = 0;
        // Bubble is stored by its center, so the box starts half a size up and to the left of it.
        data.left = bubblePosition.x - bubbleSize * 0.5f;
        data.width = bubbleSize;
        data.top = bubblePosition.y - bubbleSize * 0.5f;
        data.height = bubbleSize;
      }
    }

    /// <summary>
    /// Links hit-test against the polyline within the threshold; bubbles hit when closer than
    /// radius plus threshold.
    /// </summary>
    protected override bool IsClickedInternal(Vector2 pos)
    {
      if (!isElevationMarker)
      { return polyline.Intersects(pos, lineThreshold); }
      else
      { return Vector2.Distance(bubblePosition, pos) < bubbleSize * 0.5f + lineThreshold; }
    }

    /// <summary>
    /// This markup cannot be converted; it logs an error and returns null.
    /// </summary>
    protected override vim.Marker.Markup Convert2Vim()
    {
      Debug.LogError("Convert2Vim not supported");
      return null;
    }

    /// <summary>
    /// Elevation markers have no polyline, so their bounds are the bubble circle's bounds.
    /// </summary>
    public override Rect GetBounds()
    {
      if (isElevationMarker)
      { return new Rect(bubblePosition.x - bubbleSize * 0.5f, bubblePosition.y - bubbleSize * 0.5f, bubbleSize, bubbleSize); }
      return polyline.AABB;
    }
  }
}
