/*
 * Holds inspector-assigned references to a panel's elements: two containers, a close button, a
 * marker toggle, a click-blocking area, a slider with its value-changed action, and a screenshot
 * visibility toggle; it has no logic of its own.
 */
using UnityEngine;
using iGUI;
using ui;
using input2;
using UnityEngine.Assertions;
using aux;



public class GUIPosition3DIssue : MonoBehaviour
{
	[SerializeField] public iGUIElement container;
	[SerializeField] public iGUIElement inspectorContainer;
	[SerializeField] public ui.common.Element closeButton;
	[SerializeField] public ui.common.ToggleButton2 setMarkerAtCameraPos;
	[SerializeField] public ui.common.Area screenBlockClicksArea;

	[SerializeField] public FloatHorizontalSliderExtented slider;
	[SerializeField] public iGUIActionSliderValueChanged2 sliderStrokeUpdater;
	[SerializeField] public ui.common.ToggleButton visibleOnScreenshot;
}
