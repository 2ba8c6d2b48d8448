/*
 * Swaps the root and sector images between default and hovered sprites, and tests a screen point
 * against a drag zone rectangle.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class SheetUserAvatar2DDragBehaviour : MonoBehaviour
{
    [SerializeField] private RectTransform dragClickZone;
    [SerializeField] private Image root;
    [SerializeField] private Sprite rootDefault, rootHovered;
    [SerializeField] private Image sector;
    [SerializeField] private Sprite sectorDefault, sectorHovered;

    public void SetIsHovered(bool isHovered)
    {
        root.sprite = isHovered ? rootHovered : rootDefault;
        sector.sprite = isHovered ? sectorHovered : sectorDefault;
    }
    public bool IsMouseInDragZone(Vector2 mouse)
    {
        // An inactive object never reports a hit, so a hidden avatar can't be picked up. Otherwise
        // RectangleContainsUIPoint decides.
        return this.gameObject.activeInHierarchy && dragClickZone.RectangleContainsUIPoint(mouse);
    }
}
