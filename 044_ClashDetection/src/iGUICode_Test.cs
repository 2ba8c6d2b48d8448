/*
 * Keeps serialized iGUI element references and exposes the last awakened instance through a static
 * getter.
 */
using UnityEngine;
using iGUI;
using ui.text;
using ui.common;

public class iGUICode_Test : MonoBehaviour {
	
	[HideInInspector] public iGUITextarea textarea1;
	[HideInInspector] public iGUILabel label1;
	[HideInInspector] public MultilineField uitextMultilineField1;
	[HideInInspector] public Element uicommonElement1;
	[HideInInspector] public iGUIRoot root1;
	
	private static iGUICode_Test instance;
	
	void Awake () {
		// Each Awake overwrites the static, and getInstance returns null before any Awake.
		instance = this;
	}
	
	public static iGUICode_Test getInstance () {
		return instance;
	}
	
}
