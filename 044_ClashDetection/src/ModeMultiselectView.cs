/*
 * Holds inspector-assigned references to a multiselect view's canvas, header, toolbar and buttons,
 * and has no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

using ui.common;

using ui6;

public class ModeMultiselectView : MonoBehaviour
{
    public Canvas Canvas;
    public ZText Header;
    public Button ButtonClose;
    public ToggleButton6 ButtonProperties;
    public Button ButtonCreateIssue;
    public Button ButtonCreateStamp;
    public RectTransform ToolbarRT;
    public ToggleButton6 SelectBoxToggle;
	public SimpleHelpTip SelectBoxHelpTip;
}
