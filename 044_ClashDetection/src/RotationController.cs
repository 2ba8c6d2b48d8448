/*
 * Turns a moved touch into a rotation event: each delta axis is scaled by 500, divided by the
 * larger UI screen side, and sent synchronously as RotationAxesChange.
 */
using UnityEngine;
using application.logic;
using aux;

public class RotationController
{
	const float horizontalMapping = 500f;
	const float verticalMapping = 500f;

	public static void OnMovedTouch(Touch touch)
	{
		var deltaMapped = new Vector2(touch.deltaPosition.x * horizontalMapping, touch.deltaPosition.y * verticalMapping);
		// Dividing by the larger side means a 2-unit x delta on a 1000-wide screen gives 2 * 500 /
		// 1000 = 1.
		var screenDimensionFactor = Mathf.Max(UnityHelpersShared.ui3ScreenWidth, UnityHelpersShared.ui3ScreenHeight);
		Events.CallSync(new RotationAxesChange() { stateAxes = deltaMapped / screenDimensionFactor });
	}
}
