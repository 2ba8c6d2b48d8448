/*
 * Sets an Image's sprite and size once on Awake, picking the tablet or desktop pair from
 * RuntimePropertiesShared.IsTablet.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlatformDependetImage : MonoBehaviour
{
    [SerializeField]
    private Image target;
    [SerializeField]
    private bool changeHeight = true;
    [SerializeField]
    private bool changeWidth = true;
    [Header("Desktop")]
    [SerializeField]
    private Sprite desktopSprite;
    [SerializeField]
    private float desktopSize = 16;
    [Header("Tablet")]
    [SerializeField]
    private Sprite tabletSprite;
    [SerializeField]
    private float tabletSize = 24;
    void Awake()
    {
        if (RuntimePropertiesShared.IsTablet.Value)
        {
            target.sprite = tabletSprite;
            // Only the axes enabled by changeWidth and changeHeight are overwritten; the other
            // keeps its current sizeDelta, so with both flags false only the sprite changes.
            var rectSize = target.rectTransform.sizeDelta;
            if (changeWidth)
                rectSize.x = tabletSize;

            if (changeHeight)
                rectSize.y = tabletSize;

            target.rectTransform.sizeDelta = rectSize;
        }
        else
        {
            target.sprite = desktopSprite;
            var rectSize = target.rectTransform.sizeDelta;
            if (changeWidth)
                rectSize.x = desktopSize;

            if (changeHeight)
                rectSize.y = desktopSize;

            target.rectTransform.sizeDelta = rectSize;
        }
    }
}
