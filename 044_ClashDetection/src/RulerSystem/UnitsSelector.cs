/*
 * Linear-unit version of the units selector, kept in two-way sync with the LinearUnits setting: a
 * button click sets its value, and each OnChanged from it updates the selection.
 */
using System;
using System.Collections.Generic;
using settings;
using UnityEngine;

namespace RulerSystem
{
    public sealed class UnitsSelector : UnitsSelectorBase<UnitsEnum>
    {
        [SerializeField, Space]
        private List<UnitsData> _unitsDataList = new List<UnitsData>();


        [Serializable]
        public class UnitsData : UnitsSelectorBase<UnitsEnum>.UnitsDataBase
        {
            [SerializeField]
            private ui5.TextButtonToggle5 _button;
            public override ui5.TextButtonToggle5 Button => _button;

            [SerializeField]
            private UnitsEnum _unitsType;
            public override UnitsEnum UnitsType => _unitsType;
        }

        /// <summary>
        /// DataBasesByUnits has to be filled before base.Awake, which iterates it.
        /// </summary>
        protected override void Awake()
        {
            DataBasesByUnits = _unitsDataList.ConvertAll(item => (UnitsDataBase)item);
            base.Awake();
        }

        /// <summary>
        /// UnitsChangedHandler is added after the initial assignment, so reading the setting does
        /// not write it back. A value echoed by OnChanged equals the current one and is ignored by
        /// UnitsChange.
        /// </summary>
        private void Start()
        {
            CurrentSettings.LinearUnits.OnChanged += UnitsChanged;
            CurrentValue = (UnitsEnum)CurrentSettings.LinearUnits;
            UnitsChangedEvent += UnitsChangedHandler;
        }

        protected override void OnDestroy()
        {
            CurrentSettings.LinearUnits.OnChanged -= UnitsChanged;
            base.OnDestroy();
        }

        private void UnitsChanged(UnitsEnum newUnits)
        {
            CurrentValue = newUnits;
        }

        private void UnitsChangedHandler(UnitsEnum unitsType)
        {
            CurrentSettings.LinearUnits.Value = unitsType;
        }

        public override string GetLocalizationKey(UnitsEnum value)
        {
            return value.GetLocalizationKey();
        }
    }
}
