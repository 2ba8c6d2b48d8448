/*
 * Shows the filled or the empty sprite on the icon image, chosen by the flag passed to Refresh.
 */
using UnityEngine;
using UnityEngine.UI;

public class FilterButton6 : MonoBehaviour {
    [SerializeField]
    private Image icon;
    [SerializeField]
    private Sprite emptySpr;
    [SerializeField]
    private Sprite filledSpr;

    public void Refresh(bool isFilled) {
        icon.sprite = isFilled ? filledSpr : emptySpr;
    }
}
