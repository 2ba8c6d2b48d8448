/*
 * Scrolls a ScrollRect while the pointer sits near its top or bottom edge. Each Tick rebuilds two
 * bands from the transform's world position, each 20% of the area's height, one along the top edge
 * and one along the bottom. It then shifts the top offset toward the hovered band by
 * scrollSensitivity × deltaTime × 10.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class PresetEditorScrollOnBorder
{
    ScrollRect scrollRect;
    RectTransform scrollRT;

    bool scrollTop;
    bool scrollBot;
    float BoundScrollAreaPercent = 0.2f; 

    public PresetEditorScrollOnBorder(ScrollRect scroll)
    {
        scrollRect = scroll;
        scrollRT = scroll.transform as RectTransform;
    }

    public void Tick()
    {
        Vector2 mouse = UnityHelpersShared.AdoptUIToScreen(Input.mousePosition);
        float halfHeight = scrollRT.rect.height / 2;
        // For example, a 500-unit-tall area has half height 250 and bands 100 units tall. The top
        // band spans from center +150 to +250 and the bottom band from −250 to −150.
        float boundZoneScrollHeight = halfHeight * 2 * BoundScrollAreaPercent;
        // The band math treats the transform's position as the center of the rect.
        Rect topRect = new Rect(scrollRect.transform.position.x - scrollRT.rect.width / 2,
                                scrollRect.transform.position.y + halfHeight - boundZoneScrollHeight,
                                scrollRT.rect.width,
                                boundZoneScrollHeight);
        Rect botRect = new Rect(topRect.x,
                                scrollRect.transform.position.y - halfHeight,
                                topRect.width,
                                topRect.height);
        scrollTop = topRect.Contains(mouse);
        scrollBot = botRect.Contains(mouse);
        // At a sensitivity of 1 and 60 frames per second, each frame in a band moves the offset by
        // about 0.17. The top band is checked first.
        if (scrollTop)
        {
            UIHelperShared.SetTopOffset(scrollRect,
                                  UIHelperShared.TopOffset(scrollRect) - 
                                  scrollRect.scrollSensitivity * Time.deltaTime * 10f);
        }
        else 
        if (scrollBot)
        {
            UIHelperShared.SetTopOffset(scrollRect,
                                  UIHelperShared.TopOffset(scrollRect) + 
                                  scrollRect.scrollSensitivity * Time.deltaTime * 10f);
        }
    }
}
