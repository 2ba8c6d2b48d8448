/*
 * Stores the last awakened instance statically; getInstance returns null before Awake.
 */
using UnityEngine;
using iGUI;
using ui.text;
using ui.common;

public class iGUICode_viewer : MonoBehaviour {
	
	private static iGUICode_viewer instance;
	
	void Awake () {
		instance = this;
	}
	
	public static iGUICode_viewer getInstance () {
		return instance;
	}
	
}
