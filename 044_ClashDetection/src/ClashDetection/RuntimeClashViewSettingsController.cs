/*
 * Keeps the runtime clash view settings: scene colour, selected and other clash colours,
 * appearance sets, chosen property, camera and section box locks, and viewpoint autosave. It
 * mirrors them onto the view taken from the ClashDetectionWindow singleton. The constructor resets
 * to defaults, then wires checkbox clicks, dropdown openings, the save button and outside events
 * for project change, appearance set deletion, box cut presence and language change. Each setter
 * acts only when the value differs, then rebuilds the clash view without waiting and updates its
 * caption or checkbox. Locks force autosave off while keeping the user's own choice, which returns
 * once both locks are off.
 */
using aux;
using AppProfiler;
using System;
using System.Collections.Generic;
using vim;
using ClashDetection.TestPanel;
using static ClashHelperShared;
using iGUI;

namespace ClashDetection
{
    public class RuntimeClashViewSettingsController
    {
        private RuntimeClashViewSettingsView view;

        //Init state
        private bool autoSaveViewpointUserValue = false;

        public AppearSet SceneAppearanceSet { get; private set; }
        public AppearSet ClashAppearanceSet { get; private set; }
        public SceneColor SceneColor { get; private set; }    
        public SelectedClashColor SelectedClashColor { get; private set; }
        public OtherClashesColor OtherClashesColor { get; private set; }    
        /// <summary>
        /// Combines the autosave flag with edit rights, so it is false for a non-editable test even
        /// when the checkbox is ticked.
        /// </summary>
        public bool AutoSaveViewpointAndTestEditable() { return AutoSaveViewpoint && canEditCurrentTest.Value; }   
        /// <summary>
        /// Effective autosave state, which either lock can force off; the user's own choice is kept
        /// apart in autoSaveViewpointUserValue.
        /// </summary>
        private bool AutoSaveViewpoint { get; set; }
        public bool LockCamera { get; private set; }
        public bool LockSectionBox { get; private set; }
        /// <summary>
        /// These two cache flags are cleared against each other when either is set true, through
        /// the two setters below.
        /// </summary>
        public bool IsAppearanceColorsCacheValid { get; private set; }
        public bool IsProprtyColorsCacheValid { get; private set; }
        /// <summary>
        /// Attribute picked in SelectPropertyPopup for BY_PROPERTY colouring; any other
        /// selected-clash option from the dropdown sets it back to null.
        /// </summary>
        private ralveto.db.AttribBase selectedProperty;
        private ClashTestDataWrapper clashTest;
        /// <summary>
        /// Starts false, so the autosave checkbox and save button stay non-interactable until
        /// Refresh gets an editable test.
        /// </summary>
        private EventedProperty<bool> canEditCurrentTest = new EventedProperty<bool>(false);

        public RuntimeClashViewSettingsController()
        {
            // The ClashDetectionWindow singleton and its settings view must exist before this
            // controller is built.
            view = Singleton<global::ClashDetectionWindow>.Instance.runtimeClashViewSettingsView;

            // Defaults are set before any listener is attached. RefreshViewByFields then pushes
            // every caption and checkbox state, including those a setter skipped because the value
            // was already equal.
            RestoreDefaultState();
            RefreshViewByFields();

            view.AutosaveViewpointChackbox.OnClick.AddListener(AutoSaveViewpointClickedHandler);
            view.LockCameraCheckbox.OnClick.AddListener(LockCameraClickedHandler);
            view.LockSectionBoxCheckbox.OnClick.AddListener(LockSectionBoxClickedHandler);

            view.AppearanceDropdownButton.BeforeOpening += BuildAppearanceDropdownMenu;
            view.HighlightSelectedClashesDropdownButton.BeforeOpening += BuildSelectedClashesColorDropdownMenu;
            view.HighlightUnselectedClashesDropdownButton.BeforeOpening += BuildUnselectedClashesColorDropdownMenu;
            view.ButtonSaveViewpoint.onClick.AddListener(ButtonSaveViewpointClickedHandler);
            canEditCurrentTest.SetHandlerAndCall(CanEditCurrentTest_OnChanged);
            // Only the switch to no project has an effect; see LoadedProject_OnProjectWasChanged.
            LoadedProject.OnProjectWasChanged += LoadedProject_OnProjectWasChanged;
            Marker.api.AppearSets.OnDeleted += AppearanceSetsRemovedHandler;
            // The box cut value itself is ignored; any change just recomputes whether the save
            // button is interactable.
            SceneBuilder.IsBoxCutPresentProp.SetHandlerAndCall(p => RefreshButtonSaveViewpointInteractableValue());
            // Captions are rebuilt from localized text on a language change; template captions
            // keep the set names.
            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshCaptions;
        }

        public void Refresh(ClashTestDataWrapper clashTest)
        {
            this.clashTest = clashTest;
            // Edit rights depend on the test, so they are recomputed on every test change; a null
            // test counts as not editable.
            RefreshCanEditCurrentTestValue();
        }

        public void CurrentClashTestChangedHandler()
        {
            RefreshCanEditCurrentTestValue();        
        }

        public GUIGesturesHandler5 GetGestureHandler()
        {
            return view.GestureHandler;
        }

        public void SetIsAppearanceColorCacheValid(bool value)
        {        
            // Setting one flag true clears the other, so at most one cache is valid; setting false
            // leaves the other flag as it was.
            IsAppearanceColorsCacheValid = value;
            if (value)
                IsProprtyColorsCacheValid = false;        
        }

        public void SetIsProprtyColorsCacheValid(bool value)
        {
            // Mirror of SetIsAppearanceColorCacheValid: true here clears the appearance cache
            // flag.
            IsProprtyColorsCacheValid = value;
            if (value)
                IsAppearanceColorsCacheValid = false;        
        }

        public RuntimeClashViewSettings GetRuntimeClashViewSettings()
        {
            // Passes the current field values to a new RuntimeClashViewSettings on each call.
            return new RuntimeClashViewSettings(SceneColor, SceneAppearanceSet, SelectedClashColor, ClashAppearanceSet, selectedProperty, OtherClashesColor, LockCamera, LockSectionBox);
        }

        public Dictionary<string, UnityEngine.Color32> stringMeta2color = new Dictionary<string, UnityEngine.Color32>();
        /// <summary>
        /// GridsComparer makes two distinct SGrid objects with equal grid pairs share one entry and
        /// colour.
        /// </summary>
        public Dictionary<vim.SGrid, UnityEngine.Color32> gridMeta2color = new Dictionary<vim.SGrid, UnityEngine.Color32>(new GridsComparer());

        /// <summary>
        /// Equality of SGrid by the two items of its GridPair instead of by reference.
        /// </summary>
        public class GridsComparer : IEqualityComparer<SGrid>
        {
            public bool Equals(SGrid a, SGrid b)
            {
                var isNullA = a == null;
                var isNullB = b == null;

                if (!isNullA && !isNullB)
                {
                    // Order matters: a grid with pair (A, B) is not equal to one with (B, A).
                    return a.GridPair.ItemA == b.GridPair.ItemA && a.GridPair.ItemB == b.GridPair.ItemB;
                }
                else
                {
                    // Two nulls are equal, while a null and a non-null are not.
                    return isNullA == isNullB;
                }
            }

            public int GetHashCode(SGrid obj)
            {
                // Weights 7 and 13 make swapped pairs usually hash apart, matching the
                // order-sensitive Equals; overflow wraps in the default unchecked context.
                return 7 * obj.GridPair.ItemA.GetHashCode() + 13 * obj.GridPair.ItemB.GetHashCode();
            }
        }

        // Setters

        private void SetSceneColor(SceneColor color, AppearSet set)
        {
            // Comparing the set as well as the colour lets a switch between two templates, both
            // USER_APPEARANCE_TEMPLATE, still refresh.
            if (SceneColor != color || SceneAppearanceSet != set)
            {
                SceneColor = color;
                SceneAppearanceSet = set;
                // RefreshClashView returns without waiting for the rebuild, so the caption update
                // below runs at once.
                RefreshClashView();
                RefreshSceneColorView();
            }
        }

        private void SetSelectedClashColor(SelectedClashColor color, AppearSet set)
        {
            if (SelectedClashColor != color || ClashAppearanceSet != set)
            {
                SelectedClashColor = color;
                ClashAppearanceSet = set;
                RefreshClashView();
                RefreshSelectedClashColorView();

                // The colouring mode changed, so both caches are marked invalid; false calls don't
                // touch the other flag, so both end false.
                SetIsAppearanceColorCacheValid(false);
                SetIsProprtyColorsCacheValid(false);
            }
        }

        private void SetOtherClashColor(OtherClashesColor color)
        {
            if (OtherClashesColor != color)
            {
                OtherClashesColor = color;
                RefreshClashView();
                RefreshOtherClashColorView();
            }
        }

        private void SetAutoSaveViewpointState(bool value, bool byUser)
        {
            // Only user clicks update the remembered choice; lock-driven calls pass byUser false,
            // so the choice survives a lock.
            if (byUser)
                autoSaveViewpointUserValue = value;

            // Example: user ticks autosave (remembered true), then locks the camera, forcing
            // false; unlocking it restores true from the remembered value.
            if (AutoSaveViewpoint!=value)
            {
                AutoSaveViewpoint = value;
                // The manual save button is disabled while autosave is on.
                RefreshButtonSaveViewpointInteractableValue();
                view.AutosaveViewpointChackbox.SetState(value);
            }
        }

        private void SetLockCameraValue(bool value)
        {
            if (LockCamera != value)
            {
                LockCamera = value;            
                view.LockCameraCheckbox.SetState(value);
                if (value)
                {
                    Statistics.AddStat(StatActionType.ClashIssueView_LockCamera);
                    // Turning a lock on disables and unticks autosave; turning it off restores the
                    // user's choice once no lock remains.
                    TryToLockAutoSaveCheckbox();
                }
                else
                {
                    Statistics.AddStat(StatActionType.ClashIssueView_UnlockCamera);
                    TryToUnlockAutoSaveCheckbox();
                }
            }
        }

        private void SetLockSectionBoxValue(bool value)
        {
            if (LockSectionBox != value)
            {
                LockSectionBox = value;
                view.LockSectionBoxCheckbox.SetState(value);            
                if (value)
                {
                    Statistics.AddStat(StatActionType.ClashIssueView_LockSectionBox);
                    TryToLockAutoSaveCheckbox();
                }
                else
                {
                    Statistics.AddStat(StatActionType.ClashIssueView_UnlockSectionBox);
                    TryToUnlockAutoSaveCheckbox();
                }
            }
        }

        private void TryToLockAutoSaveCheckbox()
        {
            RefreshAutosaveInterctable();
            // Either lock alone is enough to force autosave off.
            if (LockCamera || LockSectionBox)
                SetAutoSaveViewpointState(false, false);
        }

        private void TryToUnlockAutoSaveCheckbox()
        {
            RefreshAutosaveInterctable();
            // Example: camera and section box both locked, camera unlocked; the section box lock
            // still holds, so autosave stays off.
            if (!LockCamera && !LockSectionBox)
            {
                SetAutoSaveViewpointState(autoSaveViewpointUserValue, false);
                // When autosave comes back on, the clash view is rebuilt.
                if (autoSaveViewpointUserValue)
                    RefreshClashView();
            }
        }    

        private void CanEditCurrentTest_OnChanged(bool obj)
        {
            RefreshAutosaveInterctable();
            RefreshButtonSaveViewpointInteractableValue();
        }

        private void RefreshAutosaveInterctable()
        {
            // Interactable only with both locks off and an editable current test.
            view.AutosaveViewpointChackbox.SetInteractable(!LockCamera && !LockSectionBox && canEditCurrentTest.Value);
        }

        private void RefreshCanEditCurrentTestValue()
        {
            canEditCurrentTest.Value = clashTest == null ? false : ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(clashTest);
        }

        private void RefreshButtonSaveViewpointInteractableValue()
        {
            // Manual save is offered only when autosave is off and the test is editable.
            view.ButtonSaveViewpoint.interactable = !AutoSaveViewpoint && canEditCurrentTest.Value;
        }

        private void RestoreDefaultState()
        {
            // Colours come first, then locks, and autosave goes off last; that final call undoes
            // any user choice just restored by unlocking, while the remembered choice stays.
            SetSceneColor(SceneColor.WHITE, null);
            SetSelectedClashColor(SelectedClashColor.A_B_SOLVED, null);
            SetOtherClashColor(OtherClashesColor.NONE);
            SetLockSectionBoxValue(false);
            SetLockCameraValue(false);
            SetAutoSaveViewpointState(false, false);
        }

        private void RefreshViewByFields()
        {
            RefreshCaptions();

            // States are pushed directly because the setters only touch the checkboxes when a
            // value changes.
            view.AutosaveViewpointChackbox.SetState(AutoSaveViewpoint);
            view.LockCameraCheckbox.SetState(LockCamera);
            view.LockSectionBoxCheckbox.SetState(LockSectionBox);
        }

        private void RefreshCaptions()
        {
            RefreshSceneColorView();
            RefreshSelectedClashColorView();
            RefreshOtherClashColorView();
        }

        private void RefreshSceneColorView()
        {
            // A template shows its set name, or empty without a set; an unknown value falls back
            // to the White caption and logs an error.
            string caption = string.Empty;
            switch (SceneColor)
            {
                case SceneColor.WHITE:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_White;
                    break;
                case SceneColor.CURRENT:
                    caption = UserText.ClashDetection_RuntimeClashViewSettings_Appearance_Current;
                    break;
                case SceneColor.USER_APPEARANCE_TEMPLATE:
                    caption = SceneAppearanceSet?.Name ?? string.Empty;
                    break;
                default:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_White;
                    UnityEngine.Debug.LogError($"Unhandled appearance type. Apperance.Type: {SceneColor}");
                    break;
            }
            view.AppearanceCaption.text = caption;
        }

        public void SetVisbile(bool value)
        {
            // Shows or hides the whole settings view object.
            view.gameObject.SetActive(value);
        }

        public bool IsVisbile()
        {
            // activeSelf reads only the view's own flag, so it can be true while a parent object
            // is inactive.
            return view.gameObject.activeSelf;
        }

        private void RefreshOtherClashColorView()
        {
            view.HighlightUnselectedClashesCaption.text = GetCaptionOtherClashColor(OtherClashesColor);
        }

        private string GetCaptionOtherClashColor(OtherClashesColor otherColor)
        {
            switch (otherColor)
            {
                case OtherClashesColor.NONE:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_NoHighlight;
                case OtherClashesColor.DIMMED:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Dimmed;
                case OtherClashesColor.GREY:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Grey;
                case OtherClashesColor.SAME:
                    return UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Bright;
                default:
                    UnityEngine.Debug.LogError($"Unhandled other color. Type: {otherColor}");
                    return string.Empty;
            }
        }

        private void RefreshSelectedClashColorView()
        {
            view.HighlightSelectedClashesCaption.text = GetCaptionSelectedClashColor(SelectedClashColor);
        }

        private string GetCaptionSelectedClashColor(SelectedClashColor selectedColor)
        {
            switch (selectedColor)
            {
                case SelectedClashColor.A_B_SOLVED:
                    // The two colour schemes prefix the counts 3 and 2 to the localized word for
                    // colours.
                    return $"3 {UserText.ClashDetection_ClashIssueViewSettings_Colors}";
                case SelectedClashColor.A_B:
                    return $"2 {UserText.ClashDetection_ClashIssueViewSettings_Colors}";
                case SelectedClashColor.COLOR_EACH_GROUP_DIFFERENTLY:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_EachGroupDifferently;
                case SelectedClashColor.COLOR_EACH_GROUP_BY_LEVEL:
                    return UserText.ClashTestInfo_Grouping_ByLevel;
                case SelectedClashColor.COLOR_EACH_GROUP_BY_GRID:
                    return UserText.ClashTestInfo_Grouping_ByGrid;
                case SelectedClashColor.COLOR_EACH_GROUP_BY_ROOM:
                    return UserText.ClashTestInfo_Grouping_ByRoom;
                case SelectedClashColor.COLOR_EACH_GROUP_BY_EVVIREL_ZONE:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_ByZone;
                case SelectedClashColor.COLOR_EACH_GROUP_BY_AREA:
                    return UserText.ClashTestInfo_Grouping_ByArea;
                case SelectedClashColor.COLOR_EACH_GROUP_BY_SPACE:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_BySpace;
                case SelectedClashColor.USER_APPEARANCE_TEMPLATE:
                    // A template caption is its set name, or empty when no set is assigned.
                    return ClashAppearanceSet?.Name ?? string.Empty;
                case SelectedClashColor.BY_PROPERTY:
                    return UserText.ClashDetection_RuntimeClashViewSettings_SelectedColor_ByProperty;
                default:
                    UnityEngine.Debug.LogError($"Unhandled selected color type. Type: {selectedColor}");
                    return string.Empty;
            }
        }

        // Buttons eventhandlers

        private void AutoSaveViewpointClickedHandler()
        {
            // Passes byUser true, so the toggled value also becomes the remembered choice.
            SetAutoSaveViewpointState(!AutoSaveViewpoint, true);
        }

        private void LockCameraClickedHandler()
        {
            SetLockCameraValue(!LockCamera);
        }

        private void LockSectionBoxClickedHandler()
        {
            SetLockSectionBoxValue(!LockSectionBox);
        }

        private void BuildAppearanceDropdownMenu()
        {
            // Options are rebuilt each time the dropdown opens, so the template list follows
            // current appearance sets.
            List<DropdownOptions> options = new List<DropdownOptions>
            {
                new DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_White, action: () => { SetSceneColor(SceneColor.WHITE, null); }),
                new DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_Appearance_Current, action: () => { SetSceneColor(SceneColor.CURRENT, null); })
            };

            // Appearance templates are listed after the two fixed entries.
            FillWithAppearanceTemplates(options, set => SetSceneColor(SceneColor.USER_APPEARANCE_TEMPLATE, set));

            view.DropdownMenuWithSearch.SetOptions(options);
        }

        private void BuildSelectedClashesColorDropdownMenu()
        {
            List<DropdownOptions> options = new List<DropdownOptions>();

            // Each plain option clears selectedProperty and selects its colour with no appearance
            // set.
            void AddOption(SelectedClashColor option)
            {
                options.Add(new DropdownOptions(GetCaptionSelectedClashColor(option), action: () =>
                {
                    selectedProperty = null;
                    SetSelectedClashColor(option, null);
                }));
            }

            AddOption(SelectedClashColor.A_B_SOLVED);
            AddOption(SelectedClashColor.A_B);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_DIFFERENTLY);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_BY_AREA);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_BY_LEVEL);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_BY_EVVIREL_ZONE);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_BY_GRID);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_BY_ROOM);
            AddOption(SelectedClashColor.COLOR_EACH_GROUP_BY_SPACE);
            // BY_PROPERTY opens SelectPropertyPopup instead, and this callback runs only when that
            // popup closes with OK.
            options.Add(new DropdownOptions(GetCaptionSelectedClashColor(SelectedClashColor.BY_PROPERTY), action: () =>
            {
                SelectPropertyPopup.Instance.Show(prop =>
                {                
                    // With BY_PROPERTY already active, SetSelectedClashColor would skip because
                    // colour and set are unchanged, so a new property invalidates the cache and
                    // rebuilds here directly; the same property again ends in a no-op call below.
                    if (SelectedClashColor == SelectedClashColor.BY_PROPERTY && selectedProperty != prop)
                    {
                        selectedProperty = prop;
                        SetIsProprtyColorsCacheValid(false);
                        RefreshClashView();
                        return;
                    }
                    selectedProperty = prop;
                    SetSelectedClashColor(SelectedClashColor.BY_PROPERTY, null);
                });
            }));

            // Templates come after the property option.
            FillWithAppearanceTemplates(options, set => SetSelectedClashColor(SelectedClashColor.USER_APPEARANCE_TEMPLATE, set));

            view.DropdownMenuWithSearch.SetOptions(options);
        }

        private void FillWithAppearanceTemplates(List<DropdownOptions> options, Action<AppearSet> selectionHandler)
        {
            var sets = HelperV5.LoadSortedAppearSetsList();
            foreach (AppearSet set in sets)
            {
                // Each option's closure holds its own set.
                var currentSet = set;
                var dropdownOption = new DropdownOptions(set.Name, null, null, () => { selectionHandler?.Invoke(currentSet); }, 1);
                options.Add(dropdownOption);
            }
        }

        private void BuildUnselectedClashesColorDropdownMenu()
        {
            List<DropdownOptions> options = new List<DropdownOptions>
            {
                new DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_NoHighlight, action: () => { SetOtherClashColor(OtherClashesColor.NONE); }),
                new DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Dimmed, action: () => { SetOtherClashColor(OtherClashesColor.DIMMED); }),
                new DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Grey, action: () => { SetOtherClashColor(OtherClashesColor.GREY); }),
                new DropdownOptions(UserText.ClashDetection_RuntimeClashViewSettings_OtherColor_Bright, action: () => { SetOtherClashColor(OtherClashesColor.SAME); })
            };

            // Uses the plain dropdown, not the searchable one used by the other two menus.
            view.DropdownMenu.SetOptions(options);
        }

        // Handlers    
        private void LoadedProject_OnProjectWasChanged(ralveto.Project from, ralveto.Project to)
        {
            // Only closing the project (to is null) resets the settings; switching between
            // projects keeps them.
            if (to == null)
            {
                RestoreDefaultState();
            }
        }       

        private void AppearanceSetsRemovedHandler(List<AppearSet> sets)
        {
            foreach (AppearSet set in sets)
            {
                // Stops early once neither colour uses an appearance set.
                if (SceneAppearanceSet == null && ClashAppearanceSet == null)
                    return;

                // A deleted set in use resets that colour to its default: White for the scene,
                // A_B_SOLVED for selected clashes.
                if (SceneAppearanceSet == set)
                {
                    RestoreSceneColorToDefaultValue();
                }

                if (ClashAppearanceSet == set)
                {
                    RestoreSelectedClashColorToDefaultValue();
                }
            }
        }

        private void RestoreSceneColorToDefaultValue()
        {
            SetSceneColor(SceneColor.WHITE, null);
        }

        private void RestoreSelectedClashColorToDefaultValue()
        {
            SetSelectedClashColor(SelectedClashColor.A_B_SOLVED, null);
        }

        private void ButtonSaveViewpointClickedHandler()
        {
            // Saving needs a section box; without one a warning is shown and nothing is saved.
            if (!SceneBuilder.IsBoxCutPresentProp.Value)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(UserText.ClashDetection_RuntimeClashViewSettings_CantSaveViewpointWithoutSectionBox);
                return;
            }

            // Edit rights are checked again even though the button's interactable state already
            // includes them.
            if (canEditCurrentTest.Value)
            {
                Statistics.AddStat(StatActionType.ClashIssueView_SaveViewpoint);
                ClashHelper.TrySaveCameraAndBoxForCurrentClash(true, null);
            }
        }

        private async void RefreshClashView()
        {
            // async void: returns to the caller at the first unfinished await, so callers never
            // wait for the rebuild.
            await ClashHelper.SetCurrentClashesV6View_WithBlockerUI(false, true);
        }
    }
}
