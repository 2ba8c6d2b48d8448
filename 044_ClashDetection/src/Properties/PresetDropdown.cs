/*
 * Drives the preset controls of the properties panel: the list of presets to switch between and
 * the context menu that acts on the current preset. Both menus are rebuilt each time they are
 * about to open, through the BeforeOpening events hooked in the constructor, so they reflect the
 * preset and permissions at that moment. Actions read the current preset from the preset
 * controller when they run and push changes back through it. The last constructed instance is kept
 * in a static field so that the static BuildPresetList can reach its shared icon.
 */
using System;
using System.Collections.Generic;
using AppProfiler;
using amazon.lib;
using aux;
using static SceneBuilder;
using UnityEngine;
using UnityEngine.UI;
using Dropdown = AppProfiler.Dropdown;
using ralveto.db;

namespace Properties
{
    public class PresetDropdown
    {
        private PropertiesPresetData CurrentPreset => PropertiesPresetController.Instance.CurrentPreset;
        private PropertiesPresetController presetController => PropertiesPresetController.Instance;
        
        /// <summary>
        /// Set by each constructor call; until one runs, BuildPresetList leaves its list untouched.
        /// </summary>
        private static PresetDropdown Instance;
        
        private PropertiesSelection selection;
        private Text currentPresetLabel;
        
        private Sprite sharedIcon;
        
        private Dropdown contextMenuDropdown;
        private Dropdown presetListDropdown;
        
        /// <summary>
        /// Passed only with the create-new-preset entries of the context menu.
        /// </summary>
        private DropdownElement dropdownButtonWithUnderline;
        
        private List<DropdownOptions> contextMenuOptions;

        private PresetEditorController.Connector presetEditorConnector;
        private InputWindow.Connector inputWindowConnector;
        
        public PresetDropdown(PresetEditorController.Connector presetEditorConnector, 
            InputWindow.Connector inputWindowConnector, 
            PropertiesViewer viewer, PropertiesSelection selection)
        {
            contextMenuOptions = new List<DropdownOptions>();

            currentPresetLabel = viewer.CurrentPresetLabel;
            contextMenuDropdown = viewer.PresetContextmenu;
            presetListDropdown = viewer.PresetsDropdown;
            sharedIcon = viewer.SharedIcon;
            dropdownButtonWithUnderline = viewer.PresetContextMenuMainBtn;

            viewer.PresetBtn.BeforeOpening += OpenPresetDropdown;
            viewer.PresetContextMenuBtn.BeforeOpening += BuildContextMenu;

            this.selection = selection;
            Instance = this;

            this.presetEditorConnector = presetEditorConnector;
            this.inputWindowConnector = inputWindowConnector;
        }

        /// <summary>
        /// Managing needs change operations allowed, an editable current preset and manage
        /// permission. Sharing also needs share permission and is offered only when managing is.
        /// Without manage rights, only Create and Duplicate are listed. For example, an editable
        /// preset in a project with changes disabled gets just those two entries.
        /// </summary>
        private void BuildContextMenu()
        {
            contextMenuOptions.Clear();
            var changeOperationsAllowed = !LoadedProject.AllChangeOperationsDisabled();
            var allowManageCurrentPreset = changeOperationsAllowed && CurrentPreset.CanBeEdited && presetController.CanManageCurrentPreset;
            var allowShareCurrentPreset = changeOperationsAllowed && CurrentPreset.CanBeEdited && presetController.CanShareCurrentPreset;
            
            if (allowManageCurrentPreset)
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.CreateNewPreset, 
                    null, dropdownButtonWithUnderline, StartCreatingNewPreset));
                contextMenuOptions.Add(new DropdownOptions(UserText.Properties_PresetContext_Edit, null, null, () =>
                {
                    PresetEditorPresenter.Instance.OpenWindowWithSelectedPreset(presetEditorConnector, CurrentPreset);
                }));
                if (allowShareCurrentPreset)
                {
                    // The label and action depend on the preset's current shared state, so a
                    // shared preset offers Unshare.
                    contextMenuOptions.Add(new DropdownOptions(CurrentPreset.IsShared ? UserText.Unshare : UserText.Share, null, null, () =>
                    {
                        ChangeIsCurrentPresetShared(!CurrentPreset.IsShared);
                    }));
                }
                contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, RenameCurrentPreset));
                contextMenuOptions.Add(new DropdownOptions(UserText.Duplicate, null, null, DuplicateCurrentPreset));
                contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, RemovePreset));
            }
            else
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.CreateNewPreset, 
                    null, dropdownButtonWithUnderline, StartCreatingNewPreset));
                contextMenuOptions.Add(new DropdownOptions(UserText.Duplicate, null, null, DuplicateCurrentPreset));
            }

            contextMenuDropdown.SetOptions(contextMenuOptions);
        }

        /// <summary>
        /// The flag is changed on the preset object first, then the update is sent as a one-item
        /// list.
        /// </summary>
        private void ChangeIsCurrentPresetShared(bool value)
        {
            CurrentPreset.IsShared = value;
            presetController.TryUpdatePresets(new List<PropertiesPresetData>(){CurrentPreset});
        }

        /// <summary>
        /// Non-editable presets are ignored even if this option is reached. The preset removed is
        /// the one current when the user confirms, since CurrentPreset is read inside the callback.
        /// </summary>
        private void RemovePreset()
        {
            if (!CurrentPreset.CanBeEdited)
            {
                return;
            }
            var message = string.Format(UserText.Properties_WantToRemove, CurrentPreset.Name);
            SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, UserText.OK, UserText.Cancel,
                (value) =>
                {
                    if (value)
                    {
                        PropertiesPresetController.Instance.RemovePresets(new List<PropertiesPresetData>(){CurrentPreset});
                    }
                });
        }

        /// <summary>
        /// Offered regardless of manage rights, and it makes no edit check.
        /// </summary>
        private void DuplicateCurrentPreset()
        {
            var set = presetController.GetCopyOfPreset(CurrentPreset);
            presetController.AddPresets(new List<PropertiesPresetData>(){set}, true);
        }

        void RenameCurrentPreset()
        {
            if (!CurrentPreset.CanBeEdited)
            {
                return;
            }
            var title = UserText.Properites_RenamePreset;
            var inputLabel = UserText.Properites_EnterCurrentPresetName;
            // The GUID is captured so that a name entered after the current preset has changed is
            // discarded rather than applied to the new one.
            var guid = CurrentPreset.GUID;
            
            Action<string> onEmptyCallback = (str) =>
            {
                
            };

            Action<string> callback = (str) =>
            {
                if (CurrentPreset.GUID == guid)
                {
                    // The label is updated directly as well as through the controller update.
                    CurrentPreset.Name = str;
                    currentPresetLabel.text = str;
                    presetController.TryUpdatePresets(new List<PropertiesPresetData>(){CurrentPreset});
                }
            };
            
            InputWindow.Instance.Show(inputWindowConnector, title, inputLabel, "", onEmptyCallback, callback);
            // The input starts with the current name, which is set after the window is shown.
            InputWindow.Instance.SetInputText(CurrentPreset.Name);
        }
        
        private void StartCreatingNewPreset()
        {
            // New presets from this menu start from the default preset.
            PropertiesHelper.CreateNewPreset(PropertiesPresetController.eNewSetBasedOnCaption.DEFAULT, presetController.DefaultPreset);
        }

        private void OpenPresetDropdown()
        {
            var list = new List<DropdownOptions>();
            
            // A fresh list is built for each opening, and picking a preset also records a
            // preset-switch statistic.
            BuildPresetList(list, () =>
            {
                Statistics.AddStat(vim.StatActionType.SwitchPropertiesPreset);
            });
            
            presetListDropdown.SetOptions(list);
        }

        /// <summary>
        /// Fills the list with one entry per preset in controller order, showing the shared icon
        /// for shared presets. Selecting an entry makes that preset current and then runs the extra
        /// action. The first entry gets 0 as its numeric argument and the rest get 1.
        /// </summary>
        public static void BuildPresetList(List<DropdownOptions> list, Action onSelectPresetAdditionalAction)
        {
            if (Instance == null)
            {
                return;
            }
            
            if (list == null)
            {
                list = new List<DropdownOptions>();
            }
            
            list.Clear();
            foreach (var presetData in PropertiesPresetController.Instance.PresetList)
            {
                // Each option's callback captures its own preset.
                var currentPreset = presetData;
                Sprite sharedIconSprite = null;
                if (presetData.IsShared)
                {
                    sharedIconSprite = Instance.sharedIcon;
                }
                
                list.Add(new DropdownOptions(presetData.Name, sharedIconSprite, null,
                    () =>
                    {
                        PropertiesPresetController.Instance.SelectPreset(currentPreset, true);
                        onSelectPresetAdditionalAction?.Invoke();
                    }, list.Count == 0 ? 0 : 1));
            }
        }
    }
}
