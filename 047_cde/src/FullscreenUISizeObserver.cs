/*
 * Keeps the current fullscreen UI size, recomputing it when the resolution or the UI DPI scale
 * changes, and raises OnChanged only when the size actually differs.
 */
using System;
using aux;
using UnityEngine;

/* Description: Helps figure out the actual size of fullscreenUI element */
public class FullscreenUISizeObserver : IGetEventedProperty<Vector2> {

	public event Action<Vector2> OnChanged;
	public Vector2 Value { get; private set; }

	public FullscreenUISizeObserver () {
		Refresh();
		Events.Subscribe<ResolutionChange>(_ => Refresh());
		RetinaSupport.OnUiDPIScaleWasChanged += Refresh;
	}

	void Refresh () {
		var prevValue = Value;
		Value = UnityHelpersShared.ui3ScreenSize;
		if (Value != prevValue) OnChanged?.Invoke(Value);
	}
}
