/*
 * Runs a modal calibration dialog in which the user picks a scale on a preset tab or a custom tab,
 * and returns the chosen CalibrationData through a callback stored when the dialog opens. Open and
 * OpenWithData store the callbacks, create the recent-presets tracker once, clear the tabs'
 * selections, show the canvas and pick a tab. The current tab's selection property decides whether
 * OK is interactable. OK records a used preset in the tracker, invokes the callback, closes and
 * drops both callbacks; Cancel closes and drops them without invoking anything. While visible, the
 * dialog routes Return and Escape to its buttons and forwards other input to the current tab.
 */
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace Measurements2D
{
    public class CalibrationDialog : MonoBehaviour, IToggleConsumer
    {
        [SerializeField]
        Canvas canvas;
        public Canvas Canvas => canvas;

        [SerializeField]
        CalibrationDialogPresetTab presetTab;
        [SerializeField]
        CalibrationDialogCustomTab customTab;

        [SerializeField]
        Button okButton;
        [SerializeField]
        Button cancelButton;

        [SerializeField]
        GUIGesturesHandler5 gestureHandler;
        public IGestureHandler GestureHandler => gestureHandler;

        /// <summary>
        /// Showing and hiding go through this property, whose change handler enables or disables
        /// the canvas.
        /// </summary>
        EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>(false);
        public bool Visible => IsVisibleProp.Value;

        System.Action onPickFromSheetRequested;
        Action<CalibrationData> onSelectionComplete;

        /// <summary>
        /// Built on the first Open or OpenWithData and kept for the life of the dialog.
        /// </summary>
        RecentPresetScaleTracker recentPresetsTracker;

        void Awake()
        {
            IsVisibleProp.OnChanged += IsVisibleProp_OnChanged;
            iGUIHelper.RegisterUI5Msg(IsVisibleProp);

            Input2.Instance.RegisterBlocker(this);

            allTabs.Add(presetTab);
            allTabs.Add(customTab);

            presetTab.Init();
            customTab.Init();

            presetTab.OnActivateTabRequested += () => SetCurrentTab(presetTab);
            customTab.OnActivateTabRequested += () => SetCurrentTab(customTab);
            customTab.OnPickFromSheetRequested += CustomTab_OnPickFromSheetRequested;

            okButton.onClick.AddListener(OkButton_OnClick);
            cancelButton.onClick.AddListener(CancelButton_OnClick);

            InitHotkeys();
        }

        public bool IsActive => Visible;

        public void Open(
            Action<CalibrationData> onSelectionComplete, 
            System.Action onPickFromSheetRequested,
            Func<IEnumerable<ePresetScale>> recentPresetsGetter)
        {
            this.onSelectionComplete = onSelectionComplete;
            this.onPickFromSheetRequested = onPickFromSheetRequested;

            // Only the first call builds the tracker, so the getter passed on later calls is not
            // used.
            if (recentPresetsTracker == null)
            {
                recentPresetsTracker = new RecentPresetScaleTracker(recentPresetsGetter);
                presetTab.SetRecentPresetsSource(recentPresetsTracker);
            }

            ClearSelection();
            IsVisibleProp.Value = true;

            // The current tab is kept between openings, so only the first opening defaults to the
            // preset tab.
            if (currentTab == null)
                SetCurrentTab(presetTab);
        }

        /// <summary>
        /// Stores no callbacks and reuses those left by the previous Open; the pick-from-sheet path
        /// closes the dialog without clearing them. A negative feet value skips the refresh and
        /// leaves the custom tab's contents as they were.
        /// </summary>
        public void OpenAndSetSheetData(double feets)
        {
            IsVisibleProp.Value = true;

            SetCurrentTab(customTab);

            if (feets >= 0)
                customTab.RefreshPageWithFeet(feets);
        }

        public void OpenWithData(
            CalibrationData data,
            System.Action<CalibrationData> onSelectionComplete,
            System.Action onPickFromSheetRequested,
            Func<IEnumerable<ePresetScale>> initialPresetsGetter)
        {
            this.onSelectionComplete = onSelectionComplete;
            this.onPickFromSheetRequested = onPickFromSheetRequested;

            if (recentPresetsTracker == null)
            {
                recentPresetsTracker = new RecentPresetScaleTracker(initialPresetsGetter);
                presetTab.SetRecentPresetsSource(recentPresetsTracker);
            }

            ClearSelection();
            IsVisibleProp.Value = true;

            // The stored data picks both the tab and what it shows. For example, UsePreset true
            // selects PresetScale on the preset tab and ignores CustomScale.
            if (data.UsePreset)
            {
                presetTab.RefreshSelection(data.PresetScale);
                SetCurrentTab(presetTab);
            }
            else
            {
                customTab.RefreshSelection(data.CustomScale);
                SetCurrentTab(customTab);
            }
        }

        private void ClearSelection()
        {
            foreach (var tab in allTabs)
            {
                tab.ClearSelection();
            }

            // With no current tab yet, the null checks fall back to false, so OK starts disabled.
            okButton.interactable = currentTab?.CurrentSelectionProp.Value.HasValue ?? false;
        }

        private void Close()
        {
            IsVisibleProp.Value = false;
        }

        List<ICalibrationDialogTab> allTabs = new List<ICalibrationDialogTab>();
        ICalibrationDialogTab currentTab;

        void SetCurrentTab(ICalibrationDialogTab tab)
        {
            // Returning early avoids subscribing the same handler to the same tab twice.
            if (currentTab == tab)
                return;

            if (currentTab != null)
            {
                // The old tab is unsubscribed before the switch, so only the visible tab drives
                // the OK button.
                currentTab.CurrentSelectionProp.OnChanged -= CurrentTab_OnSelectionChanged;
                currentTab.Visible = false;
            }

            currentTab = tab;

            if (currentTab != null)
            {
                currentTab.CurrentSelectionProp.SetHandlerAndCall(CurrentTab_OnSelectionChanged);
                currentTab.Visible = true;
            }
        }

        private void CurrentTab_OnSelectionChanged(CalibrationData? calibrationData)
        {
            bool calibrationDataIsSet = calibrationData.HasValue;
            okButton.interactable = calibrationDataIsSet;
        }

        /// <summary>
        /// The callbacks are kept rather than cleared, so that OpenAndSetSheetData can reopen the
        /// dialog and still report the result.
        /// </summary>
        private void CustomTab_OnPickFromSheetRequested()
        {
            Close();

            onPickFromSheetRequested?.Invoke();
        }

        private void OkButton_OnClick()
        {
            // This is null when there is no tab or nothing is selected; OK then only closes and
            // clears the callbacks.
            var data = currentTab?.CurrentSelectionProp.Value;

            if (data.HasValue)
            {
                if (data.Value.UsePreset)
                    recentPresetsTracker.Use(data.Value.PresetScale);

                onSelectionComplete?.Invoke(data.Value);
            }

            Close();
            
            // Clearing the callbacks stops a later OK or sheet pick from calling back into a
            // caller that has already been served.
            onSelectionComplete = null;
            onPickFromSheetRequested = null;
        }

        private void CancelButton_OnClick()
        {
            Close();

            onSelectionComplete = null;
            onPickFromSheetRequested = null;
        }

        private void IsVisibleProp_OnChanged(bool visible)
        {
            if (visible)
            {
                HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);

                // The preset list is reloaded on each show, so presets recorded by an earlier OK
                // appear in it.
                if (currentTab == presetTab)
                    presetTab.RefreshPresetsList();
            }

            canvas.enabled = visible;
        }

        List<TriggerData> triggers;
        void InitHotkeys()
        {
            // Return acts as OK and Escape as Cancel.
            triggers = new List<TriggerData>
            {
                okButton.Generate(new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                cancelButton.Generate(new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };
        }

        public void Consume(IReusableData inputData)
        {
            // Hotkeys are checked first; the current tab then receives the same input if it
            // implements IConsumer.
            Strategy.Consume(inputData, triggers);

            (currentTab as IConsumer)?.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Calibration Dialog");
            log.AddTab();

            foreach (var tab in allTabs)
            {
                (tab as IConsumer).Fill(log);
            }

            log.RemoveTab();
        }
    }
}
