/*
 * Keeps a current color chosen from a serialized list, shows it on a button and raises
 * ColorChangeEvent whenever it changes. Awake selects the first color before initializing the
 * picker. It then wires the button click to toggle the picker, a new selection to
 * OnSelectedHandler, and a click on the selected item or outside the control to hiding the picker.
 * OnDestroy removes the same handlers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

/// <summary>
/// Simplified implementation for simple cases.
/// </summary>
public sealed class ColorSelector : ColorSelectorBase
{
	[SerializeField]
	private ColorUI5 _colorButton;
	[SerializeField]
	private GUIColorPicker5 _colorPicker;
	[SerializeField]
	private ExternalClick5 _externalClick;

	[SerializeField]
	private List<Color> _availableColors = new List<Color>();
	private Color _currentColor = Color.clear;

	public override event Action<Color> ColorChangeEvent = delegate { };

	private void Awake()
	{
		// With an empty list the current color stays Color.clear and the picker is never
		// initialized. Otherwise ColorChangeEvent already fires here during Awake.
		if (_availableColors.Count > 0)
		{
			SetColor(AvailableColors[0]);
			_colorPicker.Init(_availableColors);
		}
		_colorButton.clickCallback += _colorPicker.Toggle;
		_colorPicker.onSelected += OnSelectedHandler;
		_colorPicker.clickedOnSelected += HideToggle;
		if (_externalClick)
		{
			_externalClick.OnExternalClick += HideToggle;
		}
	}

	private void OnDestroy()
	{
		if (_colorButton)
		{
			_colorButton.clickCallback -= _colorPicker.Toggle;
		}
		if (_colorPicker)
		{
			_colorPicker.onSelected -= OnSelectedHandler;
			_colorPicker.clickedOnSelected -= HideToggle;
		}
		if (_externalClick)
		{
			_externalClick.OnExternalClick -= HideToggle;
		}
	}

	public override List<Color> AvailableColors
	{
		get
		{
			return _availableColors;
		}
	}

	public override Color CurrentColor
	{
		get
		{
			return _currentColor;
		}
	}

	public override int ColorNum
	{
		get
		{
			return _colorPicker.SelectedIndex();
		}
		set
		{
			// The getter asks the picker for its selected index. Setting the same index, or one
			// outside 0..Count-1, does nothing: with 3 colors, a value of 3 or -1 is ignored.
			var sameColor = Equals(ColorNum, value);
			var validIndex = value >= 0 && value < _availableColors.Count;
			if (!sameColor && validIndex)
			{
				_colorPicker.Select(value);
				SetColor(_availableColors[value]);
			}
		}
	}

	private void OnSelectedHandler(Color color, int number)
	{
		// Picking the color that is already current neither raises ColorChangeEvent nor hides the
		// picker here.
		var sameColor = Equals(color, _currentColor);
		if (!sameColor)
		{
			SetColor(color);
			_colorPicker.ToggleVisible(false);
		}
	}

	private void HideToggle()
	{
		_colorPicker.ToggleVisible(false);
	}

	private void SetColor(Color color)
	{
		// The event starts with an empty delegate, so the call needs no null check even with no
		// subscribers.
		_currentColor = color;
		_colorButton.SetData(color);
		ColorChangeEvent(color);
	}
}
