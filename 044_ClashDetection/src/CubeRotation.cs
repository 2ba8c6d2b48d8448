using UnityEngine;

public class CubeRotation : MonoBehaviour
{
	// Use this for initialization
	void Start()
	{
		Application.targetFrameRate = 30;
	}
	
	// Update is called once per frame
	void Update()
	{
		// Frame-rate independent: 10, 40 and 80 degrees per second around x, y and z.
		float time = Time.deltaTime * 100;
		var diff = new Vector3(time * 0.1f, time * 0.4f, time * 0.8f);
		transform.Rotate(diff);
	}
}
