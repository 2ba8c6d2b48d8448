/*
 * Generic picker specialized for Color values shown with ColorUI5 items.
 */
using UnityEngine;

public class GUIColorPicker5 : GUIPicker5<Color, ColorUI5>
{
}
