using UnityEngine;
using iGUI;

[RequireComponent(typeof(iGUILabel))]
public class TextShortenerForLabel : TextShortener
{
    protected override void Start()
    {
        base.Start();

        iGUILabel label = GetComponent<iGUILabel>();

        // The style is taken by reference, so later changes made by automatic height are seen here
        // too; the width is read once, at start.
        currentStyle = label.style; //it is a reference, that witch is set by automatic height
        carrier = label;
        carrierWidth = carrier.getAbsoluteRectNonScaled().width;
    }
}
