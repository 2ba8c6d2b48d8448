/*
 * Styles a priority badge from the shared priority table. The icon gets the small or big sprite
 * and its tint, and the frame gets the background colour.
 */
using UnityEngine;
using UnityEngine.UI;

public class IssuePriorityView : MonoBehaviour
{
    [SerializeField]
    private Image Frame;
    [SerializeField]
    private Image Icon;
    [SerializeField]
    private bool useBigSprite;

    public void Refresh(vim.Marker.PriorityEnum priority)
    {
        IssuePriorityData issuePriorityData = MarkersHelperShared.priorities[priority];
        // Icon
        Icon.sprite = useBigSprite ? issuePriorityData.bigSprite : issuePriorityData.sprite;
        Icon.color = issuePriorityData.textureColor;
        // Frame
        Frame.color = issuePriorityData.backgroundColor;
    }
}
