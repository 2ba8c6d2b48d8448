/*
 * Places a handle on an image from a relative point and shows its highlight when selected.
 */
using UnityEngine;
using UnityEngine.UI;

public class SnappingSheetHandle5 : MonoBehaviour
{
    [SerializeField] RectTransform container;
    [SerializeField] Image subElem;

    public void Toggle(bool selected)
    {
        subElem.enabled = selected;
    }

    public void SetPosition(Vector2 relative, Vector2 imgSize)
    {
        // Both axes scale by width, then y is flipped: relative (0.5,0.1) on a 200x100 image gives
        // (100,80).
        var pos = relative * imgSize.x;

        pos.y = imgSize.y - pos.y;

        container.anchoredPosition = pos;
    }
}
