/*
 * Draws a texture at the screen projection of the navigation pivot, shrinking it to nothing over
 * one second. Animate starts the one-second window and StopAnimate ends it early. OnGUI draws only
 * on Repaint, while the window is open, when the pivot and camera exist, the platform allows it,
 * and the pivot is in front of the camera.
 */
using aux;
using UnityEngine;

public class OrbitPointUI:MonoBehaviour
{
	public Texture2D texture;

	float navigatePivot_timeStartAnimate;

	float navigatePivot_timeStopAnimate;

	public static void Animate()
	{
		Singleton<OrbitPointUI>.Instance.AnimateInternal();
	}

	public static void StopAnimate()
	{
		Singleton<OrbitPointUI>.Instance.StopAnimateInternal();
	}

	void Awake()
	{
		useGUILayout = false;
	}

	void AnimateInternal()
	{
		float realtimeSinceStartup = Time.realtimeSinceStartup;
		// A call during a running animation neither restarts nor extends it.
		if (realtimeSinceStartup > navigatePivot_timeStopAnimate)
		{
			navigatePivot_timeStartAnimate = realtimeSinceStartup;
			navigatePivot_timeStopAnimate = realtimeSinceStartup + 1f;
		}
	}

	void StopAnimateInternal()
	{
		navigatePivot_timeStopAnimate = Time.realtimeSinceStartup;
	}

	void OnGUI()
	{
		RefreshPivot();
	}

	void RefreshPivot()
	{
		if (Scene.vimRoot == null || !Scene.vimRoot.navigatePivot.HasValue ||
		    UnityHelpersShared.Camera3d == null)
		{
			return;
		}

		if (!SingletonShared<IPlatformSpecific>.Instance.CanShowOribitUIOnStandalone())
		{
			return;
		}

		Event e = Event.current;

		if (e.type != EventType.Repaint)
		{
			return;
		}

		float realtimeSinceStartup = Time.realtimeSinceStartup;
		if (realtimeSinceStartup < navigatePivot_timeStartAnimate || realtimeSinceStartup > navigatePivot_timeStopAnimate)
		{
			return;
		}

		// Goes from 1 to 0 across the window; halfway through it is 0.5, so the drawn square is
		// half of 32 × DPI scale wide.
		float animateScale = 1f - (realtimeSinceStartup - navigatePivot_timeStartAnimate) /
			(navigatePivot_timeStopAnimate - navigatePivot_timeStartAnimate);

		var point = UnityHelpersShared.Camera3d.WorldToScreenPoint(Scene.vimRoot.navigatePivot.Value);

		if (point.z <= 0) // Не рисуем, когда он за камерой.
		{
			return;
		}

		var point2 = UnityHelpersShared.AdoptCameraToScreen(point);

		float size = 16 * RetinaSupport.uiDPIScale;

		// The square is centred on the projected point, with y flipped because GUI coordinates
		// start at the top.
		Graphics.DrawTexture(
			new Rect(point2.x - size * animateScale, UnityHelpersShared.NativeScreenHeight - point2.y - size * animateScale,
				size * 2 * animateScale, size * 2 * animateScale), texture);
	}
}
