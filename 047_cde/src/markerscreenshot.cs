/*
 * Captures a screenshot through ScreenshotMaker and, when the GUI rect has area, runs BakeRect as
 * a coroutine on the app entry point to read that screen region into the texture. Otherwise the
 * callback fires at once. BakeRect can switch the camera area to fullscreen, waits for the frame
 * to end, and restores the camera before calling back.
 */
using System;
using System.Collections;
using UnityEngine;
using aux;
using settings;

public class MarkerScreenshot
{
	public static void Take(bool makeCameraFullscreen, Action<Texture2D> callback, Rect guiRect)
	{
		Singleton<ScreenshotMaker>.Instance.ReadPixelsAsync(
			makeCameraFullscreen,
			(Texture2D screenshot) => HandleScreenShotCreated(screenshot, guiRect, makeCameraFullscreen, callback)
		);
	}

	private static void HandleScreenShotCreated(Texture2D screenshot,
		Rect guiRect, 
		bool makeCameraFullscreen, 
		Action<Texture2D> callback)
	{
		// Both branches end by passing the same screenshot object, which may be null, to the
		// callback.
		Action onFinish = () => callback?.Invoke(screenshot);
		
		if (screenshot != null && guiRect.width > 0 && guiRect.height > 0) 
		{
			Singleton<AppEntryPointBase>.Instance.StartCoroutine(
				BakeRect(screenshot, guiRect, makeCameraFullscreen, onFinish));
		}
		else 
		{
			onFinish.Invoke();
		}
	}

	public static Rect IntersectWithScreen(Rect rect)
	{
		var borders = new Rect(0, 0, Screen.width, Screen.height);
		return Intersect(rect, borders);
	}

	/// <summary>
	/// Clips rect by taking the larger of the two mins and the smaller of the two maxes. For
	/// example, (-10, 0, 100, 100) on a 1920x1080 screen gives x 0 and width 90. Rects that do not
	/// overlap come out with zero or negative size.
	/// </summary>
	public static Rect Intersect(Rect rect, Rect borders)
	{
		return new Rect(rect)
		{
			max = new Vector2(
				Mathf.Min(rect.max.x, borders.max.x),
				Mathf.Min(rect.max.y, borders.max.y)),
			min = new Vector2(
				Mathf.Max(rect.min.x, borders.min.x),
				Mathf.Max(rect.min.y, borders.min.y))
		};
	}

	public static IEnumerator BakeRect(Texture2D texture, Rect rect, bool makeCameraFullscreen, Action onFinish = null)
	{
		if (makeCameraFullscreen)
		{
			LSingleton<CameraArea>.Instance.ToggleFullscreenForScreenshot(true);
		}
		
		// Pixels are read only after the frame finishes rendering, with one extra frame of waiting
		// when VR is active.
		yield return new WaitForEndOfFrame();
		if (VRManagerShared.Active)
			yield return new WaitForEndOfFrame();

		if (texture != null)
		{
			// Flips y from GUI coordinates, which have their origin at the top, to screen
			// coordinates, which have it at the bottom. On a 1080-pixel screen, y 100 with height
			// 200 becomes 780.
			rect.y = Screen.height - rect.y - rect.height;
			rect = IntersectWithScreen(rect);
			if (rect.width > 0 && rect.height > 0)
			{
				var w = Mathf.RoundToInt(rect.width);
				var h = Mathf.RoundToInt(rect.height);
				if (w == texture.width && h == texture.height)
				{
					texture.ReadPixels(rect, 0, 0);
					texture.Apply();
				}
				else
				{		
					// When the sizes differ, the region is read into a temporary texture and
					// copied into the screenshot at the same offset.
					Texture2D blitted = TextureHelper.CreateEmpty("BakeRect", w, h, TextureFormat.RGB24, false, false, false);
					blitted.ReadPixels(rect, 0, 0);
					texture.SetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), w, h, blitted.GetPixels());
					texture.Apply();	
					TextureHelper.DestroyTexture(blitted);
				}
			}
		}
		else
		{
			Debug.LogWarning("Texture was null");
		}

		if (makeCameraFullscreen)
		{
			LSingleton<CameraArea>.Instance.ToggleFullscreenForScreenshot(false);
		}

		onFinish?.Invoke();
	}
}
