/*
 * Logs a notice and destroys itself on Awake, even in editor.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SteamVR_CameraMask : MonoBehaviour
{
	void Awake()
	{
		Debug.Log("SteamVR_CameraMask is deprecated in Unity 5.4 - REMOVING");
		DestroyImmediate(this);
	}
}
