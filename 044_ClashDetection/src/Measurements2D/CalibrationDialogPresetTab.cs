/*
 * Runs the preset-scale tab of the calibration dialog. It wraps a CalibrationDialogPresetDropdown
 * and publishes the chosen preset as a CalibrationData with UsePreset set. The preset list is
 * rebuilt each time the tab is shown, from CustomViewportExtensions.PresetScalesOrdered plus the
 * recent presets of an optional tracker. Init wires the tab toggle, the dropdown's selection event
 * and the hotkey queue. The toggle click is only re-raised as OnActivateTabRequested.
 */
using aux;
using input2;
using input2.tools;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Measurements2D
{
    [Serializable]
    public class CalibrationDialogPresetTab :
        ICalibrationDialogTab,
        IToggleConsumer
    {
        #region Fields

        [SerializeField]
        private ui6.ToggleButton6 toggle;
        [SerializeField]
        private RectTransform contentRT;
        [SerializeField]
        private CalibrationDialogPresetDropdown dropdown;

        private EventedProperty<CalibrationData?> currentSelectionProp =
            new EventedProperty<CalibrationData?>();
        /// <summary>
        /// Optional; while it is null, no recent presets are passed and the dropdown shows no
        /// Recent group.
        /// </summary>
        private RecentPresetScaleTracker recentPresetsTracker;

        private ConsumersQueueAll hotkeysQueue =
            new ConsumersQueueAll("Calibration Dialog Preset Tab", true);

        #endregion // Fields

        #region Events

        public event Action OnActivateTabRequested;

        #endregion // Events

        #region ICalibrationDialogTab

        public IGetEventedProperty<CalibrationData?> CurrentSelectionProp
        { get => currentSelectionProp; }

        public bool IsActive => Visible;

        /// <summary>
        /// Showing the tab rebuilds the preset list, so recents added since the last showing
        /// appear.
        /// </summary>
        public bool Visible
        {
            get => contentRT.gameObject.activeSelf;
            set
            {
                contentRT.gameObject.SetActive(value);
                toggle.SetState(value);

                if (value)
                {
                    RefreshPresetsList();
                }
            }
        }

        public void Init()
        {
            toggle.OnClick.AddListener(Toggle_OnClick);
            dropdown.OnUserSelectedItem += Dropdown_OnUserSelectedItem;

            hotkeysQueue.Register(dropdown as IToggleConsumer);
        }

        #endregion // ICalibrationDialogTab

        #region Public

        /// <summary>
        /// Only stores the tracker; the list picks it up on the next RefreshPresetsList.
        /// </summary>
        public void SetRecentPresetsSource(RecentPresetScaleTracker recentPresetsTracker)
        {
            this.recentPresetsTracker = recentPresetsTracker;
        }

        public void RefreshPresetsList()
        {
            var presets = CustomViewportExtensions.PresetScalesOrdered;

            RecentPresetScaleTracker tracker = recentPresetsTracker;
            IEnumerable<ePresetScale> recentPresets = tracker?.Get();

            dropdown.Refresh(presets, recentPresets);
        }

        /// <summary>
        /// Sets the dropdown and publishes the data without raising the dropdown's user-selection
        /// event.
        /// </summary>
        public void RefreshSelection(ePresetScale presetScale)
        {
            dropdown.SetSelection(presetScale);
            currentSelectionProp.Value = GetCalibrationDataFor(presetScale);
        }

        /// <summary>
        /// Untoggles every row, shows the default caption and publishes null.
        /// </summary>
        public void ClearSelection()
        {
            dropdown.SetSelection(null);
            currentSelectionProp.Value = null;
        }

        #endregion // Public

        #region Private

        private void Toggle_OnClick()
        {
            OnActivateTabRequested?.Invoke();
        }

        /// <summary>
        /// User picks from the dropdown are published as calibration data immediately.
        /// </summary>
        private void Dropdown_OnUserSelectedItem(ePresetScale preset)
        {
            CalibrationData data = GetCalibrationDataFor(preset);
            currentSelectionProp.Value = data;
        }

        /// <summary>
        /// No CustomScale is set; UsePreset and PresetScale carry the whole choice.
        /// </summary>
        private CalibrationData GetCalibrationDataFor(ePresetScale preset)
        {
            return new CalibrationData()
            {
                Done = true,
                UsePreset = true,
                PresetScale = preset
            };
        }

        #endregion // Private

        #region Input2

        public void Consume(IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }

        #endregion // Input2
    }
}
