using UnityEngine;

/// <summary>
/// Holds the current UI scale and notifies subscribers when it changes; it also offers a
/// high-density display check based on screen DPI.
/// </summary>
public static class RetinaSupport
{
	public const float DPI_SCALE_2 = 2.0f;
	public const float DPI_SCALE_4 = 4.0f;

	public const float DEFAULT_DPI_SCALE = 1.0f;

	public static bool DoesRetinaDisplayPresent
	{
		get
		{
			// True at 192 DPI and above (4 × 48).
			return Screen.dpi >= DPI_SCALE_4 * 48;
		}
	}

	private static float _uiDPIScale = DEFAULT_DPI_SCALE;

	public static System.Action OnUiDPIScaleWasChanged;
	public static System.Action<float, float> OnUIScaleChanged;

	public static float uiDPIScale
	{
		get
		{
			return _uiDPIScale;
		}
		private set
		{
			// A value approximately equal to the current one is ignored and neither event fires.
			// Otherwise, going from 1 to 2 for example, both fire, the second with (1, 2).
			if(Mathf.Approximately(_uiDPIScale, value))
				return;

			var oldScale = _uiDPIScale;
			_uiDPIScale = value;
			OnUiDPIScaleWasChanged?.Invoke();
			OnUIScaleChanged?.Invoke(oldScale, _uiDPIScale);
		}
	}

	public static void SetUIScale (float value)
	{
		uiDPIScale = value;
	}
}
