/*
 * Dropdown that lets the user pick search sets through an embedded picker and reports the result
 * when it closes. Refresh loads the available sets, chooses single or multi selection and
 * preselects sets. Opening and closing drive the canvas, the picker's activity and its search box.
 * Apply and Cancel, whether by button or by Enter and Esc, only set a flag and collapse; the
 * Expanded setter then decides whether OnSelectionCompleted fires. Keyboard input goes to the
 * picker first and then to the two hotkeys.
 */
using System;
using System.Collections.Generic;
using input2;
using Evvirel.Clashes;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Dropdown = ui6.Dropdown;

namespace info {
    public class SimpleSearchSetPickerDropdown : Dropdown, IToggleConsumer {
        [Header(nameof(SimpleSearchSetPickerDropdown))]
        [SerializeField] private RectTransform rt;
        [SerializeField] private Canvas canvas;
        [SerializeField] private SearchSetPickerComponent.SearchSetPickerComponentController searchSetPickerComponent;
        [SerializeField] private Button buttonApply;
        [SerializeField] private Button buttonCancel;

        /// <summary>
        /// True means the next collapse reports the selection. Cancel clears it, and Refresh or
        /// Apply sets it again.
        /// </summary>
        private bool isApplyCurrentResult = false;

        public event Action<List<vim.MarkerSearchSet>> OnSelectionCompleted;
        private List<TriggerData> triggers;

        public RectTransform RectTransform => rt;

        public override bool Expanded {
            get => base.Expanded;
            set {
                // Fires only on a change from expanded to collapsed, and before base.Expanded is
                // updated, so handlers still see Expanded as true. After a Refresh, a collapse by
                // any route other than Cancel reports the selection.
                if (Expanded && !value && isApplyCurrentResult) {
                    OnSelectionCompleted?.Invoke(searchSetPickerComponent.GetSelectedSets());
                }

                base.Expanded = value;
                canvas.enabled = value;

                if (value)
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);

                searchSetPickerComponent.SetIsActive(value);

                // Opening marks the list for rebuild and tries to focus the search box. Closing
                // clears the search text, so the next opening starts unfiltered.
                if (value) {
                    searchSetPickerComponent.SetListDirty();
                    searchSetPickerComponent.TryFocusSearch();
                } else {
                    searchSetPickerComponent.ClearSearch();
                }
            }
        }

        private void Awake() {
            // Multiselect is the default until a Refresh chooses the mode.
            searchSetPickerComponent.SetSelectionModeToMultiselect();

            buttonApply.onClick.AddListener(ButtonApplyClickedHandler);
            buttonCancel.onClick.AddListener(ButtonCancelClickedHandler);

            InitHotkeys();
        }

        public void Refresh(List<vim.MarkerSearchSet> availableSets, List<ralveto.Project.Props5.Search.SetRef> selectedSets, bool isMultiSelectionEnabled = true) {
            RefreshAvailableSetsAndSelectionMode(availableSets, isMultiSelectionEnabled);

            // A null or empty selection clears any earlier selection instead of leaving it in
            // place.
            if (selectedSets == null || selectedSets.Count == 0) {
                searchSetPickerComponent.ClearSelection();
                return;
            }

            searchSetPickerComponent.SelectSearchSets(selectedSets);
        }
        
        /// <summary>
        /// Same flow as the other overload, for a different set-reference type.
        /// </summary>
        public void Refresh(List<vim.MarkerSearchSet> availableSets, List<SSearchSetRef> selectedSets, bool isMultiSelectionEnabled = true) {
            RefreshAvailableSetsAndSelectionMode(availableSets, isMultiSelectionEnabled);
            
            if (selectedSets == null || selectedSets.Count == 0) {
                searchSetPickerComponent.ClearSelection();
                return;
            }
            
            searchSetPickerComponent.SelectSearchSets(selectedSets);
        }

        private void RefreshAvailableSetsAndSelectionMode(List<vim.MarkerSearchSet> availableSets, bool isMultiSelectionEnabled) {
            isApplyCurrentResult = true;

            if (isMultiSelectionEnabled) {
                searchSetPickerComponent.SetSelectionModeToMultiselect();
            }
            else {
                searchSetPickerComponent.SetSelectionModeToToggleableSingleSelect();
            }
            
            searchSetPickerComponent.Refresh(availableSets);
        }

        public List<vim.MarkerSearchSet> GetSelectedSets() {
            return searchSetPickerComponent.GetSelectedSets();
        }

        private void ButtonApplyClickedHandler() {
            isApplyCurrentResult = true;
            Expanded = false;
        }

        private void ButtonCancelClickedHandler() {
            isApplyCurrentResult = false;
            Expanded = false;
        }
        
        public bool IsActive => Expanded;

        private void InitHotkeys() {
            triggers = new List<TriggerData> {
                new TriggerData("Esc", ButtonCancelClickedHandler, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new TriggerData("Enter", ButtonApplyClickedHandler, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
            };
        }

        /// <summary>
        /// The picker sees every input before the Esc and Enter triggers are checked.
        /// </summary>
        public void Consume(IReusableData inputData) {
            searchSetPickerComponent.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log) {
            searchSetPickerComponent?.Fill(log);
            UIHelperShared.Fill(log, triggers, true);
        }
    }
}
