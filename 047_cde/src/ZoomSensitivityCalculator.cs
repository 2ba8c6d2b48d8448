/*
 * Turns a zoom input delta into camera movement along the view ray, scaled by a sensitivity that
 * follows the distance to the scene. Each call raycasts the main ray and one jittered ray in a
 * narrow cone, and the nearer hit sets the sensitivity; with no hit, the sensitivity drifts toward
 * a default. The result is damped after backward reversals and its growth is rate-limited. The
 * instance keeps the last sensitivity, the last direction and the reversal times between calls.
 */
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

using aux;

public class ZoomSensitivityCalculator
{
	private const float minSensitivity = 7f;
	private const float distanceSensitivityMultiplier = 1.5f;
	private const float maxSensitivity = 2000f;

	private readonly float noObjectCastSensitivity;
	private const float regainSensitivityNoCastTime = 2f;

	private List<float> timesWhenDirectionChanged = new List<float>();
	private const float maxSensitivityGain_MouseWheel = 20f;
	private const float maxSensitivityGain_PerSecond = 200f;
	private const float sensitivityDumpenTime = 1.5f;

	private float lastSensitivity = 80f;
	private bool lastDirectionWasForward = true;
	private float timeHadCast;

	public ZoomSensitivityCalculator()
	{
		noObjectCastSensitivity = RuntimePropertiesShared.IsStandalone.Value ? 160 : 100;
	}

	public Vector3 GetDelta(float delta, Ray ray, bool mouseWheel, float raycastDistance)
	{
		float sensitivity;

		bool directionForward = delta > 0;
		// Only a switch to backward or zero delta takes this branch. It skips raycasting, cuts
		// sensitivity by 20% and records the time for later damping.
		if (directionForward != lastDirectionWasForward && !directionForward)
		{
			sensitivity = lastSensitivity * 0.8f;
			timesWhenDirectionChanged.Add(Time.time);
		}
		else
		{
			bool foundHit1 = UnityHelpersShared.Raycast(ray, out var hitPoint1, raycastDistance,
				Clicks3DHelperShared.maskOnlyScene, AdvancedCameraHelper.IgnoreTransparentForNav);
			bool foundHit2 = RaycastAuxiliaryRay(ray, raycastDistance, out var hitPoint2);

			if (!CalculateSensitivityBasedOnTwoRays(ray.origin,
					foundHit1, hitPoint1, foundHit2, hitPoint2,
					out sensitivity))
			{
				sensitivity = RegainSensitivityWhenNoObjectsCasted(lastSensitivity, timeHadCast, noObjectCastSensitivity);
			}

			sensitivity = DumpenSensitivityAfterDirectionChange(sensitivity, timesWhenDirectionChanged);
			sensitivity = PreventSensitivityJumps(mouseWheel, sensitivity, lastSensitivity);
		}

		lastSensitivity = sensitivity;
		lastDirectionWasForward = directionForward;

		var camDelta = sensitivity * delta;
		return ray.direction * camDelta;
	}

	private static bool RaycastAuxiliaryRay(Ray zoomDirection, float raycastDistance, out Vector3 hitPoint2)
	{
		int frame = Time.frameCount;
		// The frame count picks the jittered ray. On frame 10 the circle angle is 1110 % 360 = 30
		// and the axis angle is 40 % 11 = 7, so successive frames sample different directions.
		float degreesInConeCircle = frame * 111 % 360;
		float degreesInConeAxis = frame * 4 % 11;
		const int rayCastConeAngle = 1;

		Ray ray;
		using (var rays = SceneBinding.EnumerateRaysInCone(zoomDirection.origin, zoomDirection.direction,
			rayCastConeAngle, degreesInConeAxis, degreesInConeCircle).GetEnumerator())
		{
			rays.MoveNext();
			ray = rays.Current;
		}
		bool foundHit2 = UnityHelpersShared.Raycast(ray, out hitPoint2, raycastDistance,
			Clicks3DHelperShared.maskOnlyScene, AdvancedCameraHelper.IgnoreTransparentForNav);
		return foundHit2;
	}

	private bool CalculateSensitivityBasedOnTwoRays(Vector3 origin,
		bool hit1, Vector3 hitPoint1, bool hit2, Vector3 hitPoint2, out float sensitivity)
	{
		if (hit1 || hit2)
		{
			float castMinDist;
			if (hit1 && hit2)
			{
				float distSquared1 = (hitPoint1 - origin).magnitude;
				float distSquared2 = (hitPoint2 - origin).magnitude;
				castMinDist = Mathf.Min(distSquared1, distSquared2);
			}
			else
			{
				castMinDist = hit1 ? (hitPoint1 - origin).magnitude : (hitPoint2 - origin).magnitude;
			}

			// Example: a nearest hit 20 units away gives 30. Hits nearer than about 4.67 units
			// clamp to 7, and hits beyond about 1333 units clamp to 2000.
			sensitivity = Mathf.Clamp(castMinDist * distanceSensitivityMultiplier, minSensitivity,
				maxSensitivity);
			timeHadCast = Time.time;
			return true;
		}

		sensitivity = 0;
		return false;
	}

	private static float RegainSensitivityWhenNoObjectsCasted(float lastSensitivity, float timeHadCast, float noObjectCastSensitivity)
	{
		// Example: 1 second after the last hit, the result lies halfway between the last
		// sensitivity and the default; from 2 seconds on, it equals the default.
		float castPart = Mathf.Clamp01((Time.time - timeHadCast) / regainSensitivityNoCastTime);
		return Mathf.Lerp(lastSensitivity, noObjectCastSensitivity, castPart);
	}

	private static float DumpenSensitivityAfterDirectionChange(float sensitivity, List<float> timesWhenDirectionChanged)
	{
		if (timesWhenDirectionChanged.Any())
		{
			int dumpenCount = 0;
			// The loop walks backwards so RemoveAt does not shift entries not yet visited.
			// Reversals 1.5 seconds old or older are dropped.
			for (int i = timesWhenDirectionChanged.Count - 1; i >= 0; i--)
			{
				if (Time.time - timesWhenDirectionChanged[i] < sensitivityDumpenTime)
				{
					dumpenCount++;
				}
				else
				{
					timesWhenDirectionChanged.RemoveAt(i);
				}
			}

			if (dumpenCount > 0)
			{
				// Two reversals, the newest 0.75 s ago: the loss is 0.5, and the factor is 1 - 0.5
				// + 0.5 * 0.5 = 0.75.
				float multiplierLoss = 0.3f + 0.1f * Mathf.Clamp(dumpenCount, 1, 4);
				float timeMoment = timesWhenDirectionChanged.Last();
				sensitivity = (1 - multiplierLoss + multiplierLoss * Mathf.Clamp01((Time.time - timeMoment) / sensitivityDumpenTime)) * sensitivity;
			}
		}

		return sensitivity;
	}

	private static float PreventSensitivityJumps(bool mouseWheel, float sensitivity, float lastSensitivity)
	{
		float maxSensitivityGain;
		if (mouseWheel)
		{
			maxSensitivityGain = maxSensitivityGain_MouseWheel;
		}
		else
		{
			maxSensitivityGain = Time.deltaTime * maxSensitivityGain_PerSecond;
		}

		// Only increases are capped, at 20 per wheel event or 200 per second otherwise; decreases
		// pass through unchanged.
		if (sensitivity - lastSensitivity > maxSensitivityGain)
		{
			sensitivity = lastSensitivity + maxSensitivityGain * Mathf.Sign(sensitivity - lastSensitivity);
		}

		return sensitivity;
	}
}
