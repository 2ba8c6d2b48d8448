/*
 * Shared logic for unit selectors: one toggle button per unit, plus a label showing the selected
 * unit. Clicks and CurrentValue assignments both go through UnitsChange, which keeps at most one
 * toggle on, updates the label and raises UnitsChangedEvent. Labels are localized again whenever
 * the language changes.
 */
using System;
using System.Collections.Generic;
using aux;
using ui5;
using UnityEngine;

namespace RulerSystem
{
    /// <summary>
    /// Non-generic base, so a field can hold a selector of any unit type.
    /// </summary>
    public abstract class UnitsSelectorBase : MonoBehaviour { }

    public abstract class UnitsSelectorBase<TUnitsEnum> : UnitsSelectorBase
    {
        [SerializeField, Space]
        private TextButton5 _selectedUnitsButton;

        public event Action<TUnitsEnum> UnitsChangedEvent = a => { };

        private TUnitsEnum _currentUnitsValue;
        private UnitsDataBase _currentDataBase;
        private bool _isValueSet;

        /// <summary>
        /// Filled by derived classes before the base Awake runs.
        /// </summary>
        protected List<UnitsDataBase> DataBasesByUnits;

        public abstract string GetLocalizationKey(TUnitsEnum value);

        protected virtual void Awake()
        {
            foreach (var unitDataBase in DataBasesByUnits)
            {
                var localUnitData = unitDataBase;
                unitDataBase.Button.clickCallback += () => { ClickCallbackHandler(localUnitData); };
            }

            Localize();
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += Localize;
        }

        protected virtual void OnDestroy()
        {
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged -= Localize;
        }

        /// <summary>
        /// Before any value is set, the label shows the default value of TUnitsEnum.
        /// </summary>
        private void Localize()
        {
            _selectedUnitsButton.text = GetLocalization(_currentUnitsValue);

            foreach (var unit in DataBasesByUnits)
            {
                unit.Button.Title = GetLocalization(unit.UnitsType);
            }
        }

        protected settings.ApplicationOptions CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        public abstract class UnitsDataBase
        {
            public abstract ui5.TextButtonToggle5 Button { get; }
            public abstract TUnitsEnum UnitsType { get; }
        }

        public TUnitsEnum CurrentValue
        {
            get => _currentUnitsValue;
            set => UnitsChange(value);
        }

        private void ClickCallbackHandler(UnitsDataBase dataBase)
        {
            UnitsChange(dataBase.UnitsType);
        }

        /// <summary>
        /// The first call always applies, even for the default value, because _isValueSet is false;
        /// after that, equal values are ignored. Example: with A selected, choosing B toggles B's
        /// button on, toggles A's off, relabels to B and raises the event with B. A unit with no
        /// button leaves every toggle off.
        /// </summary>
        private void UnitsChange(TUnitsEnum units)
        {
            if (!_isValueSet || !units.Equals(_currentUnitsValue))
            {
                var unitData = DataBasesByUnits.Find(x => x.UnitsType.Equals(units));
                if (unitData != null)
                {
                    unitData.Button.Toggle();
                }
                _currentDataBase?.Button.Toggle();

                _currentDataBase = unitData;
                _currentUnitsValue = units;
                _isValueSet = true;
                _selectedUnitsButton.text = GetLocalization(units);

                UnitsChangedEvent.Invoke(units);
            }
        }

        private string GetLocalization(TUnitsEnum unitDataUnitsType)
        {
            return UserText.GetLocalizedString(GetLocalizationKey(unitDataUnitsType));
        }


    }
}
