/*
 * Binds four groups of dropdown buttons to the shared settings: angular units, linear units, meter
 * decimal precision and feet fraction precision. Start wires each group the same way. Each
 * button's click closes its dropdown and writes its value to the matching setting. A handler is
 * then subscribed to that setting's OnChanged and run once, so the toggles and picked-value text
 * match the current value from the start. Every handler raises OnRefreshShapeLabelsRequested. A
 * language change re-runs the two unit handlers and rewrites the unit captions.
 */
using settings;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
	public class UnitsDropdowns : MonoBehaviour
	{
		/// <summary>
		/// Each entry pairs a settings value with the button that selects it; handlers compare
		/// against that value, so a value listed twice lights both toggles.
		/// </summary>
		[SerializeField] private AngleButton[]      angleButtons;
		[SerializeField] private UnitsButton[]      unitsButtons;
		[SerializeField] private MeterAccButton[]   meterAccButtons;
		[SerializeField] private FeetAccButton[]    feetAccButtons;

		[SerializeField] private Button             buttonOpenUnitsDropdown;

		[SerializeField] private Text               textPickedUnits;
		[SerializeField] private Text               textPickedAngleUnits;

		[SerializeField] private Button             buttonOpenMeterAccuracyDropdown;
		[SerializeField] private Text               textPickedMeterAccuracy;
		[SerializeField] private Transform          meterAccuracyDropdownContent;

		[SerializeField] private Button             buttonOpenFeetAccuracyDropdown;
		[SerializeField] private Text               textPickedFeetAccuracy;
		[SerializeField] private Transform          feetAccuracyDropdownContent;

		[SerializeField] private DropdownWithCanvas linearUnitsDropdown;
		[SerializeField] private DropdownWithCanvas meterAccDropdown;
		[SerializeField] private DropdownWithCanvas feetAccDropdown;
		[SerializeField] private DropdownWithCanvas angleUnitsDropdown;

		public event System.Action OnRefreshShapeLabelsRequested;

		/// <summary>
		/// Expression-bodied, so each access goes back to the settings service singleton for its
		/// current settings.
		/// </summary>
		private ApplicationOptions curSettings =>  aux.Singleton<SettingsService>.Instance.CurrentSettings;

		private void Start()
		{
			// Each init ends by running its handler, so the refresh event fires four times during
			// Start.
			InitAngleUnitsDropdown();
			InitUnitsDropdown();
			InitMeterAccuracyDropdown();
			InitFeetAccuracyDropdown();

			// The new language argument is ignored; the handler rereads every caption from
			// localized text instead.
			curSettings.CurrentLanguage.OnChanged += lang => OnCurrentLanguageChanged_Handler();
		}

		/// <summary>
		/// Re-running the unit handlers relocalizes the picked-value texts and raises the refresh
		/// event twice. Accuracy captions are left as they are.
		/// </summary>
		private void OnCurrentLanguageChanged_Handler()
		{
			OnAngleUnitsChanged_Handler(curSettings.AngularUnits);
			OnUnitsChanged_Handler(curSettings.LinearUnits);

			for (int i = 0; i < angleButtons.Length; i++)
			{
				var pair = angleButtons[i];
				pair.Button.caption.text = GetAngularUnitCaption(pair.Value);
			}

			for (int i = 0; i < unitsButtons.Length; i++)
			{
				var pair = unitsButtons[i];
				pair.Button.caption.text = GetLocalizedUnitsCaption(pair.Value);
			}
		}

		private void InitAngleUnitsDropdown()
		{
			// - Add listeners for OnClick() events
			for (int i = 0; i < angleButtons.Length; i++)
			{
				// A fresh local per iteration gives each click listener its own value to write.
				var pair = angleButtons[i];
				pair.Button.Toggle.OnClick.AddListener(() =>
				{
					angleUnitsDropdown.Expanded = false;
					// Toggle states and the picked text are updated by the OnChanged handler
					// subscribed below, not in this listener.
					curSettings.AngularUnits.Value = pair.Value;
				});

				pair.Button.caption.text = GetAngularUnitCaption(pair.Value);
			}

			curSettings.AngularUnits.OnChanged += OnAngleUnitsChanged_Handler;
			// The setting object is passed where the handler expects AngularUnitsEnum, so it must
			// convert implicitly to that enum.
			OnAngleUnitsChanged_Handler(curSettings.AngularUnits);
		}

		/// <summary>
		/// Exactly the buttons whose Value equals the new unit are switched on and all others off.
		/// The summary text and the label refresh follow.
		/// </summary>
		private void OnAngleUnitsChanged_Handler(AngularUnitsEnum value)
		{
			foreach (var pair in angleButtons)
				pair.Button.Toggle.SetState(pair.Value == value);

			textPickedAngleUnits.text = GetAngularUnitCaption(value);
			OnRefreshShapeLabelsRequested?.Invoke();
		}

		/// <summary>
		/// Any value other than Radians gets the degrees caption.
		/// </summary>
		private string GetAngularUnitCaption(AngularUnitsEnum value)
		{
			if (value == AngularUnitsEnum.Radians)
				return aux.UserText.Measurements_Anglular_Radians;
			else 
				return aux.UserText.Measurements_Anglular_Degrees;
		}

		private void InitUnitsDropdown()
		{
			// - Add listeners for OnClick() events
			for (int i = 0; i < unitsButtons.Length; i++)
			{
				var pair = unitsButtons[i];
				pair.Button.Toggle.OnClick.AddListener(() =>
				{
					linearUnitsDropdown.Expanded = false;
					curSettings.LinearUnits.Value = pair.Value;
				});
				pair.Button.caption.text = GetLocalizedUnitsCaption(pair.Value);
			}

			curSettings.LinearUnits.OnChanged += OnUnitsChanged_Handler;
			OnUnitsChanged_Handler(curSettings.LinearUnits);
		}

		private void OnUnitsChanged_Handler(UnitsEnum value)
		{
			foreach (var pair in unitsButtons)
				pair.Button.Toggle.SetState(pair.Value == value);

			// Meter precision applies to both TrueMeter and Meters, and feet precision only to
			// FeetInches. Any other unit hides both accuracy open-buttons.
			buttonOpenMeterAccuracyDropdown.gameObject.SetActive(value == UnitsEnum.TrueMeter || value == UnitsEnum.Meters);
			buttonOpenFeetAccuracyDropdown.gameObject.SetActive(value == UnitsEnum.FeetInches);

			textPickedUnits.text = GetLocalizedUnitsCaption(value);
			OnRefreshShapeLabelsRequested?.Invoke();
		}

		private string GetLocalizedUnitsCaption(UnitsEnum value)
		{
			// Looked up through the enum's localization key on every call, so the result follows
			// the current language.
			return aux.UserText.GetLocalizedString(value.GetLocalizationKey());
		}

		private void InitMeterAccuracyDropdown()
		{
			// - Add listeners for OnClick() events
			for (int i = 0; i < meterAccButtons.Length; i++)
			{
				// Unlike the unit buttons, these captions are never set here. The handler copies
				// whatever caption text the button already holds.
				var pair = meterAccButtons[i];
				pair.Button.Toggle.OnClick.AddListener(() =>
				{
					meterAccDropdown.Expanded = false;
					curSettings.DecimalPrecision.Value = pair.Accuracy;
				});
			}

			curSettings.DecimalPrecision.OnChanged += OnDecimalPrecisionChanged_Handler;
			OnDecimalPrecisionChanged_Handler(curSettings.DecimalPrecision);
		}

		private void OnDecimalPrecisionChanged_Handler(MeterAccuracyEnum value)
		{
			// Stays empty when no button matches, which blanks the picked text. If several buttons
			// match, the last one's caption wins.
			string newPick = string.Empty;
			foreach (var pair in meterAccButtons)
			{
				pair.Button.Toggle.SetState(pair.Accuracy == value);

				if (pair.Accuracy == value)
					newPick = pair.Button.caption.text;
			}

			textPickedMeterAccuracy.text = newPick;
			OnRefreshShapeLabelsRequested?.Invoke();
		}

		private void InitFeetAccuracyDropdown()
		{
			// - Add listeners for OnClick() events
			for (int i = 0; i < feetAccButtons.Length; i++)
			{
				var pair = feetAccButtons[i];
				pair.Button.Toggle.OnClick.AddListener(() =>
				{
					feetAccDropdown.Expanded = false;
					curSettings.FractionPrecision2.Value = pair.Accuracy;
				});
			}

			curSettings.FractionPrecision2.OnChanged += OnFeetPrecisionChanged_Handler;
			OnFeetPrecisionChanged_Handler(curSettings.FractionPrecision2);
		}

		private void OnFeetPrecisionChanged_Handler(FeetAccuracyEnum value)
		{
			// Same rule as the meter handler: empty when nothing matches, last match wins.
			string newPick = string.Empty;
			foreach (var pair in feetAccButtons)
			{
				pair.Button.Toggle.SetState(pair.Accuracy == value);

				if (pair.Accuracy == value)
					newPick = pair.Button.caption.text;
			}

			textPickedFeetAccuracy.text = newPick;
			OnRefreshShapeLabelsRequested?.Invoke();
		}

		#region Common

		/// <summary>
		/// Serializable so the inspector can fill the arrays. There is one struct per enum, so each
		/// array is typed to its own setting.
		/// </summary>
		[System.Serializable]
		private struct AngleButton
		{
			public AngularUnitsEnum Value;
			public DropdownButton   Button;
		}

		[System.Serializable]
		private struct FeetAccButton
		{
			public FeetAccuracyEnum Accuracy;
			public DropdownButton   Button;
		}

		[System.Serializable]
		private struct MeterAccButton
		{
			public MeterAccuracyEnum Accuracy;
			public DropdownButton    Button;
		}

		[System.Serializable]
		private struct UnitsButton
		{
			public UnitsEnum			Value;
			public DropdownButton       Button;
		}

		#endregion
	}
}
