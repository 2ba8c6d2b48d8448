/*
 * Routes marker (issue) interactions from the scene, the issue list, double-clicks, the stamp
 * gallery and the chat editor to the right view: a fullscreen sheet in issue-tracker or stamps
 * mode, the 3D scene with the issue tracker, the minimap or the chat panel. Sheet paths build a
 * SheetOpenData with a focus command and hand it to SheetFullscreenLogic. 3D paths switch
 * ToggleIssueModes, open the scene screen and queue a camera change through SceneOperationsQueue.
 * Most paths read the current selection from GUIMarkersList6, and the return paths call
 * MarkerClicked first when the issue differs from it. Because the selection and the current issue
 * mode are shared singleton state, the order of ToggleOn, opening screens and applying views
 * matters.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Path = System.IO.Path;
using UnityEngine.Pool;
using issue;
using application.logic;
using ui.screens;

public static class MarkersHelper
{
    /// <summary>
    /// Chooses where a return from the gallery or the texture editor lands: the 2D stamp sheet, the
    /// 3D stamp view, or, for IssueTracker, the chat panel with the selected issue's markup.
    /// </summary>
    public enum eGoBackToChatModes
    {
        Stamps2D, Stamps3D, IssueTracker
    }

    /// <summary>
    /// Raised by OpenIssue and MarkerClicked before any camera view is applied, so subscribers run
    /// before the view change is queued.
    /// </summary>
    public static event Action<issue.IssueClick> OnMarkerClicked;
    /// <summary>
    /// Raised by MarkerClashGroupIconClickedInGUI; the bool is its openClashMode argument.
    /// </summary>
    public static event Action<MarkerComponent, bool> OnMarkerClashGroupIconClickedInGUI;
    /// <summary>
    /// Raised after the switchback check, whether or not a switchback took place.
    /// </summary>
    public static event Action<MarkerComponent> OnMarkerDoubleClickedInGUI;

    /// <summary>
    /// Read from the singleton on every access rather than cached.
    /// </summary>
    private static ToggleIssueModes issueModes => ToggleIssueModes.Instance;
    /// <summary>
    /// True only while the issue tracker screen is visible in 3D mode; OpenIssue uses it to decide
    /// whether a camera view is applied.
    /// </summary>
    private static bool IsIssueTracker3dMode => IssueTrackerScreen.Instance.Visible && issueModes.current == eToggleIssueMode.Mode3D;


    /// <summary>
    /// Tries the sheet first and falls back to 3D markup mode when no issue is selected, the issue
    /// was not created on a sheet, or its sheet is not among the marker's sheets.
    /// </summary>
    public static void OpenSelectedIssueMarkup()
    {
        if (!OpenSelectedMarkupIn2D())
            OpenSelectedMarkupIn3D();
    }

    public static async Task MarkerDoubleClickedInGUIAsync(MarkerComponent component)
    {
        // The switchback happens only when the check returns true; the awaited check completes
        // before the event below is raised.
        if (await SwitchbackHelper.CheckIssueDoubleClickSwitchbackWithMessage())
            SwitchbackHelper.SwitchbackIssue(component.selectedData, null, true, true);

        if (OnMarkerDoubleClickedInGUI != null)
            OnMarkerDoubleClickedInGUI(component);
    }

    public static void ClashDoubleClickedInGUI(MarkerComponent component, ClashPair clashId)
    {
        // Focus happens in 3D unless the issue tracker is already visible in 3D mode.
        var focusIn3d = !(IssueTrackerScreen.Instance.Visible && issueModes.current == eToggleIssueMode.Mode3D);
        // The callback takes the camera transform from a raycast only after the user confirms,
        // then switches back with that transform and the clash id.
        MarkersHelperShared.FocusOnClash(component, clashId, focusIn3d, async () =>
        {
            if (await SwitchbackHelper.CheckIssueDoubleClickSwitchbackWithMessage())
            {
                var  transform = MarkersHelperShared.RaycastAndGetVimCameraTransform();
                SwitchbackHelper.SwitchbackIssue(component.selectedData, clashId, true, true, transform);
            }
        });
    }

    /// <summary>
    /// Decision table: a null default gives null; in VR or with the tracker hidden the default is
    /// kept. With the tracker visible, a 3D-created issue clicked without a clash keeps the default
    /// in 3D mode and otherwise flies with APPLY_ALL; any other click gives null outside 3D mode
    /// and the default in it. Example: a 3D-created issue with no clash, clicked in markup mode,
    /// returns the fly view.
    /// </summary>
    public static ApplyIssueView? GetViewOptionsFromIssueClick(issue.IssueClick clickData, ApplyIssueView? defaultChoise)
    {
        if (!defaultChoise.HasValue)
            return null;

        if (VRManagerShared.Active)//abort auto view for VR
            return defaultChoise;
        if (IssueTrackerScreen.Instance.Visible)
        {
            // A click that carries a clash id goes to the general branch below, even for a
            // 3D-created issue.
            if (MarkersHelperShared.IsMarkerCreatedOn3d(clickData.issue.selectedData) && clickData.clashId == null)
            {
                //always apply fly to issue in markup data, without changing user 3d choise
                if (issueModes.current == eToggleIssueMode.Mode3D)
                    return defaultChoise;

                return new ApplyIssueView(IssueCameraOptions.FLY, IssueViewOptions.APPLY_ALL, false);
            }

            //always apply fly to issue in markup data, without changing user 2d choise
            if (issueModes.current != eToggleIssueMode.Mode3D)
                return null;

            return defaultChoise;
        }

        return defaultChoise;
    }
    #region open markup

    /// <summary>
    /// Returns false when sheetUUID is not among the marker's sheets for that clash. On success it
    /// focuses on the sheet's stored position with default zoom and, unlike OpenIssueTracker, does
    /// not switch the issue mode.
    /// </summary>
    public static bool TryOpenIssueOnSheet(string sheetUUID, MarkerComponent issue, ClashPair? clashId)
    {
        var markerSheets = Markers2.Instance.GetMarkerSheets(issue, clashId);
        var pageIndex = aux.TypeHelperShared.FindIndex(markerSheets, s => s.UUID == sheetUUID);
        if (pageIndex < 0)
            return false;

        var page = markerSheets[pageIndex];
        var openData = new SheetOpenData(sheetUUID, SheetOpenData.Mode.ISSUE_TRACKER);
        openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(page.pos);
        openData.issue = issue;
        SheetFullscreenLogic.Instance.Open(openData);
        return true;
    }

    /// <summary>
    /// Picks a sheet without asking: the only candidate, or, for a sheet-created marker, the sheet
    /// it was made on. A non-sheet marker with several candidates leaves sheet null and returns
    /// false.
    /// </summary>
    public static bool TryOpenIssueOnAnySheet(MarkerComponent issue, ClashPair? clashId)
    {
        var markerSheets = Markers2.Instance.GetMarkerSheets(issue, clashId);
        IssueSheetCache.Sheet sheet = null;
        var marker = issue.selectedData;
        if (markerSheets.Count == 1)
            sheet = markerSheets[0];
        else if (MarkersHelperShared.IsMarkerCreatedOnSheet(marker))
            sheet = markerSheets.FirstOrDefault(s => s.UUID == marker.sheet.UUID);

        if (sheet == null)
            return false;

        var openData = new SheetOpenData(sheet.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
        openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(sheet.pos);
        openData.issue = issue;
        SheetFullscreenLogic.Instance.Open(openData);
        return true;
    }

    /// <summary>
    /// Works on the list's selected issue and opens its own sheet in markup mode; returns false if
    /// there is no selection, the marker is not sheet-created, or its sheet is absent from the
    /// marker's sheets.
    /// </summary>
    private static bool OpenSelectedMarkupIn2D()
    {
        var issue = GUIMarkersList6.Instance.selectedIssue;
        if (issue == null)
            return false;

        if (MarkersHelperShared.IsMarkerCreatedOnSheet(issue.selectedData))
        {
            var markerSheets = Markers2.Instance.GetMarkerSheets(issue, null);
            var pageIndex = aux.TypeHelperShared.FindIndex(markerSheets, s => s.UUID == issue.selectedData.sheet.UUID);
            if (pageIndex >= 0)
            {
                var page = markerSheets[pageIndex];
                var openData = new SheetOpenData(page.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
                openData.issueTrakerOpenData = new SheetOpenData_IssueTrackerMode(eToggleIssueMode.ModeMarkup);
                openData.issue = issue;
                openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(page.pos);
                SheetFullscreenLogic.Instance.Open(openData);
                return true;
            }
        }
        return false;
    }

    public static void OpenSelectedMarkupIn3D()
    {
        // The mode is switched before the scene screen opens.
        issueModes.ToggleOn(eToggleIssueMode.ModeMarkup);
        SceneScreenLogic.Instance.OpenWithIssueTracker();
    }

    /// <summary>
    /// Resolution order: a forced open with an unambiguous default opens the default; one candidate
    /// or a forced open picks the last viewed sheet if it is a candidate, else the first; otherwise
    /// the user is asked. Example: three candidates with an ambiguous default, forceOpenFirst true
    /// and current sheet B among them, opens B.
    /// </summary>
    public static void OpenMarkerSheet(MarkerComponent markerComp, ClashPair? clashId, bool forceOpenFirst = false)
    {
        var (sheets, defaultSheet) = Markers2.Instance.GetPossibleIssueSheetsWithDefault(markerComp, clashId, out var defaultIsAmbiguous);
        // No candidate sheets means nothing opens and no message is shown.
        if (sheets.Count == 0)
            return;

        if (defaultSheet != null && !defaultIsAmbiguous && forceOpenFirst)
        {
            // A zero-size rect at the sheet position focuses on a point.
            OpenIssueTracker(markerComp, defaultSheet.UUID, new Rect(defaultSheet.pos, Vector2.zero));
            return;
        }

        if (sheets.Count == 1 || forceOpenFirst)
        {
            IssueSheetCache.Sheet sheetToOpen = null;
            var lastSheetUUID = Split.CurrentSheetGlobalContext.Instance.CurrentSheetUUID.Value;
            if (!string.IsNullOrEmpty(lastSheetUUID))
                sheetToOpen = sheets.Find(sh => sh.UUID == lastSheetUUID);
            if (sheetToOpen == null)
                sheetToOpen = sheets[0];

            OpenIssueTracker(markerComp, sheetToOpen.UUID, new Rect(sheetToOpen.pos, Vector2.zero));
            return;
        }

        if (sheets.Count > 1)
            AskUserWhichSheetToOpen(markerComp, sheets, defaultSheet);
    }

    /// <summary>
    /// Keeps only issue sheets that have a project sheet with the same UUID, moves the default to
    /// the front, preselects the sheet already open fullscreen, then offers the list.
    /// </summary>
    private static void AskUserWhichSheetToOpen(MarkerComponent markerComp, List<IssueSheetCache.Sheet> sheets, IssueSheetCache.Sheet defaultSheet)
    {
        // Both pooled lists go back to their pools when the method returns, which happens before
        // the user chooses, so the callback below uses only sheets and the selected item.
        using var pooledProjectSheets = SheetsHelper.GetSheetsPooled(out var projectSheets);
        using var pooledIssueSheets = CollectionPool<List<ralveto.Project.Sheet>, ralveto.Project.Sheet>.Get(out var issueSheets);

        for (int i = 0; i < sheets.Count; i++)
        {
            var projectSheet = projectSheets.FirstOrDefault(sh => sh.UUID == sheets[i].UUID);
            if (projectSheet != null)
                issueSheets.Add(projectSheet);
        }

        if (defaultSheet != null)
        {
            // Example: issue sheets [A, B, C] with default C become [C, A, B].
            var defaultIndex = issueSheets.FindIndex(sh => sh.UUID == defaultSheet.UUID);
            if (defaultIndex >= 0)
            {
                var first = issueSheets[defaultIndex];
                issueSheets.RemoveAt(defaultIndex);
                issueSheets.Insert(0, first);
            }
        }

        // Computed after the reordering so it indexes the reordered list and therefore
        // refreshData; it stays 0 when no matching sheet is open.
        var selectedIndex = 0;
        var sheetFullViewScreen = SheetFullscreenLogic.Instance;
        if (sheetFullViewScreen.IsVisible && sheetFullViewScreen.SheetDocument != null)
        {
            var openedIndex = issueSheets.FindIndex(s => s.UUID == sheetFullViewScreen.SheetDocument.UUID);
            if (openedIndex >= 0)
                selectedIndex = openedIndex;
        }

        // Nothing is offered if no issue sheet matched a project sheet, because the list is then
        // empty.
        if (issueSheets.Count == 0)
            return;
        // ConvertAll builds a new list, so refreshData stays valid after the pooled issueSheets is
        // released; the flag marks the default sheet.
        var refreshData = issueSheets.ConvertAll(s => new IssueTrackerSelectDocumentPanel6.RefreshData(s, defaultSheet?.UUID == s.UUID));
        IssueTrackerScreen.Instance.selectDocumentPanel.Open(markerComp.data, refreshData, refreshData[selectedIndex], selected =>
        {
            // A null selection opens nothing.
            if (selected == null)
                return;

            // Looked up in the caller's list to get the stored focus position for the chosen UUID.
            var sheetToOpen = sheets.Find(sh => sh.UUID == selected.Sheet.UUID);
            if (sheetToOpen != null)
                OpenIssueTracker(markerComp, sheetToOpen.UUID, new Rect(sheetToOpen.pos, Vector2.zero));
        });
    }

    /// <summary>
    /// Forces 2D mode before opening so the sheet opens in the issue tracker focused on rect.
    /// </summary>
    private static void OpenIssueTracker(MarkerComponent markerComp, string sheetUUID, Rect rect)
    {
        issueModes.ToggleOn(eToggleIssueMode.Mode2D);
        var openData = new SheetOpenData(sheetUUID, SheetOpenData.Mode.ISSUE_TRACKER);
        openData.issue = markerComp;
        openData.focusCommand = AnySheetPresenter.FocusCommand.FocusOnRect(rect);
        SheetFullscreenLogic.Instance.Open(openData);
    }

    /// <summary>
    /// Returns null for anything that is not a 2D stamp, which makes callers fall back to the chat
    /// panel. The sheet opened is the marker's own sheet; focus is set only if that sheet is among
    /// the marker's sheets.
    /// </summary>
    private static SheetOpenData PrepareDataForOpeningStampMode2D(MarkerComponent issue, ChatData? inputData)
    {
        if (issue != null && StampsHelperShared.IsStamp2D(issue.data))
        {
            SheetOpenData res = new SheetOpenData(issue.selectedData.sheet.UUID, SheetOpenData.Mode.STAMPS);
            res.stampOpenData = new SheetOpenData_StampMode(issue) { chatInputData = inputData };

            var markerSheets = aux.Singleton<Markers2>.Instance.GetMarkerSheets(issue, null);
            var pageIndexUI = aux.TypeHelperShared.FindIndex(markerSheets, s => s.UUID == issue.selectedData.sheet.UUID);
            if (pageIndexUI >= 0)
            {
                var page = markerSheets[pageIndexUI];
                res.focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(page.pos);
            }
            return res;
        }
        return null;
    }

    /// <summary>
    /// Returns false for anything that is not a 3D stamp; the out data carries chatInputData even
    /// then.
    /// </summary>
    private static bool PrepareDataForOpeningStampMode3D(MarkerComponent issue, ApplyIssueView? applyView, ChatData? inputData, Chat.IAttachId attach, out SelectStampsMode3DPresenter.SpecificOpenData spcificData)
    {
        spcificData = default;
        spcificData.chatInputData = inputData;
        if (issue != null && StampsHelperShared.IsStamp3D(issue.data))
        {
            spcificData.SetStampToSelect(issue, applyView);
            spcificData.attachToFocus = attach;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false when markers are disabled or no loaded issue has that id; the first match is
    /// opened with a fly view.
    /// </summary>
    public static bool SimulateMarkerClick(int issueId)
    {
        if (!Markers2.Instance.IsMarkersEnabled())
            return false;

        var markerToOpen = Markers2.Instance.issues.FirstOrDefault(m => m.selectedData.Id == issueId);
        if (markerToOpen != null)
        {
            OpenIssue(markerToOpen, ApplyIssueView.ViewByLockAndCameraFly());
            return true;
        }
        return false;
    }
    /// <summary>
    /// receives mouse eventes from scene to open markup
    /// </summary>
    public static void HandleMarkerMouseDown(SceneIssueBase gObj)
    {
        if (!Markers2.Instance.IsMarkersEnabled())
            return;

        var marker = gObj.issue;
        if (marker != null)
        {
            ApplyIssueView? viewOptions;
            // Non-clash markers, and any marker on the map screen, fly the camera.
            if (!gObj.IsClash() || FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
            {
                viewOptions = ApplyIssueView.ViewByLockAndCameraFly();
            }
            else
            {
                viewOptions = ApplyIssueView.OnlyViewByLock(); //settings to not lock to make sense double right button click so it could be possible to switch between different camera transformations across several builds.
            }
            
            HandleMarkerMouseDown(marker, viewOptions);
        }
    }

    /// <summary>
    /// Records a stat only on the map screen. It switches to 3D mode when both the tracker and the
    /// VR GUI are visible and to markup mode otherwise, before opening the issue.
    /// </summary>
    private static void HandleMarkerMouseDown([NotNull] MarkerComponent marker, ApplyIssueView? viewOptions)
    {
        if(FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN)
            Statistics.AddStat(vim.StatActionType.issue_marker_2d);
        if (IssueTrackerScreen.Instance.Visible && VRGUI.IsGUIVisible())
        {
            issueModes.ToggleOn(eToggleIssueMode.Mode3D);
        }
        else
        {
            // 3d may ignore user choise and not matter what is it, disable issue lock
            issueModes.ToggleOn(eToggleIssueMode.ModeMarkup);
        }
        OpenIssue(marker, viewOptions);
    }

    /// <summary>
    /// Raises OnMarkerClicked, then opens sheet-created issues outside VR through the sheet markup
    /// path. Other issues open the scene with the tracker, and a non-null viewOptions is applied
    /// only in tracker 3D mode or in VR.
    /// </summary>
    public static void OpenIssue([System.Diagnostics.CodeAnalysis.NotNull] MarkerComponent marker, ApplyIssueView? viewOptions)
    {
        if (OnMarkerClicked != null)
        {
            var  data = new issue.IssueClick(marker, true);
            OnMarkerClicked(data);
        }

        if (MarkersHelperShared.IsMarkerCreatedOnSheet(marker.selectedData) && !VRManagerShared.Active)
        {
            OpenSelectedIssueMarkup();
        }
        else
        {
            ui.screens.SceneScreenLogic.Instance.OpenWithIssueTracker();
            if (viewOptions != null)
            {
                if (IsIssueTracker3dMode || VRManagerShared.Active)
                    SetCurrentMarkerView_WithBlockerUI(viewOptions.Value);
            }
        }
    }

    /// <summary>
    /// Logs the issue's 3D position, raises OnMarkerClicked and applies the view chosen by
    /// GetViewOptionsFromIssueClick; a null defaultOption yields no view change.
    /// </summary>
    public static void MarkerClicked(issue.IssueClick clickData, ApplyIssueView? defaultOption = null)
    {
        var issue3dPos = MarkersHelperShared.TryGetIssue3dPos(clickData.issue.data);
        if (issue3dPos.HasValue)
        {
            // Goes through the project's viewer-to-world binding when the scene, project and
            // binding exist; otherwise the raw position is converted to BCF axes.
            var local = vim.BcfAxesExtensions.ToBCF(SceneBuilder.Instance?.project?.bind3D?.ConvertViewerToWorld(aux.TypeHelperShared.ToVimVector3(issue3dPos.Value))
                ?? aux.TypeHelperShared.ToVimVector3(issue3dPos.Value));
            // 0.3048 metres per foot, matching the units in the log line.
            var meters = local * 0.3048;
            Debug.Log($"issue Title: {clickData.issue.data.Title}\nissue coordinates (feet): {local}\nissue coordinates (meters): {meters}");
        }

        if (OnMarkerClicked != null)
            OnMarkerClicked(clickData);

        var options = GetViewOptionsFromIssueClick(clickData, defaultOption);
        if (options != null)
            SetCurrentMarkerView_WithBlockerUI(options.Value);
    }

    /// <summary>
    /// Reads the selected issue and clash when called and does nothing if no issue is selected;
    /// otherwise the view is applied as the queued operation named "SetCurrentMarkerView", whose
    /// task is awaited here.
    /// </summary>
    public static async Task SetCurrentMarkerView_WithBlockerUI_Async(ApplyIssueView viewOptions, System.Action onSuccessCallback = null)
    {
        var selectedMarkerComponent = GUIMarkersList6.Instance;
        var issue = selectedMarkerComponent.selectedIssue;
        var clashId = selectedMarkerComponent.selectedClashId;
        if (issue != null)
        {
            var viewParams = new SetViewFromMarkerData()
            {
                viewOptions = viewOptions,
            };
            await SceneOperationsQueue.Instance.EnqueueThreadingOperation("SetCurrentMarkerView", ct => 
                MarkersHelperShared.SetViewFromMarkerAsync(ct, viewParams, issue, clashId, onSuccessCallback));
        }
    }
    /// <summary>
    /// Fire-and-forget wrapper; failures of the async version go to HandleExceptions.
    /// </summary>
    public static void SetCurrentMarkerView_WithBlockerUI(ApplyIssueView viewOptions, System.Action onSuccessCallback = null)
    {
        SetCurrentMarkerView_WithBlockerUI_Async(viewOptions, onSuccessCallback).HandleExceptions();
    }

    /// <summary>
    /// Captures the screen and scene state before loading, since loading changes both. After a
    /// successful load it switches to 3D mode and opens the tracker; if loading does not reach
    /// Loaded, the tracker opens on the selected issue or an empty view.
    /// </summary>
    public static void OpenIn3D(MarkerComponent issue, ClashPair? clashId, System.Action onSuccessCallback = null)
    {
        bool wasSceneScreen = FeaturesController.Instance.CurrentState == ScreensEnum.SCENE_SCREEN
            || FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN;
        var sceneWasLoaded = SceneBuilder.Instance != null;
        Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                issueModes.ToggleOn(eToggleIssueMode.Mode3D);
                SceneScreenLogic.Instance.OpenWithIssueTracker();
                var isRepositioned = MarkersHelperShared.IsRepositionedOnThisIssue(issue);
                var isLastIssueViewApplied = MarkersHelperShared.IsLastIssueViewApplied(issue);
                // The view is reapplied unless all four conditions hold. Example: coming from a
                // sheet screen with the camera already repositioned gives a lock-only view; a
                // camera not on this issue gets an immediate camera move.
                if (!wasSceneScreen || !sceneWasLoaded || !isRepositioned || !isLastIssueViewApplied)
                {
                    var performRepositionIn3d = isRepositioned
                        ? ApplyIssueView.OnlyViewByLock()
                        : ApplyIssueView.ViewByLockAndCameraImmediately();
                    SetCurrentMarkerView_WithBlockerUI(performRepositionIn3d, onSuccessCallback);
                }
                else
                {
                    // Nothing has to change, so the success callback runs directly.
                    onSuccessCallback?.Invoke();
                }
                return;
            }

            IssueTrackerScreen.Instance.OpenOnSelectedIssueOrEmptyView();
        }, true);
    }

    public static void MarkerClashGroupIconClickedInGUI(MarkerComponent component, bool openClashMode)
    {
        var list = GUIMarkersList6.Instance;
        // Captured before raising the event so a selection change made by its handlers can be
        // detected below.
        var oldIssue = list.selectedIssueElem;
        var oldClash = list.selectedClash;

        if (OnMarkerClashGroupIconClickedInGUI != null)//NOTE: better to use IServicesProvider... 
            OnMarkerClashGroupIconClickedInGUI(component, openClashMode);

        var isNewIssue = oldIssue != list.selectedIssueElem;
        var isNewClash = oldClash != list.selectedClash;
        if (isNewIssue || isNewClash)
        {
            // A changed selection opens in 3D only when clash mode is requested, markup mode is on
            // and the project has a scene.
            if (openClashMode && issueModes.current == eToggleIssueMode.ModeMarkup && LoadedProject.HasScene())
            {
                OpenIn3D(component, list.selectedClashId);
            }
            else if (issueModes.current == eToggleIssueMode.Mode3D)
            {
                // In 3D mode only a newly selected issue flies the camera; switching clashes
                // within the same issue does not.
                if (isNewIssue)
                    SetCurrentMarkerView_WithBlockerUI(ApplyIssueView.ViewByLockAndCameraFly());
            }

        }

    }

    //essentialy the same as opening 3d issue tracker for issue, but more explicit and user friendly
    public static void OpenCurrentIssueInMap()
    {
        // Unlike OpenIn3D, wasSceneScreen here excludes the map screen, and neither the mode nor
        // the scene screen is switched.
        var list = GUIMarkersList6.Instance;
        var issue = list.selectedIssue;
        if (issue != null)
        {
            var wasSceneScreen = FeaturesController.Instance.CurrentState == ScreensEnum.SCENE_SCREEN;
            var sceneWasLoaded = SceneBuilder.Instance != null;

            Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
            {
                // Local async function so the load callback can await the view before the minimap
                // opens; failures go to HandleExceptions.
                async Task LoadUICallback()
                {
                    if (state == SceneLoader.StateEnum.Loaded)
                    {
                        var isRepositioned = MarkersHelperShared.IsRepositionedOnThisIssue(issue);
                        var isLastIssueViewApplied = MarkersHelperShared.IsLastIssueViewApplied(issue);
                        if (!wasSceneScreen || !sceneWasLoaded || !isRepositioned || !isLastIssueViewApplied)
                        {
                            var performRepositionIn3d = isRepositioned
                                ? ApplyIssueView.OnlyViewByLock()
                                : ApplyIssueView.ViewByLockAndCameraImmediately();
                            await SetCurrentMarkerView_WithBlockerUI_Async(performRepositionIn3d);
                        }
                        // The minimap is told whether the issue has any sheets for the selected
                        // clash.
                        var sheetsCount = MarkersHelperShared.GetSheetsCountForIssue(issue, list.selectedClashId);
                        var minimap = MinimapController.Instance;
                        minimap.OpenOnIssue(issue, sheetsCount > 0);
                    }
                    else
                    {
                        IssueTrackerScreen.Instance.OpenOnSelectedIssueOrEmptyView();
                    }
                }
                LoadUICallback().HandleExceptions();
            }, true);
        }
    }

    #endregion

    /// <summary>
    /// Only sheet-created markers are handled; a user cancel returns quietly and any other failed
    /// load logs an error.
    /// </summary>
    public static async Task Adjust3dPositionFor2dIssueAsync(MarkerComponent issueComponent, CancellationToken token)
    {
        var marker = issueComponent?.selectedData;
        if (marker == null || !MarkersHelperShared.IsMarkerCreatedOnSheet(marker))
            return;

        var (state, result) = await Scene3DHelper.LoadTheSceneIfNotLoadedAsync(token, null);
        if (result.IsUserCancel)
            return;
        if (state != SceneLoader.StateEnum.Loaded)
        {
            Debug.LogError("Can't load the scene");
            return;
        }

        SceneScreenLogic.Instance.OpenWithAdjusting3dFor2dIssue(issueComponent);
    }

    #region wrong_shit_area


    /// <summary>
    /// Copies the attachment list so inputData is left unchanged, appends the pasted texture as an
    /// image named "clipboard" and returns to the chat panel.
    /// </summary>
    public static void CameBackFromEditionPasteTexture(ChatPastedTextureData pasteData, ChatData inputData, markup.create.ReturnData returnData, eGoBackToChatModes goBackTo)
    {
        var attachment = MarkersHelperShared.CreateAttach(new PasteFinishTextureData(pasteData, inputData, returnData), "clipboard");
        var attachList = new List<Attach>(inputData.attaches);
        attachList.Add(new Attach(attachment, eAttachType.IMG));
        var chatData = new ChatData(attachList, inputData.text);

        ReturnToChatPanel(pasteData.marker, chatData, goBackTo);
    }
    /// <summary>
    /// Replaces the attachment at editedTextureIndex, keeping the old file name without extension
    /// and the 360 flag, and carries the edit callback over; the index must be within the list.
    /// </summary>
    public static void CameBackFromEditionTexture(ChatPastedTextureData pasteData, ChatData inputData, markup.create.ReturnData returnData, eGoBackToChatModes goBackTo)
    {
        var data = new PasteFinishTextureData(pasteData, inputData, returnData);

        var oldAttach = inputData.attaches[inputData.editedTextureIndex].attach;

        bool is360 = oldAttach.Is360;
        string name = Path.GetFileNameWithoutExtension(oldAttach.Filename);
        var attachment = MarkersHelperShared.CreateAttach(data, name, is360);
        var attachList = new List<Attach>(inputData.attaches);
        attachList[inputData.editedTextureIndex] = new Attach(attachment, eAttachType.IMG);
        var chatData = new ChatData(attachList, inputData.text);
        chatData.EditCallback = inputData.EditCallback;

        ReturnToChatPanel(pasteData.marker, chatData, goBackTo);
    }

    public static void ToMarkerFromGallery(Guid mrkGuid, Chat.IAttachId attach, eGoBackToChatModes mode)
    {
        // An issue that no longer exists sends the user back without a marker.
        var issue = Markers2.Instance.FindIssue(mrkGuid);
        if (issue == null)
        {
            ToDeletedMarkerFromGallery(mode);
            return;
        }

        ToExistingMarkerFromGallery(issue, attach, mode);
    }

    /// <summary>
    /// Stamps2D reopens the current sheet in stamps mode, Stamps3D opens the 3D stamp view with
    /// empty data, and IssueTracker opens the chat panel with the selected issue's markup.
    /// </summary>
    public static void ToDeletedMarkerFromGallery(eGoBackToChatModes mode)
    {
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            var specificData = new SheetOpenData(Split.CurrentSheetGlobalContext.Instance.CurrentSheetUUID.Value, SheetOpenData.Mode.STAMPS);
            SheetFullscreenLogic.Instance.Open(specificData);
        }
        else if (mode == eGoBackToChatModes.Stamps3D)
        {
            var specificData = new SelectStampsMode3DPresenter.SpecificOpenData();
            Scene3DHelper.LoadSceneAndOpenStamps3D(specificData);
        }
        else
        {
            GUIMarkers.Instance.OpenChatPanel();
            OpenSelectedIssueMarkup();
        }
    }
    //also should work if someone is deleting stamp under the stamp gallery
    public static void UserRequestedMarkerCDELinksAttach(MarkerComponent issue, List<VimCdeLinkData> cdeLinksData)
    {
        void Try(Action callback)
        {
            if (LoadedProject.Instance == null)
                return;
            if (aux.ListUtil.IsNullOrEmpty(cdeLinksData))
                return;
            if (issue?.data == null)
                return;
            callback();
        }
        Try(() =>
        {
            bool applyChangesToMarker = false;
            bool needToApplyChanges = false;


            foreach (var cdeLinkData in cdeLinksData)
            {
                MarkersHelperShared.GetProviderAndFileId(cdeLinkData, out var providerId, out var fileId);
                issue.data.RemoveCDELink(providerId, fileId);
                applyChangesToMarker = true;
            }

            if (applyChangesToMarker) vim.Marker.api.Change(issue.data, vim.SMarkerOperation.Src.Regular);


            foreach (var cdeLinkData in cdeLinksData)
            {
                MarkersHelperShared.GetProviderAndFileId(cdeLinkData, out var providerId, out var fileId);
                issue.data.AddCDELink(LoadedProject.Instance, providerId, fileId, cdeLinkData.name, cdeLinkData.url);
                Statistics.AddStat(vim.StatActionType.cde_link_attached, "ext", MarkersHelperShared.GetNotNullExtension(cdeLinkData.name));
                needToApplyChanges = true;
            }

            if (needToApplyChanges) vim.Marker.api.Change(issue.data, vim.SMarkerOperation.Src.Regular);
        });

    }

    /// <summary>
    /// Selects the issue first if it differs from the list selection, then opens the matching stamp
    /// view with the attachment to select.
    /// </summary>
    private static void ToExistingMarkerFromGallery(MarkerComponent issue, Chat.IAttachId attach, eGoBackToChatModes mode)
    {
        var selList = GUIMarkersList6.Instance;
        if (selList.selectedIssue != issue)
        {
            MarkerClicked(new issue.IssueClick(issue, false), null);
        }

        bool opened = false;
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            var res = PrepareDataForOpeningStampMode2D(issue, null);
            if (res != null)
            {
                res.stampOpenData.attachIdToSelect = attach;
                SheetFullscreenLogic.Instance.Open(res);
                opened = true;
            }

        }
        else if (mode == eGoBackToChatModes.Stamps3D)
        {
            // The 3D stamp view is opened with an immediate camera move to the stamp.
            if (PrepareDataForOpeningStampMode3D(issue, ApplyIssueView.ViewByLockAndCameraImmediately(), null, attach, out var spcificData))
            {
                Scene3DHelper.LoadSceneAndOpenStamps3D(spcificData);
                opened = true;
            }
        }

        // Reached in IssueTracker mode or when the issue is not a stamp of the requested kind; the
        // attachment is focused in the chat instead.
        if (!opened)
        {
            GUIMarkers.Instance.SetChatFocusAttach(attach);
            GUIMarkers.Instance.OpenChatPanel();
            OpenSelectedIssueMarkup();
        }
    }

    /// <summary>
    /// Same routing as the gallery return, passing chat input through instead of an attachment to
    /// select.
    /// </summary>
    public static void OpenIssueChat(MarkerComponent issue, ChatData inputData, eGoBackToChatModes mode)
    {
        var selList = GUIMarkersList6.Instance;
        if (selList.selectedIssue != issue)
        {
            MarkerClicked(new issue.IssueClick(issue, false), null);
        }

        bool opened = false;
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            var res = PrepareDataForOpeningStampMode2D(issue, inputData);
            if (res != null)
            {
                SheetFullscreenLogic.Instance.Open(res);
                opened = true;
            }

        }
        else if (mode == eGoBackToChatModes.Stamps3D)
        {
            if (PrepareDataForOpeningStampMode3D(issue, null, inputData, null, out var spcificData))
            {
                Scene3DHelper.LoadSceneAndOpenStamps3D(spcificData);
                opened = true;
            }
        }

        if (!opened)
        {
            GUIMarkers.Instance.OpenChatPanel(inputData);
            OpenSelectedIssueMarkup();
        }
    }

    /// <summary>
    /// The markup is opened before the info panel switches to multi-selection.
    /// </summary>
    public static void OpenITWithMultiSelectInfoPanel(info.MultiEditIssuesOpenData openData)
    {
        OpenSelectedIssueMarkup();
        GUIMarkers.Instance.OpenInfoPanelInMultiselectionMode(openData);
    }

    /// <summary>
    /// On the fallback path the markup opens first, then the chat panel, and only then is the input
    /// filled in.
    /// </summary>
    private static void ReturnToChatPanel(MarkerComponent issue, ChatData inputData, eGoBackToChatModes mode)
    {
        var selList = GUIMarkersList6.Instance;
        if (selList.selectedIssue != issue)
        {
            MarkerClicked(new issue.IssueClick(issue, false), null);
        }

        bool opened = false;
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            var res = PrepareDataForOpeningStampMode2D(issue, inputData);
            if (res != null)
            {
                res.stampOpenData.chatInputData = inputData;
                SheetFullscreenLogic.Instance.Open(res);
                opened = true;
            }
        }
        else if (mode == eGoBackToChatModes.Stamps3D)
        {
            if (PrepareDataForOpeningStampMode3D(issue, null, inputData, null, out var spcificData))
            {
                spcificData.chatInputData = inputData;
                Scene3DHelper.LoadSceneAndOpenStamps3D(spcificData);
                opened = true;
            }
        }

        if (!opened)
        {
            OpenSelectedIssueMarkup();
            GUIMarkers.Instance.OpenChatPanel();
            GUIMarkers.Instance.markerChat.FillInputData(inputData);
        }
    }

    #endregion

}
