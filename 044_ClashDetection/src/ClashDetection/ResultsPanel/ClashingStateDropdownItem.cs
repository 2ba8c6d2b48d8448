/*
 * Draws one clash-state entry in a dropdown: the base item shows the caption and flags, then an
 * icon is chosen from three sprites set in the inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    public class ClashingStateDropdownItem : DropdownItemBase
    {
        [SerializeField] private GameObject stateIconHolder;
        [SerializeField] private Image stateIconImg;
        
        [SerializeField] private Sprite clashingSprite;
        [SerializeField] private Sprite resolvedSprite;
        [SerializeField] private Sprite ignoredSprite;
        
        public void Refresh(eClashState clashingState, string caption, bool isSelected, bool isToggled, bool isPassive = false)
        {
            Refresh(caption, isSelected, isToggled, isPassive);
            
            Sprite iconSprite = null;

            // Approved maps to the ignored sprite. Any state other than these three leaves the
            // sprite null, which hides the icon holder and clears the image.
            if (clashingState == eClashState.Clashing)
                iconSprite = clashingSprite;
            else if (clashingState == eClashState.Approved)
                iconSprite = ignoredSprite;
            else if (clashingState == eClashState.Resolved)
                iconSprite = resolvedSprite;

            stateIconHolder.SetActive(iconSprite != null);
            stateIconImg.sprite = iconSprite;
        }
    }
}
