/*
 * Runs the popup that edits how a clash test's issues are captured: appearance, clash colours,
 * isolation, transparency, grids, section box, camera, and when screenshots and viewpoints
 * refresh. Open stores the caller's settings and callback, applies edit mode and fills the view.
 * Toggles and dropdown actions then write straight into the stored settings and refresh their
 * captions, while colours, isolation and the section box and camera containers are read back only
 * on OK. OK in edit mode hands the settings to the callback and sends usage statistics for changed
 * camera and section box choices; OK in read-only mode reports a cancel.
 */
using System;
using Evvirel.Clashes;
using AppProfiler;
using aux;
using ClashDetection.GroupingPopupComponents;
using Localization;
using vim;

namespace ClashDetection.ClashIssueViewSettings
{
    public class ClashIssueViewSettings : PopupBase
    {
        public static ClashIssueViewSettings Instance => Singleton<ClashIssueViewSettings>.Instance;

        private settings.ApplicationOptions settings => Singleton<SettingsService>.Instance.CurrentSettings;
        
        [UnityEngine.SerializeField] private ClashIssueViewSettingsView viewer;
        protected override PopupBaseView baseView => viewer;
        
        /// <summary>
        /// Working settings given to the latest Open; every handler and dropdown action below reads
        /// or writes this field.
        /// </summary>
        private SClashesTestIssueViewSettings viewSettings;

        /// <summary>
        /// Message shown by the warning icon. It is only set when the appearance is a saved set
        /// (type 2), so an earlier message remains in place while the icon is hidden.
        /// </summary>
        private string appearanceWarning;

        /// <summary>
        /// Receives the outcome on OK; the Cancel path does not invoke it.
        /// </summary>
        private Action<Result> callback;

        /// <summary>
        /// Decides in OnCloseWithOkHandler whether OK returns settings or a cancel.
        /// </summary>
        private bool isEditMode;

        private ClashDetection.TestPanel.ClashTestDataWrapper clashTest;

        /// <summary>
        /// Outcome handed to the callback; when IsCanceled is true, Settings is left at its
        /// default.
        /// </summary>
        public struct Result
        {
            public bool IsCanceled;
            public SClashesTestIssueViewSettings Settings;
        }
        
        protected override void Awake()
        {
            base.Awake();
            
            // Dropdown contents are rebuilt each time a button is about to open, so the appearance
            // list reflects the sets saved at that moment.
            viewer.AppearanceDropdownButton.BeforeOpening += BuildAppearanceDropdown;
            viewer.ClashColorsDropdownButton.BeforeOpening += BuildClashesColorDropdown;
            viewer.UpdateScreenshotsDropdownButton.BeforeOpening += BuildUpdateScreenshotsDropdown;
            viewer.UpdateViewpointDropdownButton.BeforeOpening += BuildUpdateViewpointsDropdown;   
            
            viewer.AppearanceWarningIcon.onClick.AddListener((() =>
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowInformation(appearanceWarning);
            }));
            
            // Each toggle flips its flag in viewSettings at once and pushes the new state back to
            // its widget, so the widget and the settings stay in step.
            viewer.ApplySectionBoxCheckbox.OnClick.AddListener((() =>
            {
                viewSettings.IssueScreenshotSettings.IsApplySectionBox = !viewSettings.IssueScreenshotSettings.IsApplySectionBox;
                viewer.ApplySectionBoxCheckbox.SetState(viewSettings.IssueScreenshotSettings.IsApplySectionBox);
            }));
            
            viewer.ShowGidsCheckbox.OnClick.AddListener((() =>
            {
                viewSettings.IssueScreenshotSettings.Grids = !viewSettings.IssueScreenshotSettings.Grids;
                viewer.ShowGidsCheckbox.SetState(viewSettings.IssueScreenshotSettings.Grids);
            }));
            
            viewer.ToggleButtonTransparentA.OnClick.AddListener((() =>
            {
                viewSettings.IssueScreenshotSettings.TransparentA = !viewSettings.IssueScreenshotSettings.TransparentA;
                viewer.ToggleButtonTransparentA.SetState(viewSettings.IssueScreenshotSettings.TransparentA);
            }));
            
            viewer.ToggleButtonTransparentB.OnClick.AddListener((() =>
            {
                viewSettings.IssueScreenshotSettings.TransparentB = !viewSettings.IssueScreenshotSettings.TransparentB;
                viewer.ToggleButtonTransparentB.SetState(viewSettings.IssueScreenshotSettings.TransparentB);
            }));

            // The colour rows start from fixed packed RGBA defaults; Open then sets the colours
            // stored in the settings.
            viewer.SelectionA.Init(TypeHelperShared.RGBAToColor(-416206848));
            viewer.SelectionB.Init(TypeHelperShared.RGBAToColor(937438464));
            viewer.ResolvedIgnored.Init(TypeHelperShared.RGBAToColor(1485161215));
        }
        
        /// <summary>
        /// viewSettings is assigned before the Refresh calls because they read it, and the popup is
        /// shown only after every widget has been filled.
        /// </summary>
        public void Open(ClashDetection.TestPanel.ClashTestDataWrapper clashTest, SClashesTestIssueViewSettings data, bool isEditMode, Action<Result> callback)
        {
            this.callback = callback;
            this.viewSettings = data;
            
            SetEditMode(isEditMode);
            
            viewer.SelectionA.SetColor(TypeHelperShared.RGBAToColor(data.ClashColorSelectionA));
            viewer.SelectionB.SetColor(TypeHelperShared.RGBAToColor(data.ClashColorSelectionB));
            viewer.ResolvedIgnored.SetColor(TypeHelperShared.RGBAToColor(data.ClashColorResolvedIgnored));

            viewer.SectionBoxContainer.SetClashTest(clashTest,data);
            viewer.CameraSettingsContainer.SetClashTest(clashTest,data);

            RefreshAppearanceWarning();
            RefreshClashesColorCaption();
            
            // Isolation is shown from the settings here but copied back from the radio group only
            // on OK.
            viewer.IsolationRadiogroup.Select(data.IssueScreenshotSettings.Isolation);
            viewer.ToggleButtonTransparentA.SetState(data.IssueScreenshotSettings.TransparentA); 
            viewer.ToggleButtonTransparentB.SetState(data.IssueScreenshotSettings.TransparentB);

            viewer.ShowGidsCheckbox.SetState (viewSettings.IssueScreenshotSettings.Grids);
            viewer.ApplySectionBoxCheckbox.SetState(data.IssueScreenshotSettings.IsApplySectionBox);
            
            RefreshUpdateScreenshortsCaption();
            RefreshUpdateViewpointsCaption();
            RefreshSelectedATCaption();
            SetIsActive(true);
        }

        /// <summary>
        /// Locks or unlocks every editable widget. In read-only mode Cancel is hidden, leaving only
        /// OK, which then reports a cancel.
        /// </summary>
        private void SetEditMode(bool value)
        {
            isEditMode = value;
            
            viewer.SelectionA.SetIsEditMode(value);
            viewer.SelectionB.SetIsEditMode(value);
            viewer.ResolvedIgnored.SetIsEditMode(value);
            viewer.CameraSettingsContainer.SetCanEdit(value);
            viewer.SectionBoxContainer.SetCanEdit(value);
            
            viewer.AppearanceDropdownButton.interactable = value;
            viewer.ClashColorsDropdownButton.interactable = value;
            viewer.IsolationRadiogroup.SetIsEditMode(value);
            viewer.ToggleButtonTransparentA.SetInteractable(value);
            viewer.ToggleButtonTransparentB.SetInteractable(value);
            viewer.ApplySectionBoxCheckbox.SetInteractable(value);
            viewer.ShowGidsCheckbox.SetInteractable(value);
            viewer.UpdateScreenshotsDropdownButton.interactable = value;
            viewer.UpdateViewpointDropdownButton.interactable = value;
            viewer.ButtonCancel.gameObject.SetActive(value);
        }

        private void RefreshAppearanceWarning()
        {
            var a  = viewSettings.IssueScreenshotSettings.Appearence;
            var isWarning = false;
            // The warning icon appears only for a saved appearance set (type 2) whose template
            // check reports a warning; white (0) and no appearance (1) always hide it.
            if (a.Type == 2)
            {
                var (isw, warningMessage) = ModelStateHelper.GetAppearenceTemplateWarning(a);
                isWarning = isw;
                appearanceWarning = warningMessage;
            }
            viewer.AppearanceWarningIcon.gameObject.SetActive(isWarning);
        }

        private void RefreshClashesColorCaption()
        {
            // Type 0 and any unknown value show the three-colour caption, and type 1 shows the
            // two-colour one; an unknown value is also logged as an error.
            const string msgTemplate = "3 {0}";
            
            var clashColors = viewSettings.IssueScreenshotSettings.ClashColors;
            var msg = string.Empty;
            switch (clashColors)
            {
                case 0:  msg = string.Format(msgTemplate, UserText.ClashDetection_ClashIssueViewSettings_Colors); break;
                case 1:  msg = "2 " + UserText.ClashDetection_ClashIssueViewSettings_Colors; break;
                default:
                    msg = string.Format(msgTemplate, UserText.ClashDetection_ClashIssueViewSettings_Colors);
                    UnityEngine.Debug.LogError($"Unhandled clash colors. ClashColors: {clashColors}");
                    break;
            }
            viewer.SelectedClashColorCaption.text = msg;
        }
        
        private void RefreshUpdateScreenshortsCaption()
        {
            // Maps the value to a caption: 0 for changed, 1 all, 2 for changed except manual, 3
            // none. Any other value is logged and shown with the caption for 0.
            var updateType = viewSettings.SyncUpdateScreenshot;
            var msg = string.Empty;
            switch (updateType)
            {
                case 0:  msg = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged; break;
                case 1:  msg = UserText.All; break;
                case 2:  msg = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChangedExceptManual; break;
                case 3:  msg = UserText.None; break;
                default:
                    UnityEngine.Debug.LogError($"Unhandled update screenshot option. SyncUpdateScreenshot: {updateType}");
                    msg = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged;break;
            }
            
            viewer.SelectedUpdateScreenshotsCaption.text = msg;
        }
        
        private void RefreshUpdateViewpointsCaption()
        {
            // Uses the same scheme as screenshots but with three values: here none is 2 rather
            // than 3, and there is no except-manual option.
            var updateType = viewSettings.SyncUpdateView;
            var msg = string.Empty;
            switch (updateType)
            {
                case 0:  msg = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged; break;
                case 1:  msg = UserText.All; break;
                case 2:  msg = UserText.None; break;
                default:
                    UnityEngine.Debug.LogError($"Unhandled update viewpoints option. SyncUpdateView: {updateType}");
                    msg = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged;break;
            }
            
            viewer.SelectedUpdateViewpointsCaption.text = msg;
        }
        
        private void BuildAppearanceDropdown()
        {
            // Two fixed entries come first, white (type 0) and no appearance (type 1), followed by
            // one entry per saved appearance set in the order HelperV5 returns them.
            var dropdowns = new System.Collections.Generic.List<DropdownOptions>
            {
                new(UserText.ClashDetection_ClashIssueViewSettings_White, null, null, () =>
                {
                    // Choosing white or no appearance leaves any earlier set's GUID and name in
                    // place; the caption and warning code here only use them when Type is 2.
                    viewSettings.IssueScreenshotSettings.Appearence.Type = 0;
                    viewer.SelectedAppearanceCaption.text = UserText.ClashDetection_ClashIssueViewSettings_White;
                    RefreshAppearanceWarning();
                }),
                new(UserText.ClashDetection_ClashIssueViewSettings_NoAppearance, null, null, () =>
                {
                    viewSettings.IssueScreenshotSettings.Appearence.Type = 1;
                    viewer.SelectedAppearanceCaption.text = UserText.ClashDetection_ClashIssueViewSettings_NoAppearance;
                    RefreshAppearanceWarning();
                }),
            };
            
            var sortedAppearSetsList = HelperV5.LoadSortedAppearSetsList();
            foreach (AppearSet set in sortedAppearSetsList)
            {
                // Each action captures its own set, so picking an entry stores that set's GUID and
                // name with type 2. Sets judged broken get the warning icon.
                var currentSet = set;
                dropdowns.Add(new DropdownOptions(currentSet.Name?? "", IsAtBroken(currentSet)? viewer.WarningIcon: null, null, () =>
                {
                    viewSettings.IssueScreenshotSettings.Appearence.Type = 2;
                    viewSettings.IssueScreenshotSettings.Appearence.AtGUID = currentSet.GUID;
                    viewSettings.IssueScreenshotSettings.Appearence.AtName = currentSet.Name;
                    viewer.SelectedAppearanceCaption.text = currentSet.Name;
                    RefreshAppearanceWarning();
                }, 1));
            }
            
            viewer.AppearanceDropdown.SetOptions(dropdowns);
        }
        
        /// <summary>
        /// A set counts as broken when its link status is anything but Ok, or when it is personal
        /// and the loaded project is not local.
        /// </summary>
        private bool IsAtBroken(AppearSet set) => set.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok || IsPersonalATOnCloudProject(set);

        /// <summary>
        /// False when no project is loaded, because the property pattern then fails to match.
        /// </summary>
        private bool IsPersonalATOnCloudProject(AppearSet set) => LoadedProject.Instance is {IsLocal: false} && set?.share == AppearSet.ShareEnum.Personal;

        private void RefreshSelectedATCaption()
        {
            // Type 2 looks the set up by GUID or name and falls back to the stored AtName when
            // nothing is found, so a removed set still shows its last name. Any type other than 0
            // to 2 leaves the caption empty.
            var screenshotSettings = viewSettings.IssueScreenshotSettings;
            var msg = string.Empty;
            
            switch (screenshotSettings.Appearence.Type)
            {
                case 0: msg = UserText.ClashDetection_ClashIssueViewSettings_White; break;
                case 1: msg = UserText.ClashDetection_ClashIssueViewSettings_NoAppearance; break;
                case 2:
                    {
                        var at = HelperV5.FindAppearSetByGuidOrName(screenshotSettings.Appearence.AtGUID, screenshotSettings.Appearence.AtName);
                        msg = at != null ? at.Name : screenshotSettings.Appearence.AtName;
                    } 
                    break;
            }
            viewer.SelectedAppearanceCaption.text = msg;
        }
        
        private void BuildClashesColorDropdown()
        {
            // The three-colour entry writes 0 and the two-colour entry writes 1. All three of
            // these menus share viewer.ContextMenu, so each BeforeOpening replaces the options
            // left by the previous one.
            var dropdowns = new System.Collections.Generic.List<DropdownOptions>
            {
                new("3 " + UserText.ClashDetection_ClashIssueViewSettings_Colors, null, null, (() =>
                {
                    viewSettings.IssueScreenshotSettings.ClashColors = 0;
                    RefreshClashesColorCaption();
                })),
                new("2 " + UserText.ClashDetection_ClashIssueViewSettings_Colors, null, null, () =>
                {
                    viewSettings.IssueScreenshotSettings.ClashColors = 1;
                    RefreshClashesColorCaption();
                })
            };
            
            viewer.ContextMenu.SetOptions(dropdowns);
        }
        
        private void BuildUpdateScreenshotsDropdown()
        {
            // The menu order (all, for changed, except manual, none) differs from the stored
            // values 1, 0, 2, 3.
            var dropdowns = new System.Collections.Generic.List<DropdownOptions>
            {
                new(UserText.All, null, null, () =>
                {
                    viewSettings.SyncUpdateScreenshot = 1;
                    RefreshUpdateScreenshortsCaption();
                }),
                new(UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged, null, null, () =>
                {
                    viewSettings.SyncUpdateScreenshot = 0;
                    RefreshUpdateScreenshortsCaption();
                }),
                new(UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChangedExceptManual, null, null, () =>
                {
                    viewSettings.SyncUpdateScreenshot = 2;
                    RefreshUpdateScreenshortsCaption();
                }),
                new(UserText.None, null, null, () =>
                {
                    viewSettings.SyncUpdateScreenshot = 3;
                    RefreshUpdateScreenshortsCaption();
                })
            };
            
            viewer.ContextMenu.SetOptions(dropdowns);
        }
        
        private void BuildUpdateViewpointsDropdown()
        {
            // The stored values here are 1 for all, 0 for changed and 2 for none.
            var dropdowns = new System.Collections.Generic.List<DropdownOptions>
            {
                new(UserText.All, null, null, () =>
                {
                    viewSettings.SyncUpdateView = 1;
                    RefreshUpdateViewpointsCaption();
                }),
                new(UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged, null, null, () =>
                {
                    viewSettings.SyncUpdateView = 0;
                    RefreshUpdateViewpointsCaption();
                }),
                new(UserText.None, null, null, () =>
                {
                    viewSettings.SyncUpdateView = 2;
                    RefreshUpdateViewpointsCaption();
                })
            };
            
            viewer.ContextMenu.SetOptions(dropdowns);
        }
        
        /// <summary>
        /// Closes without invoking the callback, so the caller gets no Result for a plain cancel.
        /// </summary>
        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
        }
        
        protected override void OnCloseWithOkHandler()
        {
            if(isEditMode)
            {
                // Snapshots the section box and camera values before the containers write into
                // viewSettings, so the statistic calls below compare the old values with the new
                // ones.
                var statHelper = new StatisticHelper
                {
                    SectionBoxFitAroundClash = viewSettings.SectionBoxFitAroundAsEnum() == ClashHelperShared.SectionBoxFitAround.Clash,
                    CameraAngle = viewSettings.CameraAngleAsEnum(),
                    AroundHorizontal = viewSettings.CameraHorizontalAngle,
                    AroundVertical = viewSettings.CameraVerticalAngle
                };

                // Colours, container values and isolation are copied into viewSettings only here,
                // unlike the toggles and dropdowns, which write as they change.
                viewSettings.ClashColorSelectionA = viewer.SelectionA.Color.ToIntRGBA();
                viewSettings.ClashColorSelectionB = viewer.SelectionB.Color.ToIntRGBA();
                viewSettings.ClashColorResolvedIgnored = viewer.ResolvedIgnored.Color.ToIntRGBA();
                
                viewer.SectionBoxContainer.FillSettings(ref viewSettings);
                viewer.CameraSettingsContainer.FillSettings(ref viewSettings);

                viewSettings.IssueScreenshotSettings.Isolation = viewer.IsolationRadiogroup.Value;

                statHelper.TrySendSectionBoxStat(viewSettings.SectionBoxFitAroundAsEnum() == ClashHelperShared.SectionBoxFitAround.Clash);
                statHelper.TrySendCameraStat(viewSettings.CameraAngleAsEnum(), viewSettings.CameraHorizontalAngle, viewSettings.CameraVerticalAngle);
                
                // IsCanceled stays false, which marks an accepted result.
                callback?.Invoke(new Result { Settings = viewSettings });
            }
            else
            {
                // Read-only mode never returns settings, even when OK is pressed.
                callback?.Invoke(new Result { IsCanceled = true });
            }
            SetIsActive(false);
        }

        /// <summary>
        /// Holds the values seen before OK and sends a statistic only for what changed.
        /// </summary>
        private struct StatisticHelper
        {
            public bool SectionBoxFitAroundClash;
            public ClashHelperShared.CameraAngle CameraAngle;
            public float AroundHorizontal;
            public float AroundVertical;

            public void TrySendSectionBoxStat(bool fitAroundClash)
            {
                // Nothing is sent when the fit-around-clash choice did not change; otherwise one
                // of two stats is sent, chosen by the new value.
                if(fitAroundClash == SectionBoxFitAroundClash)
                    return;

                if (fitAroundClash)
                    Statistics.AddStat(StatActionType.ClashScreenshot_SectionBoxFitSelection);
                else
                    Statistics.AddStat(StatActionType.ClashScreenshot_SectionBoxFitClash);
            }

            public void TrySendCameraStat(ClashHelperShared.CameraAngle angle, float hor, float ver)
            {
                if(!HasChanges(angle, hor, ver))
                    return;
                
                // The angle type is always recorded; horizontal and vertical values are added only
                // for a manual angle.
                var clashSettingsCameraUsed  = new System.Collections.Generic.Dictionary<string, string>{{"type", angle.ToString()}};
                if (angle == ClashHelperShared.CameraAngle.Manual)
                {
                    clashSettingsCameraUsed["Horizontal"] = hor.ToString();
                    clashSettingsCameraUsed["Vertical"] = ver.ToString();
                }
                    
                Statistics.AddStat(StatActionType.ClashScreenshot_ScreenshotSettings_CameraAngle, clashSettingsCameraUsed);
            }

            /// <summary>
            /// A different angle type counts as a change, and the same non-manual type never does.
            /// For Manual, a shift of more than 0.01 in either angle counts: 30 to 30.005 is not a
            /// change, while 30 to 30.02 is.
            /// </summary>
            private bool HasChanges(ClashHelperShared.CameraAngle angle, float hor, float ver)
            {
                if (angle != CameraAngle)
                    return true;

                if(angle == CameraAngle && angle != ClashHelperShared.CameraAngle.Manual)
                    return false;

                return Math.Abs(hor - AroundHorizontal) > 0.01f || 
                           Math.Abs(ver - AroundVertical) > 0.01f;
            }
        }
    }
}
