/*
 * Keeps track of which markup tool button is selected and sets the toolbar panel height from the
 * number of enabled buttons. The crop and set-position buttons can be turned off.
 */
using ui.common;
using UnityEngine;

public class EditMarkupsToolbar : MonoBehaviour
{
    [SerializeField]
    private iGUI.iGUIPanel panel;

    public ToggleButton2 deafultMode;
    public ToggleButton2 crop;
    public ToggleButton2 pen;
    public ToggleButton2 callout;
    public ToggleButton2 text;
    public ToggleButton2 line;
    public ToggleButton2 arrow;
    public ToggleButton2 ellipse;
    public ToggleButton2 polygon;
    public ToggleButton2 polyline;
    public ToggleButton2 rectangle;
    public ToggleButton2 setPositionMode;

    private ToggleButton2 selectedModeBtn;

    void Start()
    {
        RefreshToolbarHeight();
    }

    /// <summary>
    /// Deselects the previous button and selects the new one; null clears the selection, and
    /// picking the same button again does nothing.
    /// </summary>
    public void SelectToggleBtn(ToggleButton2 modebtn)
    {
        if (selectedModeBtn != modebtn)
        {
            if (selectedModeBtn != null)
                selectedModeBtn.SetState(false);
            selectedModeBtn = modebtn;
            if (selectedModeBtn != null)
                selectedModeBtn.SetState(true);
        }
    }

    public void ToggleSetPositionModeEnabled(bool enable)
    {
        setPositionMode.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void ToggleCropModeEnabled(bool enable)
    {
        crop.SetEnabled(enable);
        RefreshToolbarHeight();
    }

    public void RefreshToolbarHeight()
    {
        // Matches the twelve button fields.
        int buttonCount = 12;
        if (!setPositionMode.IsEnabled())
        {
            buttonCount -= 1;
        }
        if (!crop.IsEnabled())
        {
            buttonCount -= 1;
        }

        float marginTop = 9f;
        float marginBottom = 9f;
        // Each button is 48 tall with 9 between buttons and 9 above and below, e.g. 12 buttons
        // give 18 + 576 + 99 = 693 and 10 give 579.
        float heightPos = marginTop + marginBottom + buttonCount * 48 + ((float)buttonCount - 1) * 9f;
        panel.setHeight(heightPos);
    }
}
