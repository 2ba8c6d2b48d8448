/*
 * A MonoBehaviour whose Start and Update methods run no code.
 */
using UnityEngine;

public class ToggleGestureHandler : MonoBehaviour
{
	private void Start()
	{
	}

	private void Update()
	{
	}
}
