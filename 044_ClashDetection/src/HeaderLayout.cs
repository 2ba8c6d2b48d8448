/*
 * Fits a header caption and its sorting button side by side. Each frame, a width change above 0.1
 * or a CallRefresh request triggers Refresh. Refresh sizes the caption to its text width plus an
 * 8-unit margin, narrows it if both items would overflow, and places the button right after it.
 */
using aux;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class HeaderLayout : MonoBehaviour
{
    private const float leftOffset = 8;
    [SerializeField] private RectTransform container;
    [SerializeField] private Text caption;
    [SerializeField] private RectTransform sortingButtonRt;

    private bool dirty;
    private float lastWidth = 0;

    void Update()
    {
        dirty |= Math.Abs(container.rect.width - lastWidth) > 0.1f;

        if(dirty)
        {
            dirty = false;
            lastWidth = container.rect.width;
            Refresh();
        }
    }
    public void CallRefresh()
    {
        dirty = true;
    }
    [ContextMenu("Refresh")]
    private void Refresh()
    {
        float captionWidth = HelperV5.CalculateCaptionWidth(caption, caption.text) + leftOffset;
        float sortingButtonWidth = sortingButtonRt.rect.width;

        // For example, container 100, button 24 and caption 90: 114 exceeds 100, so the caption
        // becomes 76 and the button sits at x 76.
        if (captionWidth + sortingButtonWidth > container.rect.width)
            captionWidth = container.rect.width - sortingButtonWidth;

        caption.rectTransform.sizeDelta = new Vector2(captionWidth, caption.rectTransform.sizeDelta.y);
        sortingButtonRt.anchoredPosition = sortingButtonRt.anchoredPosition.SetX(captionWidth);
    }
}
