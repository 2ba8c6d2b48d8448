/*
 * Stores a marker's markups relative to its stamp pin so they can be placed again on another
 * sheet. The constructor shifts every position by minus the pin position, with the pin's y first
 * multiplied by the sheet's height-to-width ratio. Unpack shifts by a new pin position and scales
 * by the ratio of the new aspect to the stored one. Copy rebuilds each markup part by part: it
 * moves positions and scales sizes, stroke thickness and text size, and copies colours, opacity
 * and types unchanged.
 */
using aux;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class StampMarkupsSaveData {
    private List<Marker.Markup> data;
    private float aspect;
    public StampMarkupsSaveData(Marker marker, Vector2 sheetSize) {
        var markups = marker.Markups;
        var stampPos3D = MarkersHelperShared.GetStampPinData(marker);
        var stampPosition = stampPos3D.pos;
        this.aspect = this.GetAspect(sheetSize);
        // Example: a 2000 by 1000 sheet gives aspect 0.5, so a pin at (0.3, 0.4) stores every
        // point shifted by (-0.3, -0.2).
        stampPosition.y *= aspect;
        this.data = new List<Marker.Markup>(markups.Select(m => Copy(m, -stampPosition, 1f)));
    }

    public List<Marker.Markup> Unpack(Vector2 sheetSize, Vector2 stampPosition) {
        var newAspect = GetAspect(sheetSize);
        // Example: stored aspect 0.5 and a 1000 by 1000 target give newAspect 1 and mod 2. Every
        // point and size is doubled, then the new pin is added with its y multiplied by 1.
        var mod = newAspect / aspect;
        stampPosition.y *= newAspect;
        return new List<Marker.Markup>(data.Select(m => Copy(m, stampPosition, mod)));
    }

    private Marker.Markup Copy(Marker.Markup markup, Vector2 moveDir, float scale) {
        Marker.MarkupArrow arrow = null;
        if (markup.arrow != null) {
            arrow = new Marker.MarkupArrow(
                MoveAndScale(markup.arrow.start, moveDir, scale),
                MoveAndScale(markup.arrow.end, moveDir, scale), markup.arrow.size,
                markup.arrow.startType, markup.arrow.endType);
        }

        Marker.MarkupStroke stroke = null;
        if (markup.stroke != null) {
            stroke = new Marker.MarkupStroke(
                markup.stroke.color,
                markup.stroke.thickness * scale,
                markup.stroke.type);
        }

        Marker.MarkupFill fill = null;
        if (markup.fill != null) {
            fill = new Marker.MarkupFill(markup.fill.color, markup.fill.opacity);
        }

        Marker.MarkupRect rect = null;
        if (markup.rect != null) {
            rect = new Marker.MarkupRect(
                MoveAndScale(markup.rect.center, moveDir, scale),
                MoveAndScale(markup.rect.size, Vector2.zero, scale),
                markup.rect.rotation);
        }

        Marker.MarkupText text = null;
        if (markup.text_data != null) {
            text = new Marker.MarkupText(
                markup.text_data.text,
                markup.text_data.color,
                markup.text_data.size * scale,
                markup.text_data.alignment);
        }

        List<Marker.Vector2> points = null;
        if (markup.points != null) {
            points = new List<Marker.Vector2>(
                markup.points.Select(p => MoveAndScale(p, moveDir, scale)));
        }

        return new Marker.Markup(markup.type, rect, fill, stroke, text, arrow, points, markup.calloutBorder);
    }

    private Marker.Vector2 MoveAndScale(Marker.Vector2 v, Vector2 dir, float scale) {
        return new Marker.Vector2{ x = v.x * scale + dir.x, y = v.y * scale + dir.y };
    }

    private float GetAspect(Vector2 size) {
        return size.y / size.x;
    }
}
