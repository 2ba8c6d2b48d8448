/*
 * While the window on this object is enabled, brings it to the front each frame.
 */
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIWindow))]
class TopmostWindow : MonoBehaviour {
	iGUIWindow target;

	void Awake() {
		target = GetComponent<iGUIWindow>();
	}

	void Update() {
		if (target.enabled) {
			target.bringToFrontLate();
		}
	}
}
