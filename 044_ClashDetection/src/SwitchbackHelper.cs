/*
 * Sends the viewer's current 3D state, the selected objects or an issue marker to the linked CAD
 * application. The static constructor copies the user's box settings into Settings and keeps them
 * in sync through change handlers, and Settings goes with every 3D request.
 * SwitchbackCurrentViewOrMessage picks what to send in a fixed priority order. SwitchbackIssue
 * picks a 2D, clash or generic 3D path for a marker. Both queue the work as a threading operation
 * on SceneOperationsQueue, and HandleSwitchbackFinish handles the CAD result. A separate method
 * decides, with an optional confirmation dialog, whether a double-click on an issue should trigger
 * a switchback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DorviLin;
using static SceneBuilder;
using settings;
using UnityEngine;
using vim;
using AppOp = vim.AppOp;
using static ralveto.Project.Props5;
using System.Text.Json.Nodes;
using aux;
using iGUI;
using Marker = vim.Marker;

public static class SwitchbackHelper {
    /// <summary>
    /// Runs on the first use of the class. The handlers read the Settings property each time they
    /// fire, so they update whichever object Settings holds at that moment, including one assigned
    /// later through the setter.
    /// </summary>
    static SwitchbackHelper() {
        var settings = SettingsService.Instance.CurrentSettings;
        Settings = new Switchback3dSettings {
            BoxSide = settings.BoxSideForIssuesWithoutSection.Value,
            IncludeAllSelectedObjectsForIssues = settings.BoxMustIncludeAllSelectedObjectsForIssues.Value,
            UseNeighboringLevelsHeight = settings.BoxHeightDefinedByNeighboringLevels.Value,
            MarginAroundSelection = 1.312336f,
            SelectionLimit = 8000
        };
        settings.BoxSideForIssuesWithoutSection.OnChanged += value => Settings.BoxSide = value;
        settings.BoxMustIncludeAllSelectedObjectsForIssues.OnChanged += value => Settings.IncludeAllSelectedObjectsForIssues = value;
        settings.BoxHeightDefinedByNeighboringLevels.OnChanged += value => Settings.UseNeighboringLevelsHeight = value;
    }

    public static Switchback3dSettings Settings { get; set; }

    /// <summary>
    /// Falls back to the plain Switchback text when no connected CAD name is available.
    /// </summary>
    public static string GetSwitchbackCaption() {
        var connectedName = GetConnectedCadName();
        if(connectedName == null) return aux.UserText.Switchback;
        return string.Format(aux.UserText.SwitchbackToFormat, connectedName);
    }

    /// <summary>
    /// Returns null when switchback is unsupported, when there is no ViewerMaster (the id then
    /// counts as 0), or when the linked CAD id is 0. Otherwise it returns the Specific part of the
    /// public id.
    /// </summary>
    public static string GetConnectedCadName() {
        if (ViewerMaster.Instance?.LinkedCadSupportsSwitchback != true) return null;
        var cadId = ViewerMaster.Instance?.LinkedCadId ?? 0;
        if (cadId == 0) return null;
        return HostApp.GetPublicIdWithFamily(ViewerMaster.Instance?.LinkedCadFullId, cadId).Specific;
    }
    
    /// <summary>
    /// Looked up again on each access through LSingleton.
    /// </summary>
    private static ClashOperation clashOperation => aux.LSingleton<ClashOperation>.Instance;
    
    /// <summary>
    /// Same as the overload below with no override list, so the selection-based priority order
    /// applies.
    /// </summary>
    public static void SwitchbackCurrentViewOrMessage(StatActionType statEvent, bool focusCADWindow) =>
        SwitchbackCurrentViewOrMessage(null, statEvent, focusCADWindow);
    
    /// <summary>
    /// Priority order: explicit override entities, then entities selected in the tree, then the
    /// current issue marker, then the CD automation entities, then the bare current view. Every
    /// call records a statistic, tagged with the CAD id or with "NONE" when no switchback-capable
    /// CAD is linked.
    /// </summary>
    public static void SwitchbackCurrentViewOrMessage(List<EntityID> overrideEntitiesToSelect, StatActionType statEvent,
                                                      bool focusCADWindow) {
        if (ViewerMaster.Instance?.LinkedCadSupportsSwitchback ?? false) {
            Statistics.AddStat(statEvent, "CAD", ViewerMaster.Instance?.LinkedCadId.ToString() ?? "");

            var currentCut = MarkersHelperShared.GetCurrentCut_VimPlanes();
            // A null or empty override list falls through to the tree selection.
            if (overrideEntitiesToSelect?.Count > 0) {
                SwitchbackCurrent3D(overrideEntitiesToSelect, currentCut, focusCADWindow);
            }
            else {
                var menuSelectionEntitiesToSelect = new List<EntityID>();
                SceneBuilder.Instance?.TreeModel?.GetAllSelected(menuSelectionEntitiesToSelect);
                if (menuSelectionEntitiesToSelect?.Count > 0) {
                    SwitchbackCurrent3D(menuSelectionEntitiesToSelect, currentCut, focusCADWindow);
                }
                else {
                    // Only reached with nothing selected. An issue marker is sent with a camera
                    // freshly raycast from the view, not the camera stored on the marker.
                    var (marker, clashId) = clashOperation.GetIssueOperation();
                    if (marker != null) {
                        var cameraTransform = MarkersHelperShared.RaycastAndGetVimCameraTransform();
                        SwitchbackIssue(marker, clashId, focusCADWindow, true, cameraTransform);
                    }
                    else {
                        var cdEntities = clashOperation.GetCDAutomationOperation();
                        if (cdEntities?.Count > 0) {
                            // If there is no current cut, the clash operation's section box is
                            // used as the cut planes.
                            SwitchbackCurrent3D(cdEntities, currentCut ?? clashOperation.GetSectionBox(), focusCADWindow);
                        }
                        else {
                            // Nothing to select, so only the view, camera and cut planes are sent.
                            SwitchbackCurrent3D(null, currentCut, focusCADWindow);
                        }
                    }
                }
            }
        }
        else {
            Statistics.AddStat(statEvent, "CAD", "NONE");
            aux.Trace.Information(aux.UserText.CadNotConnectedForSwitchback3DFormat);
        }
    }

    /// <summary>
    /// Async void, so the caller does not wait and the converted result is dropped. The tree
    /// model's visual operations and the camera transform are read inside the lambda, that is, when
    /// the queue runs it, not when this method is called.
    /// </summary>
    private static async void SwitchbackCurrent3D(List<EntityID> entitiesToSelect, List<vim.Marker.Plane> cutPlanes,
                                                  bool focusCADWindow) {
        await SceneOperationsQueue.Instance.EnqueueThreadingOperation("SwitchbackCurrentView",
                                                                      cancel => SwitchbackCads.From3dRaw(
                                                                          entitiesToSelect,
                                                                          SceneBuilder.Instance?.TreeModel?.GetVisualOperations(),
                                                                          MarkersHelperShared.RaycastAndGetVimCameraTransform(),
                                                                          cutPlanes,
                                                                          Settings,
                                                                          HandleSwitchbackFinish,
                                                                          cancel, focusCADWindow),
                                                                      SwitchbackCads.SwitchbackResultFrom);
    }

    /// <summary>
    /// Returns false whenever switchback is unsupported. Otherwise it returns the stored
    /// double-click setting, unless a dialog is shown, in which case it returns whether the user
    /// picked the Switchback button (DECISION_1, also bound to Enter).
    /// </summary>
    public static async Task<bool> CheckIssueDoubleClickSwitchbackWithMessage() {
        var isChecked = false;
        if (ViewerMaster.Instance?.LinkedCadSupportsSwitchback ?? false) {
            isChecked = SettingsService.Instance.CurrentSettings.SwitchbackOnIssueDoubleClick.Value;
            if (isChecked && !SettingsService.Instance.CurrentSettings.SwitchbackOnIssueDoubleRememberedChoice.Value) {
                var (userAnswer, rememberChoice) = await SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance
                   .ShowMessageAsync(
                        "Switchback.IssueDoubleClickConfirmationPopup.Message".LocalizeString(),
                        new AppOp.InterruptionViewParams {
                            iconType = AppOp.IconTypeEnum.Question,
                            DecisionTitle1 = "Switchback.IssueDoubleClickConfirmationPopup.Buttons.Switchback.Title".LocalizeString(),
                            DecisionHotkey1 = AppOp.KeyCodeEnum.key_code_enter_key,
                            DecisionTitle2 = "Switchback.IssueDoubleClickConfirmationPopup.Buttons.Cancel.Title".LocalizeString(),
                            DecisionHotkey2 = AppOp.KeyCodeEnum.key_code_escape_key
                        }, new IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams {
                            RememberChoiceTitle = "Switchback.IssueDoubleClickConfirmationPopup.RememberChoiceToggle.Title".LocalizeString(),
                            RememberChoiceDefaultState = false
                        });

                isChecked = userAnswer == @async.UserDecisionEnum.DECISION_1;
                var rememberIsChecked = rememberChoice;

                SettingsService.Instance.CurrentSettings.SwitchbackOnIssueDoubleRememberedChoice.Value = rememberIsChecked;

                // The setting is turned off only when the user cancels and also asks to remember
                // the choice. Cancel without remembering gives false || true = true with the
                // remembered choice still false, so the dialog appears again next time. Switchback
                // with remembering stores true in both settings, and the dialog stops appearing.
                SettingsService.Instance.CurrentSettings.SwitchbackOnIssueDoubleClick.Value = isChecked || !rememberIsChecked;
            }
        }
        return isChecked;
    }

    /// <summary>
    /// Returns silently for a null marker or when no switchback-capable CAD is linked. The result
    /// is only logged.
    /// </summary>
    public static async void SwitchbackIssue(Marker marker, ClashPair? clashId, bool focusCADWindow, bool moveCamera,
                                             vim.Marker.CameraTransform camera = null) {
        if (marker == null) return;
        if (!(ViewerMaster.Instance?.LinkedCadSupportsSwitchback ?? false)) return;

        var res = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("SwitchbackIssue",
                                                                                cancel => {
                                                                                    // With moveCamera false, no camera is sent.
                                                                                    // Otherwise an explicit camera takes precedence over
                                                                                    // the one stored on the marker.
                                                                                    var cameraTransform = moveCamera ? (camera ?? marker.Camera) : null;
                                                                                    // Markers created on a sheet take the 2D path, and
                                                                                    // no camera or section cuts are sent.
                                                                                    if (MarkersHelperShared.IsMarkerCreatedOnSheet(marker)) {
                                                                                        return SwitchbackCads.From2d(marker,
                                                                                            HandleSwitchbackFinish, cancel, focusCADWindow);
                                                                                    }
                                                                                    else if (MarkersHelperShared.IsClash(marker)) {
                                                                                        // Section cuts are dropped only when SceneBuilder
                                                                                        // exists, the linked CAD is flagged by
                                                                                        // DoNotCreateAutoSections, and no box cut is
                                                                                        // present. In every other case the marker's own cuts
                                                                                        // are sent.
                                                                                        var sectioncuts = (SceneBuilder.Instance != null
                                                                                            && SwitchbackCads.DoNotCreateAutoSections(ViewerMaster.Instance.LinkedCadId)
                                                                                            && !SceneBuilder.IsBoxCutPresentProp.Value)
                                                                                            ? null
                                                                                            : marker.Sectioncuts;
                                                                                        return SwitchbackCads.From3dClash(marker, clashId,
                                                                                            Evvirel.Clashes.ClashSettings.Isolation, cameraTransform,
                                                                                            sectioncuts, Settings,
                                                                                            HandleSwitchbackFinish, cancel,
                                                                                            focusCADWindow);
                                                                                    }
                                                                                    else {
                                                                                        return SwitchbackCads.From3dIssue(marker, cameraTransform,
                                                                                            marker.Sectioncuts, Settings,
                                                                                            HandleSwitchbackFinish, cancel,
                                                                                            focusCADWindow);
                                                                                    }
                                                                                },
                                                                                SwitchbackCads.SwitchbackResultFrom);
        UnityEngine.Debug.Log("switchback res: " + res);
    }

    /// <summary>
    /// Only two results are acted on: perspective mode produces a user warning, and Ok records a
    /// statistic. Every other result is ignored here.
    /// </summary>
    private static void HandleSwitchbackFinish(vim.Switchback.Result result) {
        if (result == vim.Switchback.Result.IssueMode3dPerspective) {
            aux.Trace.Warning("This operation is not allowed when Perspective View is shown in Revit." +
                              "You must close or minimize current view.");
        }
        else if (result == vim.Switchback.Result.Ok) {
            Statistics.AddStat(StatActionType.SwitchbackToCAD, null);
        }
    }
}
