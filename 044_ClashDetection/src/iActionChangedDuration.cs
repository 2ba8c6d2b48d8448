/*
 * Slider action that writes a horizontal float slider's value, formatted as a duration, into this
 * object's label. Calls from any other kind of element are ignored.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class iActionChangedDuration : iGUIAction
{
    iGUILabel info;

    void Awake()
    {
        info = GetComponent<iGUILabel>();
    }

    public override void act(iGUIElement caller)
    {
        iGUIFloatHorizontalSlider hslider = caller as iGUIFloatHorizontalSlider;
        if (hslider != null)
        {
            info.label.text = TypeHelperShared.FormatDuration(hslider.value);
        }
    }
}
