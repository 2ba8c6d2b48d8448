/*
 * Two Oculus helpers: one recenters the headset pose when the chosen controller button is pressed,
 * the other spins its object at a steady per-second rate.
 */
using iGUI;
using UnityEngine;

public class OVRResetOrientation : MonoBehaviour
{
	public OVRInput.RawButton resetButton = OVRInput.RawButton.Y;

	void Update()
	{
		if (OVRInput.GetDown(resetButton, OVRInput.Controller.Active))
		{
			OVRManager.display.RecenterPose();
		}
	}
}


public class OVRWaitCursor : MonoBehaviour
{
	public Vector3 rotateSpeeds = new Vector3(0, 0, -60);
	void Update()
	{
		transform.Rotate(rotateSpeeds * Time.smoothDeltaTime);
	}
}
