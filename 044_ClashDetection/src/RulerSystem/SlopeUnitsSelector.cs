/*
 * Slope-unit version of the units selector, kept in two-way sync with the slope units setting: a
 * button click writes the setting, and a setting change updates the selection.
 */
using System;
using System.Collections.Generic;
using settings;
using UnityEngine;

namespace RulerSystem
{
    public sealed class SlopeUnitsSelector : UnitsSelectorBase<SlopeUnitsEnum>
    {
        [SerializeField, Space]
        private List<SlopeUnitsData> _unitsDataList = new List<SlopeUnitsData>();


        [Serializable]
        public class SlopeUnitsData : UnitsSelectorBase<SlopeUnitsEnum>.UnitsDataBase
        {
            [SerializeField]
            private ui5.TextButtonToggle5 _button;
            public override ui5.TextButtonToggle5 Button => _button;

            [SerializeField]
            private SlopeUnitsEnum _unitsType;
            public override SlopeUnitsEnum UnitsType => _unitsType;
        }

        /// <summary>
        /// The list must be copied into DataBasesByUnits before base.Awake, which iterates it.
        /// </summary>
        protected override void Awake()
        {
            DataBasesByUnits = _unitsDataList.ConvertAll(item => (UnitsDataBase)item);
            base.Awake();
        }

        /// <summary>
        /// The handler that writes the setting is added after the first CurrentValue assignment, so
        /// loading the stored value does not write it back. If a write reports back through
        /// SlopeUnitsChanged, UnitsChange ignores the equal value.
        /// </summary>
        private void Start()
        {
            CurrentSettings.SlopeUnitsChanged += UnitsChanged;
            CurrentValue = CurrentSettings.SlopeUnits;
            UnitsChangedEvent += UnitsChangedHandler;
        }

        protected override void OnDestroy()
        {
            CurrentSettings.SlopeUnitsChanged -= UnitsChanged;
            base.OnDestroy();
        }

        private void UnitsChanged(SlopeUnitsEnum newUnits)
        {
            CurrentValue = newUnits;
        }

        private void UnitsChangedHandler(SlopeUnitsEnum unitsType)
        {
            CurrentSettings.SlopeUnits = unitsType;
        }

        public override string GetLocalizationKey(SlopeUnitsEnum value)
        {
            return value.GetLocalizationKey();
        }
    }
}
