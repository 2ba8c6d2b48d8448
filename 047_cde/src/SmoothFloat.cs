/*
 * Ramps Value linearly from the minimum up to 1 over the given number of real-time seconds after
 * activation; for example, time 2 and min 0.2 give 0.6 one second in.
 */
using UnityEngine;

public class SmoothFloat
{
	private float minValue;

	private float timeToFullValue;

	private float startedAt;

	private bool started;

	public float Value
	{
		get
		{
			if (!started)
			{
				return minValue;
			}

			float value = Time.realtimeSinceStartup - startedAt;
			float t = Mathf.Min(1f, value / timeToFullValue);
			float num = 1f - minValue;

			return minValue + num * t;
		}
	}

	public SmoothFloat(float time, float min01)
	{
		timeToFullValue = time;
		minValue = min01;
	}

	public void SetIsActive(bool value)
	{
		// Only a change of state restarts the timer, so calling SetIsActive(true) again does not
		// reset the ramp.
		if (started != value)
		{
			startedAt = Time.realtimeSinceStartup;
			started = value;
		}
	}
}
