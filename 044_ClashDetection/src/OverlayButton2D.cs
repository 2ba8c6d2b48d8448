/*
 * Places a button at a normalized point inside its parent rect and tests screen points against its
 * click area, counting hits only while its container object is itself active.
 */
using aux;
using UnityEngine;

public class OverlayButton2D : MonoBehaviour
{
    [SerializeField] private GameObject container;

    [SerializeField] private RectTransform containerRect;

    [SerializeField] private RectTransform clickArea;

    public void SetPosition(Vector2 pos)
    {
        containerRect.anchorMin = pos;
        containerRect.anchorMax = pos;
        containerRect.anchoredPosition = Vector2.zero;
    }

    public bool IsClicked(Vector2 pos)
    {
        if (container.activeSelf && UnityHelpersShared.RectangleContainsScreenPoint(clickArea, pos))
        {
            return true;
        }

        return false;
    }
}
