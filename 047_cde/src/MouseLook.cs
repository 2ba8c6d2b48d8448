using UnityEngine;

// MouseLook rotates the transform based on the mouse delta.
// Minimum and Maximum values can be used to constrain the possible rotation

/// MouseLook rotates the transform based on the mouse delta.
/// Minimum and Maximum values can be used to constrain the possible rotation

public class MouseLook : MonoBehaviour
{
	// Use this for initialization
	void Start()
	{
		// Make the rigid body not change rotation
		if (GetComponent<Rigidbody>())
		{
			// Physics must not rotate a body whose rotation is driven by the mouse.
			GetComponent<Rigidbody>().freezeRotation = true;
		}
	}
}
