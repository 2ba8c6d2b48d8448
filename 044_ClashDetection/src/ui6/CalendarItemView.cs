/*
 * One cell of the date picker grids, used both for day numbers and for month names: a toggle whose
 * state marks selection, a stroke image that marks today, and a label. Callers set IsWeekend
 * before ApplyColorScheme, because the scheme picks weekend or weekday palettes from it. They then
 * drive the cell through SetNum or SetTitle and SetViewState, and listen to OnClick, which relays
 * the toggle's click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6.styles;

namespace ui6
{
	public class CalendarItemView : MonoBehaviour, IDatePickerColorSchemeConsumer
	{
		[Header("Elements")]
		[SerializeField]
		private RectTransform innerContainer = default;
		[SerializeField]
		private ToggleButton6 toggle = default;
		[SerializeField]
		private Image background = default;
		[SerializeField]
		private ZText label = default;
		[SerializeField]
		private Image stroke = default;

		[Header("Styles")]
		[SerializeField]
		private DynamicToggleStyleController6 styleController = default;
		[SerializeField]
		private FontToggleStyle6 fontStyle = default;

		public bool IsWeekend { get; set; }

		/// <summary>
		/// Shows or hides only the inner container, so the cell's own GameObject and its toggle
		/// listener stay active.
		/// </summary>
		public bool Visible
		{
			get => innerContainer.gameObject.activeSelf;
			set => innerContainer.gameObject.SetActive(value);
		}

		public event Action OnClick;

		private void Awake()
		{
			toggle.OnClick.AddListener(DispatchOnClick);
		}

		public void ApplyColorScheme(DatePickerColorScheme scheme)
		{
			// Clearing first lets the scheme be applied again, as the tabs do on every scheme
			// change.
			styleController.ClearStyles();
			var pallete = IsWeekend ? scheme.weekendBackColors : scheme.weekdayBackColors;
			var textPallete = IsWeekend ? scheme.weekendTextColors : scheme.weekdayTextColors;
			styleController.AddColorStyle(new ColorToggleStyle6(background,
				new ColorStyle6.Preset(pallete),
				new ColorStyle6.Preset(scheme.highlightBackColors)), false);
			styleController.AddColorStyle(new ColorToggleStyle6(label,
				new ColorStyle6.Preset(textPallete),
				new ColorStyle6.Preset(scheme.highlightTextColors)), false);
			styleController.AddColorStyle(new ColorToggleStyle6(stroke,
				new ColorStyle6.Preset(scheme.normalBackColors),
				new ColorStyle6.Preset(scheme.normalBackColors)), false);

			styleController.AddFontStyle(fontStyle, true);
		}

		public void SetTitle(string text)
		{
			label.text = text;
		}

		public void SetNum(int i)
		{
			label.text = i.ToString();
		}

		/// <summary>
		/// selected drives the toggle, which switches background and label to the highlight
		/// palettes; today only turns the stroke on.
		/// </summary>
		public void SetViewState(bool today, bool selected)
		{
			toggle.SetState(selected);
			stroke.enabled = today;
		}

		private void DispatchOnClick()
		{
			OnClick?.Invoke();
		}
	}
}
