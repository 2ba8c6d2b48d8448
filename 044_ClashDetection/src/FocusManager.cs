/*
 * Tracks which TextControl holds keyboard focus and mirrors its Id into HotControl. Setting
 * FocusedControl clears the EventSystem selection when a control gains focus, updates HotControl
 * (0 when nothing is focused), raises the change event with the old and new controls, and then
 * picks the IME mode. Each frame, a focused control that has become invisible is unfocused. Start
 * registers IsInputFieldFocused with the EventSystem so it can see when a writable text control
 * holds focus.
 */
using System;
using ui.text;

public sealed class FocusManager : UnityEngine.MonoBehaviour
{
	public static FocusManager Instance => aux.Singleton<FocusManager>.Instance;

	TextControl _focusedControl;
	public TextControl FocusedControl
	{
		get
		{
			return _focusedControl;
		}

		set
		{
			if (_focusedControl == value)
				return;

			if (value != null && UnityEngine.EventSystems.EventSystem.current != null)
			{
				UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
			}

			var previousFocusedControl = _focusedControl;
			_focusedControl = value;
			HotControl = _focusedControl != null ? _focusedControl.Id : 0;
			OnFocusedControlChanged?.Invoke(previousFocusedControl, _focusedControl);
			if (UIHelperShared.IsSomeInputFieldFocused)
				UnityEngine.Input.imeCompositionMode = UnityEngine.IMECompositionMode.On;
			else
				UnityEngine.Input.imeCompositionMode = UnityEngine.IMECompositionMode.Auto;
		}
	}

	public event Action<TextControl, TextControl> OnFocusedControlChanged;

	public bool IsInputFieldFocused()
	{
		return FocusedControl != null && !FocusedControl.readOnly;
	}

	void Start()
	{
		UnityEngine.EventSystems.EventSystem.IsExternalInputFieldFocusedCallback += IsInputFieldFocused;
	}

	public int KeyboardControl => FocusedControl != null ? FocusedControl.Id : 0;

	/// <summary>
	/// Starts at -1, so the first assignment of 0 (no focus) still raises HotControlChanged.
	/// </summary>
	int _hotControl = -1;
	public event Action<int, int> HotControlChanged;
	public int HotControl
	{
		get { return _hotControl; }
		set
		{
			if (_hotControl == value) return;
			var previousControlId = _hotControl;
			_hotControl = value;
			HotControlChanged?.Invoke(previousControlId, _hotControl);
		}
	}

	void Update()
	{
		if (FocusedControl != null && !FocusedControl.Visible)
			FocusedControl.unFocus();
	}
}
