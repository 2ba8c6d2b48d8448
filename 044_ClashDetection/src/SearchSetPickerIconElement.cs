/*
 * Icon-layer part of a picker row, spawned under its own parent apart from the main view: it sets
 * its height and position, mirrors the selection style and shows the shared and warning icons.
 */
using SSet;
using UnityEngine;

public class SearchSetPickerIconElement : MonoBehaviour
{
    [SerializeField]
    private RectTransform rectTransform;
    [SerializeField]
    private ui5.ColorToggleInteractable5 toggleStyle;

    [SerializeField]
    private StaticTooltip tooltip;

    public GameObject ObjectSharedIcon;

    public GameObject ObjectWarningIcon;


    public void SetHeight(float h)
    {
        var rectSize = rectTransform.sizeDelta;
        rectSize.y = h;
        rectTransform.sizeDelta = rectSize;
    }

    public void SetIsSelected(bool value)
    {
        toggleStyle.SetState(value);
    }

    public void SetPosition(Vector2 pos)
    {
        rectTransform.anchoredPosition = pos;
    }

    public void SetIsShared(bool value)
    {
        ObjectSharedIcon.SetActive(value);
    }

    /// <summary>
    /// The tooltip text is set even when the icon is hidden; callers pass null in that case.
    /// </summary>
    public void SetIsBroken(bool value, string caption)
    {
        ObjectWarningIcon.SetActive(value);
        tooltip.SetText(caption);
    }
}
