/*
 * Splits a visible container's width between two title buttons and recalculates only when that
 * width changes. Each button gets half of the width minus 16, so a width of 216 gives 100 each.
 */
using UnityEngine;
using iGUI;
using ui.common;

internal class HistoryButtonsWidthChanger : MonoBehaviour
{
    [SerializeField]
    private TitleWidthChanger Button1;

    [SerializeField]
    private TitleWidthChanger Button2;

    [SerializeField]
    private iGUIContainer container;

    private float lastWidth = 0;

    public void Update()
    {
        if (iGUIHelper.IsVisible(container) && container.rect.width != lastWidth)
        {
            lastWidth = container.rect.width;
            var maxWidth = (lastWidth - 16) * 0.5f;
            
            Button1.SetMaxWidth(maxWidth);
            Button2.SetMaxWidth(maxWidth);
        }
    }
}
