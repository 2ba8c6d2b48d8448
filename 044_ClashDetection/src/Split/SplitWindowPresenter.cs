/*
 * Drives the split window that shows a 2D sheet next to the 3D scene. The state-entry overrides
 * set isWindowVisible and call Repaint. Repaint toggles the canvas, resizes the sheet viewport,
 * and opens or closes the sheet viewer depending on whether the window is visible and large enough
 * for its content. Automatic opening takes the sheet from the global sheet context and a viewport
 * holding the 3D camera, and tries the last-used viewport first. Buttons, the nearby-sheet popup
 * and the sheet logic's requests lead to the Open overloads or to full-screen 2D. Gesture handlers
 * are created lazily and are wrapped again whenever the sheet logic reports a change.
 */
using System;
using System.Collections.Generic;
using aux;
using Split.SheetViewer;
using input2;
using ui.screens;
using UnityEngine;
using UnityEngine.Pool;
using static ralveto.Project;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using ralveto;

namespace Split
{
    public class SplitWindowPresenter
        : BaseWindowPresenter<SplitWindow>
    {
        /// <summary>
        /// Each accessor reads the current settings anew from SettingsService, so it sees the
        /// options in effect at the time of the call.
        /// </summary>
        static settings.ApplicationOptions Settings => Singleton<SettingsService>.Instance.CurrentSettings;
        static EventedProperty<MarkupsFilterMode> SettingsSplitPyre2DMode => Settings.Split_Pyre2DMode;
        static EventedProperty<bool>              SettingsSplitHalftoneMode => Settings.Split_Halftone2DMode;
        static EventedProperty<bool>              SettingsSplitShowIssueIds => Settings.Split_ShowIssueIDs;
        static EventedProperty<bool>              SettingsSplitOverlaysVisible => Settings.Split_OverlaysVisible;
        static EventedProperty<bool>              SettingsSplitShowLinks => Settings.Split_ShowHyperlinks;

        /// <summary>
        /// The same sheet logic, seen as a toggle consumer for forwarding hotkeys.
        /// </summary>
        IToggleConsumer SheetComponentConsumer => sheetComponentLogic;
        IInteractableConsumer SplitContextMenuConsumer => view.splitContextMenuConsumer;

        /// <summary>
        /// These stay null until TryGetGestureHandler or TryGetGestureBlockerHandler first runs;
        /// the refresh helpers check for that.
        /// </summary>
        SplitWindowAreaGestureHandler splitWindowAreaGestureHandler;
        AdvancedMultiGestureHandler multiGestureHandler;
        AdvancedMultiGestureHandler multiGestureBlockersHandler;

        readonly SheetViewerComponentLogic sheetComponentLogic;
        readonly SceneScreen5.UI.ShowNoNearbySheetDialogStrategy showNoNearbySheetDialogStrategy;

        public SplitWindowPresenter() : base(Singleton<SplitWindow>.Instance)
        {
            // The same settings properties go to both the sheet logic and the view, so both react
            // to the same values.
            sheetComponentLogic = new SheetViewerComponentLogic(view.component,
                SettingsSplitPyre2DMode, SettingsSplitHalftoneMode,
                SettingsSplitOverlaysVisible, SettingsSplitShowIssueIds, SettingsSplitShowLinks);
            sheetComponentLogic.CurrentSheetName.SetHandlerAndCall(RefreshSheetName);

            sheetComponentLogic.OnOpenIssueTrackerRequested += GoToIssueTracker;
            sheetComponentLogic.OnOpenSheetCompareAlignRequested += GoTo2DWithCompareAlign;
            // If this fires before the gesture handler exists, RefreshInternalGestureHandlers does
            // nothing.
            sheetComponentLogic.OnGestureHandlersRefreshed += RefreshInternalGestureHandlers;

            view.selectSheetButton.OnClicked += OpenSheetsFinder;
            // The select-sheet button and the nearby-sheet button both open the sheet finder.
            view.openNearbySheetSelectionPopupButton.onClick.AddListener(OpenSheetsFinder);
            view.go2D.onClick.AddListener(GoTo2D);

            view.Init(SettingsSplitPyre2DMode, SettingsSplitHalftoneMode,
                SettingsSplitShowIssueIds, SettingsSplitOverlaysVisible, SettingsSplitShowLinks,
                GoTo2D,
                sheetComponentLogic.AllowHalftoneControl,
                sheetComponentLogic.AllowIssueIdsControl,
                sheetComponentLogic.AllowPyre2dModeControl,
                sheetComponentLogic.AllowLinksVisibilityControl);
            view.OnWindowSizeChanged += HandleWindowSizeChanged;

            SplitContextMenuConsumer.OnInteracted += CallOnInteracted;

            showNoNearbySheetDialogStrategy = new SceneScreen5.UI.ShowNoNearbySheetDialogStrategy();
        }

        void HandleWindowSizeChanged()
        {
            Repaint();
        }

        void Repaint()
        {
            // The canvas follows isWindowVisible even when the window is too small to show the
            // sheet.
            SetWindowVisible(isWindowVisible);

            // The viewport is sized before any open, so a newly opened sheet starts at the current
            // UI size.
            bool shouldBeVisible = isWindowVisible && view.IsContentVisibleByWindowSize();
            if (shouldBeVisible)
            {
                RefreshSheetViewportSize();
            }

            TryChangeSheetVisibleState(shouldBeVisible);
        }


        /// <summary>
        /// Set only by the three state-entry overrides, each time just before Repaint.
        /// </summary>
        bool isWindowVisible;

        void SetWindowVisible(bool value)
        {
            // Returning when nothing changed keeps the popup handler from being added twice. It is
            // attached on a change to enabled and removed on a change to disabled.
            if (view.canvas.enabled == value)
                return;

            view.canvas.enabled = value;


            TypeHelperShared.LogTask("REV-24233");
            if (value)
            {
                Singleton<SelectNearbySheetPopup>.Instance.Submitted += OnNearbySheetSubmitted;
            }
            else if (Singleton<SelectNearbySheetPopup>.IsInstantiated())
            {
                Singleton<SelectNearbySheetPopup>.Instance.Submitted -= OnNearbySheetSubmitted;
            }
        }

        void RefreshSheetViewportSize()
        {
            Vector2 uiSize = view.GetSheetViewportUiSize();
            sheetComponentLogic.SetViewportSize(uiSize);
        }

        void TryChangeSheetVisibleState(bool shouldBeVisible)
        {
            // The viewer is opened or closed only when its state must change, but the view is
            // switched to the sheet or empty layout every time.
            if (sheetComponentLogic.IsVisible != shouldBeVisible)
            {
                if (shouldBeVisible)
                {
                    TryEnterSheetVisibleState();
                }
                else
                {
                    sheetComponentLogic.Close(false);
                }
            }

            RefreshSheetViewState();
        }

        void TryEnterSheetVisibleState()
        {
            CurrentSheetGlobalContext gctx = CurrentSheetGlobalContext.Instance;

            Sheet sheetDoc = ResolveSheetToSplitWith(gctx);
            // With no sheet to show, the viewer is closed, and RefreshSheetViewState then shows
            // the empty view.
            if (sheetDoc == null)
            {
                sheetComponentLogic.Close(true);
                return;
            }

            EnterSplitWithCurrent3DPositionOnSheet(sheetDoc, gctx);
        }

        void RefreshSheetViewState()
        {
            if (sheetComponentLogic.IsVisible)
            {
                view.SetSheetView();
            }
            else
            {
                view.SetEmptyView();
            }
        }

        static Sheet ResolveSheetToSplitWith(CurrentSheetGlobalContext gctx)
        {
            // Prefers the sheet document of the current revision. If that yields null, the sheet
            // is looked up by the current UUID when that UUID is non-empty; otherwise the result
            // is null.
            var sheetRev = gctx.CurrentSheetRev.Value;
            return sheetRev?.sheetDoc.nn
                ?? (gctx.CurrentSheetUUID.Value is {Length: >0} sheetUuid
                    ? LoadedProject.Instance?.GetSheet(sheetUuid)
                    : null);
        }

        void EnterSplitWithCurrent3DPositionOnSheet(Sheet sheetDoc, CurrentSheetGlobalContext gctx)
        {
            // The camera position is used both as the last synced position and for the viewport
            // search.
            Vector3 camPos = UnityHelpersShared.Camera3d.transform.position;

            bool appropriateViewportFound = FindAppropriateViewport(sheetDoc, camPos, out Vector2 sheetPos, out SViewPort resultViewPort);

            // Re-entering split does not push history. If a viewport holding the camera was found,
            // focus moves to the camera's sheet point at the current zoom; otherwise the current
            // focus command is kept.
            var openData = new SheetViewerOpenData(sheetDoc.UUID)
            {
                splitOpenData = new SplitMode.OpenData
                {
                    lastSyncedPos = camPos,
                    viewPort = resultViewPort
                },
                compareData = gctx.GetCompareData(),
                focusCommand = appropriateViewportFound
                    ? gctx.GetFocusOnPositionWithCurrentZoomCommand(sheetPos)
                    : gctx.GetCurrentFocusCommand(),
                pushToNavigationHistory = false
            };
            sheetComponentLogic.Open(openData);
        }

        static bool FindAppropriateViewport(Sheet sheetDoc, Vector3 camPos, out Vector2 sheetPos, out SViewPort resultViewPort)
        {
            // A last-used viewport that still applies wins. Otherwise the stored fixed viewport is
            // cleared before a new search of the whole sheet.
            if (TryUseLastUsedViewport(sheetDoc, camPos, out sheetPos, out resultViewPort))
                return true;

            CurrentSheetGlobalContext.Instance.ClearLastUsedFixedViewport();

            return TryFindNewViewport(sheetDoc, camPos, out sheetPos, out resultViewPort);
        }

        static bool TryUseLastUsedViewport(Sheet sheetDoc, Vector3 camPos, out Vector2 sheetPos, out SViewPort resultViewPort)
        {
            // Defaults are set first so every return path leaves the out values assigned.
            sheetPos = Vector2.zero;
            resultViewPort = null;

            var lastUsedViewport = CurrentSheetGlobalContext.Instance.LastUsedViewport;

            if (lastUsedViewport == null)
                return false;

            bool viewportBelongsToSheet = SheetsHelper.CheckViewportBelongsToSheet(sheetDoc.sheet, lastUsedViewport);
            // The one-viewport form tries no other viewport, so the result concerns lastUsedViewport
            // only.
            bool cameraIsInsideOfViewport = SheetsHelper.TransformScenePosition2Sheet(sheetDoc, 
                in camPos, lastUsedViewport, out sheetPos, out var _);
            // The viewport is reused only if it belongs to this sheet and also holds the camera.
            if (viewportBelongsToSheet && cameraIsInsideOfViewport)
            {
                resultViewPort = lastUsedViewport;
                return true;
            }
            else
            {
                // sheetPos might be != 0 if we got to this point
                return false;
            }
        }

        static bool TryFindNewViewport(Sheet sheetDoc, Vector3 camPos, out Vector2 sheetPos, out SViewPort resultViewPort)
        {
            // This overload searches the sheet's viewports itself and reports the one it picked
            // through sheetPortSort.
            bool cameraIsInsideOfViewport = SheetsHelper.TransformScenePosition2Sheet(sheetDoc, 
                ref camPos, out sheetPos, out var sheetPortSort);
            // When the camera lies in no viewport, no viewport is passed on and the caller falls
            // back to the current focus.
            resultViewPort = cameraIsInsideOfViewport ? sheetPortSort.viewport : null;
            return cameraIsInsideOfViewport;
        }


        void RefreshSheetName(string sheetName)
        {
            view.RefreshSheetName(sheetName);
        }

        void OnNearbySheetSubmitted(NearbySheetsPopup.SelectedNearbySheetInfo selectedNearbySheetInfo)
        {
            Open(selectedNearbySheetInfo);
        }

        void Open(NearbySheetsPopup.SelectedNearbySheetInfo selectedNearbySheetInfo)
        {
            // With a port match, the port UV is converted to sheet UV and focused at default zoom
            // in that viewport; without one, the whole sheet is fitted with no viewport.
            if (selectedNearbySheetInfo.HasPortSort)
            {
                var focusOnPointCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(
                    SheetsHelper.TransformPortUV2SheetUV(selectedNearbySheetInfo.Sheet.sheet, 
                        selectedNearbySheetInfo.PortSort.viewport, selectedNearbySheetInfo.PortSort.portUV));

                Open(selectedNearbySheetInfo.Sheet, selectedNearbySheetInfo.PortSort.viewport, focusOnPointCommand);
            }
            else
            {
                Open(selectedNearbySheetInfo.Sheet, null, AnySheetPresenter.FocusCommand.Fit());
            }
        }

        void Open(Sheet sheet, SViewPort viewport, AnySheetPresenter.FocusCommand focusCommand)
        {
            var openData = new SheetViewerOpenData(sheet.UUID)
            {
                splitOpenData = new SplitMode.OpenData
                {
                    lastSyncedPos = UnityHelpersShared.Camera3d.transform.position,
                    viewPort = viewport
                },
                focusCommand = focusCommand,
                pushToNavigationHistory = 
                sheet.UUID != CurrentSheetGlobalContext.Instance.NavigationHistory.GetPreviousSheetUuid()
            };
            Open(openData);
        }

        void Open(SheetViewerOpenData openData)
        {
            sheetComponentLogic.Open(openData);

            // Switches the view to sheet or empty layout to match the open result.
            RefreshSheetViewState();
        }


        public override void RefreshCanvasHack()
        {
            view.RefreshCanvasHack();
        }

        protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
        {
            // Each consumer receives input only while active, but both always add their hotkeys to
            // the log in FillWindowSpecificHotkeys.
            if (SheetComponentConsumer.IsActive)
            {
                SheetComponentConsumer.Consume(inputData);
            }

            if (SplitContextMenuConsumer.IsActive)
            {
                SplitContextMenuConsumer.Consume(inputData);
            }
        }

        protected override void FillWindowSpecificHotkeys(Input2Log log)
        {
            SheetComponentConsumer.Fill(log);
            SplitContextMenuConsumer.Fill(log);
        }

        void OpenSheetsFinder()
        {
            List<SheetFilterWrapper> nearbySheets = 
                SheetsHelper.GetSheetsToJumpFrom3D(UnityHelpersShared.CameraTransform.position, out Dictionary<Sheet, SheetsHelper.PortSort> sheetPortSorts);

            // With no nearby sheet, a dialog is shown; otherwise the popup lists the nearby
            // sheets, their viewport matches and the currently open sheet.
            if (nearbySheets.Count == 0)
            {
                showNoNearbySheetDialogStrategy.ShowDialog();
            }
            else
            {
                Singleton<SelectNearbySheetPopup>.Instance.Open(nearbySheets, sheetPortSorts, sheetComponentLogic.SheetDocument);
            }
        }

        void GoTo2D()
        {
            CurrentSheetGlobalContext gctx = CurrentSheetGlobalContext.Instance;

            // Opens the current split sheet full-screen in normal mode, with the same compare data
            // and focus; this needs a sheet to be open.
            var openData = new SheetOpenData(sheetComponentLogic.SheetDocument.UUID, SheetOpenData.Mode.NORMAL)
            {
                compareData = gctx.GetCompareData(),
                focusCommand = gctx.GetCurrentFocusCommand(),
                pushToNavigationHistory = false
            };
            LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
        }

        void GoToIssueTracker(ui.screens.eToggleIssueMode? issueMode)
        {
            // Read before the switch so every branch acts on the same selected issue.
            MarkerComponent selectedIssue = IssueTrackerScreen.markersList.selectedIssue;
            if (issueMode.HasValue)
            {
                switch (issueMode)
                {
                    case ui.screens.eToggleIssueMode.gui:
                        GoTo2DIssueTracker(selectedIssue);
                        return;
                    case ui.screens.eToggleIssueMode.scene3D:
                        MarkersHelper.OpenIn3D(selectedIssue, IssueTrackerScreen.markersList.selectedClashId);
                        return;
                    case ui.screens.eToggleIssueMode.sheets2D:
                        MarkersHelper.OpenSelectedIssueMarkup();
                        return;
                }
            }

            // Reached when no mode is given or the value matches no case: the scene screen opens
            // with the issue tracker.
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
        }

        void GoTo2DIssueTracker(MarkerComponent issue)
        {
            CurrentSheetGlobalContext gctx = CurrentSheetGlobalContext.Instance;

            // Opens the current sheet full-screen in issue-tracker mode with the GUI tracker and
            // the selected issue.
            var openData = new SheetOpenData(sheetComponentLogic.SheetDocument.UUID, SheetOpenData.Mode.ISSUE_TRACKER)
            {
                issue = issue,
                issueTrakerOpenData = new SheetOpenData_IssueTrackerMode(ui.screens.eToggleIssueMode.gui),
                focusCommand = gctx.GetCurrentFocusCommand()
            };
            LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
        }

        void GoTo2DWithCompareAlign()
        {
            CurrentSheetGlobalContext gctx = CurrentSheetGlobalContext.Instance;

            // Same as GoTo2D, except that the full-screen view is told to align the compare again.
            var openData = new SheetOpenData(sheetComponentLogic.SheetDocument.UUID, SheetOpenData.Mode.NORMAL)
            {
                compareData = gctx.GetCompareData(),
                forceCompareReAlign = true,
                focusCommand = gctx.GetCurrentFocusCommand()
            };
            LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
        }

        protected override void EnterVisibleActiveState()
        {
            base.EnterVisibleActiveState();

            // Each state-entry override sets the flag after the base transition and then repaints.
            isWindowVisible = true;
            Repaint();
        }

        protected override void EnterVisibleDeactivatedState()
        {
            base.EnterVisibleDeactivatedState();

            isWindowVisible = false;
            Repaint();
        }

        protected override void EnterClosedState()
        {
            base.EnterClosedState();

            isWindowVisible = false;
            Repaint();
        }


        protected override IAdvancedGestureHandler TryGetGestureHandler()
        {
            // Created once. The area handler wraps the multi handler with the window's
            // RectTransform, and the inner handlers are rebuilt on every call.
            if (multiGestureHandler == null)
            {
                multiGestureHandler = new AdvancedMultiGestureHandler();
                splitWindowAreaGestureHandler = new SplitWindowAreaGestureHandler(multiGestureHandler, view.RectTransform);
            }

            RefreshInternalGestureHandlers();
            return splitWindowAreaGestureHandler;
        }


        public override IGestureHandler TryGetGestureBlockerHandler()
        {
            if (multiGestureBlockersHandler == null)
            {
                multiGestureBlockersHandler = new AdvancedMultiGestureHandler();
            }

            RefreshInternalGestureBlockers();
            return multiGestureBlockersHandler;
        }


        void RefreshInternalGestureHandlers()
        {
            if (multiGestureHandler != null)
            {
                RefreshMultiGestureHandler(multiGestureHandler, sheetComponentLogic.GetGestureHandlers);
            }
        }

        void RefreshInternalGestureBlockers()
        {
            if (multiGestureBlockersHandler != null)
            {
                RefreshMultiGestureHandler(multiGestureBlockersHandler, GetOwnAndInternalGestureBlockers);
            }
        }

        void GetOwnAndInternalGestureBlockers(IList<IGestureHandler2> outList)
        {
            // The window's own GUI blockers come first, then the sheet logic adds its own.
            outList.Add(view.guiBlockers);
            outList.Add(view.guiBlockers5);

            sheetComponentLogic.GetGestureBlockers(outList);
        }

        static void RefreshMultiGestureHandler(AdvancedMultiGestureHandler multiGh, Action<IList<IGestureHandler2>> gh2Provider)
        {
            if (multiGh == null || gh2Provider == null)
                return;

            // Pooled lists go back to the pool when the method returns. A new wrapper is made for
            // each handler on every refresh, and the multi handler's set is replaced with them.
            using var _ = ListPool<IAdvancedGestureHandler>.Get(out List<IAdvancedGestureHandler> advancedList);
            using var __ = ListPool<IGestureHandler2>.Get(out List<IGestureHandler2> list);

            gh2Provider.Invoke(list);
            foreach (IGestureHandler2 gestureHandler2 in list)
            {
                var wrapper = new GestureHandler2ToAdvanced(gestureHandler2);
                advancedList.Add(wrapper);
            }

            multiGh.Refresh(advancedList);
        }
    }
}
