/*
 * Removes itself as soon as it wakes, in edit mode too.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SteamVR_CameraFlip : MonoBehaviour
{
	void Awake()
	{
		Debug.Log("SteamVR_CameraFlip is deprecated in Unity 5.4 - REMOVING");
		DestroyImmediate(this);
	}
}
