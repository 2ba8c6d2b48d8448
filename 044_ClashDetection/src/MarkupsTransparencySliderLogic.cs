/*
 * Keeps a slider fixed to the range 0–100 in sync with an outside transparency value, reached
 * through getter, setter and subscribe delegates. A change in the value is pushed into the slider.
 * Moving the slider writes the value back through SetValue. silentMode keeps a push from echoing
 * back as a write. Each subclass adapts one slider kind. Nothing shows until SetSlider attaches a
 * slider.
 */
using System;
using iGUI;
using ui;
using UnityEngine;
using UnityEngine.UI;

public abstract class MarkupsTransparencySliderLogicBase
{
	private bool silentMode;

	private Func<float> GetValue;

	private Action<float> SetValue;

	protected abstract float SliderValue { get; set; }

	protected abstract bool SliderExists { get; }

	public MarkupsTransparencySliderLogicBase(Func<float> GetValue, Action<float> SetValue, Action<Action<float>> SubscribeOnChange)
	{
		this.GetValue = GetValue;
		this.SetValue = SetValue;
		// The subscription happens before any slider is attached. SliderExists makes early change
		// notifications do nothing.
		SubscribeOnChange(Settings_TransparencyChanged);
	}

	private void Settings_TransparencyChanged(float obj)
	{
		ReloadValueSilent();
	}

	protected void ReloadValueSilent()
	{
		// For example, a stored 130 shows as 100; the stored value itself is left unchanged.
		float num = Mathf.Clamp(GetValue(), 0f, 100f);
		if (SliderExists)
		{
			// Assigning the value raises the slider's change callback. The flag makes that
			// callback skip SetValue so the value is not written back.
			silentMode = true;
			SliderValue = num;
			silentMode = false;
		}
	}

	protected void HandleValueChangeCallback()
	{
		if (!silentMode)
		{
			float sliderValue = SliderValue;
			SetValue(sliderValue);
		}
	}
}
public class MarkupsTransparencySliderLogicIGUI : MarkupsTransparencySliderLogicBase
{
	private FloatHorizontalSliderExtented slider;

	private iGUIActionSliderValueChanged2 updater;

	protected override float SliderValue
	{
		get
		{
			return slider.value;
		}
		set
		{
			slider.value = value;
			// UpdateUI runs after each assignment so the iGUI display shows the new value.
			updater.UpdateUI(slider);
		}
	}

	protected override bool SliderExists
	{
		get
		{
			if (slider != null)
			{
				return updater != null;
			}
			return false;
		}
	}

	public MarkupsTransparencySliderLogicIGUI(Func<float> GetValue, Action<float> SetValue, Action<Action<float>> SubscribeOnChange)
		: base(GetValue, SetValue, SubscribeOnChange)
	{
	}

	public void SetSlider(FloatHorizontalSliderExtented slider, iGUIActionSliderValueChanged2 updater)
	{
		this.slider = slider;
		this.updater = updater;
		slider.valueChangeCallback += delegate
		{
			HandleValueChangeCallback();
		};
		slider.min = 0f;
		slider.max = 100f;
		// The initial value loads only after the range is set to 0–100.
		ReloadValueSilent();
	}
}
public class MarkupsTransparencySliderLogicUGUI : MarkupsTransparencySliderLogicBase
{
	private Slider slider;

	protected override float SliderValue
	{
		get
		{
			return slider.value;
		}
		set
		{
			slider.value = value;
		}
	}

	protected override bool SliderExists => slider != null;

	public MarkupsTransparencySliderLogicUGUI(Func<float> GetValue, Action<float> SetValue, Action<Action<float>> SubscribeOnChange)
		: base(GetValue, SetValue, SubscribeOnChange)
	{
	}

	public void SetSlider(Slider slider)
	{
		this.slider = slider;
		slider.onValueChanged.AddListener(delegate
		{
			HandleValueChangeCallback();
		});
		slider.minValue = 0f;
		slider.maxValue = 100f;
		// The initial value loads only after minValue and maxValue are set to 0–100.
		ReloadValueSilent();
	}
}
