/*
 * Draws the iGUI root, then each enabled post-draw layer on top, into the VR GUI; the system
 * cursor is hidden when mouse input is accepted.
 */
using iGUI;
using UnityEngine;

public class ViewerVRGUI : VRGUI
{
	[SerializeField]
	iGUIElement[] postDrawLayers = new iGUIElement[0];

	public override void Start()
	{
		base.Start();
		if (acceptMouse)
			Cursor.visible = false;
	}

	public override void OnVRGUI()
	{
		var root = iGUIRoot.instance;
		if (root == null)
			return;
		root.SendMessage("OnGUI");
		foreach (var layer in postDrawLayers)
			if (layer.enabled)
				layer.SendMessage("draw");
	}
}
