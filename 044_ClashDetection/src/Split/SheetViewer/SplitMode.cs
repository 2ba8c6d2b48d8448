/*
 * A sheet viewer mode that links the 2D sheet to the 3D camera through a fixed viewport held in
 * shared state. The constructor loads the open data, builds the gesture handler list, sets
 * visibility flags, refreshes and subscribes; Exit undoes the subscriptions. Each Tick compares
 * the camera position with lastSyncedPos. When it has moved and binding is on, it pans the sheet
 * by the converted 3D delta. Clicks on the sheet are turned into viewport hits that move the 3D
 * user and may switch the fixed viewport. The two open-data methods package this state so the mode
 * can be reopened.
 */
using static IglooIntegration.IglooInputHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using IglooIntegration;

namespace Split.SheetViewer
{
    public class SplitMode : ModeBase
    {
        /// <summary>
        /// Carries the fixed viewport and the camera position at the last sync, so a reopened mode
        /// resumes panning from the same baseline.
        /// </summary>
        public struct OpenData
        {
            public SViewPort viewPort;
            public Vector3 lastSyncedPos;
        }

        /// <summary>
        /// The camera position the sheet was last synced to. Tick pans by the difference from it,
        /// and every jump or drag resets it to the current camera position.
        /// </summary>
        private Vector3 lastSyncedPos;

        public override List<IGestureHandler2> GetGestureHandlers() => handlers;
        private readonly List<IGestureHandler2> handlers;
        private readonly SplitModeUserPositionDragHandler userPositionDragHandler;

        private EventedProperty<SViewPort> FixedViewport => shared.fixedViewportProp;


        public SplitMode(SheetViewerComponentLogic.SharedData shared, OpenData openData) : base(shared)
        {
            FixedViewport.Value = openData.viewPort;
            this.lastSyncedPos = openData.lastSyncedPos;
            // Binding starts on only if the user-position component already has a fixed viewport.
            // This is set before Subscribe, so HandleBindSheetMovementToggled does not fire here.
            bool isFixedViewportAlive = view.UserPosition2D.CurrentFixedViewport != null;
            shared.bindSheetMovementTo3d.Value = isFixedViewportAlive;

            userPositionDragHandler = new SplitModeUserPositionDragHandler(view, FixedViewport, shared);
            // Once a drag ends, the baseline moves to the camera's new position, so camera
            // movement caused by the drag is not replayed as a sheet pan on the next Tick.
            userPositionDragHandler.OnDragFinished += this.ResetLastSyncedPos;

            handlers = new List<IGestureHandler2>() {
                    view.ClickDetector,
                    userPositionDragHandler,
                    view.MarkupsClickHandler,
                    view.SheetViewportButtons,
                    view.IssuePins,
                    view.Sheet2SheetLinks.GestureHandler,
                    issueTracker.GetGestureBlocker(),
                };

            view.ClickDetector.IsActive = true;
            _IsViewportsVisible.Value = true;
            _IsLinksVisible.Value = true;
            _IsCompareControlsCouldBeVisible.Value = true;
            _ShowUserPosition.Value = true;
            // Refresh runs before Subscribe, so the initial state is computed without going
            // through the change handlers.
            Refresh();
            Subscribe();
        }

        private void ResetLastSyncedPos()
        {
            lastSyncedPos = aux.UnityHelpersShared.Camera3d.transform.position;
        }

        public override SheetViewerOpenData GetCurrentOpenData()
        {
            var res = new SheetViewerOpenData(sheetDocument.UUID);
            var ds = new OpenData
            {
                lastSyncedPos = lastSyncedPos,
                viewPort = FixedViewport,
            };
            res.splitOpenData = ds;
            // Unlike GetSheetLinkOpenData, this keeps the current focus command and compare data.
            res.focusCommand = CurrentSheetGlobalContext.Instance.GetCurrentFocusCommand();
            res.compareData = shared.GetCompareData();
            return res;
        }

        public override SheetViewerOpenData GetSheetLinkOpenData(Sheet2SheetLinks.SheetLinkOpenData linkOpenData)
        {
            var res = new SheetViewerOpenData(linkOpenData.sheet.UUID);
            var fsOpenData = new OpenData
            {
                lastSyncedPos = lastSyncedPos,
                viewPort = linkOpenData.viewport,
            };
            res.splitOpenData = fsOpenData;
            // A link keeps the current sync baseline, but takes the link's viewport and focuses on
            // the link's rect, with no compare data.
            res.focusCommand = AnySheetPresenter.FocusCommand.FocusOnRect(linkOpenData.rect);
            return res;
        }

        public override void Exit()
        {
            Unsubscribe();
            Refresh();
            // Turning the detector off stops further OnClicked calls reaching this mode after
            // exit.
            view.ClickDetector.IsActive = false;
        }

        /// <summary>
        /// Each handler added here is removed in Unsubscribe, and Exit relies on that pairing to
        /// leave no handlers on shared properties.
        /// </summary>
        protected sealed override void Subscribe()
        {
            base.Subscribe();
            markersList.OnStateChanged += MarkersList_OnStateChanged; ;
            shared.Pyre2dModeProp.OnChanged += HandlePyre2dModeChanged;
            shared.SettingsOverlaysVisibleProp.OnChanged += HandleSettingsOverlaysVisibleChanged;
            shared.settingsLinksVisibleProp.OnChanged += HandleSettingsLinksVisibleChanged;
            view.ClickDetector.OnClicked += HandleClicked;
            shared.bindSheetMovementTo3d.OnChanged += HandleBindSheetMovementToggled;
        }

        protected override void Unsubscribe()
        {
            base.Unsubscribe();
            markersList.OnStateChanged -= MarkersList_OnStateChanged; ;
            shared.Pyre2dModeProp.OnChanged -= HandlePyre2dModeChanged;
            shared.SettingsOverlaysVisibleProp.OnChanged -= HandleSettingsOverlaysVisibleChanged;
            shared.settingsLinksVisibleProp.OnChanged -= HandleSettingsLinksVisibleChanged;
            view.ClickDetector.OnClicked -= HandleClicked;
            shared.bindSheetMovementTo3d.OnChanged -= HandleBindSheetMovementToggled;
        }

        private void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change)
        {
            // Markups are rebuilt only when the visible markers list changed and the filter is
            // Pin, the only mode in which RefreshMarkups shows any.
            if (change.visibleMarkersListChanged)
                if (shared.Pyre2dModeProp.Value == MarkupsFilterMode.Pin)
                    RefreshMarkups();
        }

        private void HandleSettingsOverlaysVisibleChanged(bool _)
        {
            RefreshVisibility();
        }

        private void HandleSettingsLinksVisibleChanged(bool _)
        {
            RefreshVisibility();
        }

        private void HandlePyre2dModeChanged(MarkupsFilterMode mode)
        {
            Refresh();
        }

        private void Refresh()
        {
            RefreshVisibility();
            RefreshMarkups();
            RefreshControls();
        }

        public override void RefreshMarkupsOnVisibleMarkersChanged()
        {
            base.RefreshMarkupsOnVisibleMarkersChanged();
            RefreshMarkups();
        }

        private void RefreshMarkups()
        {
            // The data is always cleared and the change event always raised. Leaving Pin mode
            // therefore empties the shown markups rather than leaving stale ones.
            markupsData.Clear();
            if (sheetDocument != null && shared.Pyre2dModeProp.Value == MarkupsFilterMode.Pin)
            {
                markupsData.IsVisible = true;
                var markupsForSheet = SheetsHelper.GetMarkupsOnSheet(sheetDocument);
                markupsData.SetOpaqueMarkups(markupsForSheet);
            }
            CallOnMarkupsChanged();
        }

        private void RefreshControls()
        {
            _Is3WayToggleVisible.Value = true;
            _IsHalftoneAllowed.Value = true;
            // Issue IDs may be shown only in Mixed filter mode.
            _IsShowIssueIdsAllowed.Value = shared.Pyre2dModeProp.Value == MarkupsFilterMode.Mixed;
        }

        private void RefreshVisibility()
        {
            _IsViewportsVisible.Value = shared.SettingsOverlaysVisibleProp.Value;
            // Links and issue pins are hidden in Pin mode and shown in every other mode. Viewport
            // buttons follow only the overlays setting.
            var markupsVisible = shared.Pyre2dModeProp.Value != MarkupsFilterMode.Pin;
            _IsLinksVisible.Value = markupsVisible;
            _IsIssuesVisible.Value = markupsVisible;
        }

        public override void Tick()
        {
            base.Tick();
            // handle sync
            if ((FixedViewport.Value != null)
                && !aux.MarkupHelper.Math2d.ApproximatelySame(lastSyncedPos, aux.UnityHelpersShared.Camera3d.transform.position, 0.1f))
            {
                var currentPos = aux.UnityHelpersShared.Camera3d.transform.position;
                var delta = currentPos - lastSyncedPos;
                // The baseline moves whenever the camera has moved more than 0.1, even when
                // binding is off or the avatar is being dragged. Changes made while unbound are
                // therefore never applied later. Example: a move from (0,0,0) to (1,0,0) gives
                // delta (1,0,0) and a new baseline of (1,0,0).
                lastSyncedPos = currentPos;

                if (shared.bindSheetMovementTo3d.Value && !userPositionDragHandler.IsDraggingUserMarker)
                {
                    MoveSheetBy3DDelta(shared.SheetDoc, FixedViewport.Value, delta);
                }
            }

            // buttons for sheets are visible if user avatar is inside the sheet frame
            bool shouldDisplayToggleBindSheetButton = view.UserPosition2D.UserAvatarRt.gameObject.activeSelf;
            // SetActive is called only when the wanted state differs from the current one.
            if (shouldDisplayToggleBindSheetButton != view.ToggleBindSheetMovementButtonContainer.activeSelf)
                view.ToggleBindSheetMovementButtonContainer.SetActive(shouldDisplayToggleBindSheetButton);
        }

        private void MoveSheetBy3DDelta(ralveto.Project.Sheet sheet, SViewPort viewPort, Vector3 deltaIn3D)
        {
            var sheetView = view.GetView();
            if (sheetView == null)
                return;
            // The 3D delta is mapped to a UV delta through the sheet and viewport, then into the
            // view's document coordinates, and the document is moved by the opposite amount.
            Vector2 uvDelta = SheetsHelper.TransformSceneDeltaToSheetUVDelta(sheet, viewPort, deltaIn3D);
            Vector2 documentDelta = SheetsHelper.ConvertFromUVToDocumentCoordinates(sheetView, uvDelta);
            sheetView.MoveByDocumentDelta(-documentDelta);

        }

        private void HandleBindSheetMovementToggled(bool isOn)
        {
            // Only switching binding on does anything. Switching it off leaves the fixed viewport
            // and baseline as they are.
            if (isOn)
                TryBindToFixedViewport();
        }

        private void TryBindToFixedViewport()
        {
            // If the avatar lies outside the viewer rect, the sheet first animates to the avatar's
            // UV position. The baseline is then reset and the avatar's unfixed viewport becomes
            // the fixed one.
            if (!aux.UnityHelpersShared.RectangleContainsScreenPoint(view.rt, view.UserPosition2D.UserAvatarRt.position))
                view.MoveSheetToMarkerPos(view.UserPosition2D.SheetUvPos);
            ResetLastSyncedPos();
            shared.fixedViewportProp.Value = view.UserPosition2D.CurrentUnfixedViewport;
        }

        private void HandleClicked(Vector2 pos)
        {
            // Clicks outside the viewer rect, and clicks when no sheet view exists, are ignored.
            if (!aux.UnityHelpersShared.RectangleContainsUIPoint(view.rt, pos))
                return;
            var maybeSheetPos = view.TransformMouseToSheet(pos);
            if (!maybeSheetPos.HasValue)
                return;
            var sheetPos = maybeSheetPos.Value;
            // Lists the viewports whose area contains the clicked sheet point, each with a scene
            // position, normal and up vector.
            var datum = SheetsHelper.TransformSheetPosition2SceneList(shared.SheetDoc, sheetPos, false);
            if (FixedViewport.Value != null)
            {
                // here user either clicked on viewport or outside of any viewports

                // did user clicked on fixed viewport?
                var hitFixedViewportTr = datum.Find(tr => tr.portId == FixedViewport.Value.Id);
                // A hit on the fixed viewport moves the user but keeps that viewport fixed. Only
                // the baseline and the last-used port are updated.
                if (hitFixedViewportTr != null)
                {
                    // user remains at the fixed viewport
                    Scene3DHelperShared.PositionUserIn3DAfterJumpFrom2D(hitFixedViewportTr.scenePos, hitFixedViewportTr.portNormal, hitFixedViewportTr.portUp);
                    SavePosAndPort(hitFixedViewportTr);
                }
                else
                {
                    if (datum.Any())
                    {
                        // user clicked some viewports, but not the fixed one. jump to the first one
                        var firstViewportPoint = datum[0];
                        JumpAndConnectToNewViewport(datum[0]);
                        SavePosAndPort(firstViewportPoint);
                    }
                    else
                    {
                        // user clicked on the sheet, but not on viewport
                        var portData = this.FixedViewport.Value;
                        // try unproject at current viewport, rly a failsafe
                        if (SheetsHelper.TransformSheetPosition2Scene(shared.SheetDoc, portData, sheetPos, out var hitDatum))
                        {
                            Scene3DHelperShared.PositionUserIn3DAfterJumpFrom2D(hitDatum.scenePos, hitDatum.portNormal, hitDatum.portUp);
                            SavePosAndPort(hitDatum);
                        }
                    }
                }
            }
            else
            {
                // With no fixed viewport, a click that hits no viewport does nothing.
                if (datum.Any())
                {
                    var firstViewportPoint = datum[0];
                    JumpAndConnectToNewViewport(datum[0]);
                    SavePosAndPort(firstViewportPoint);
                }
            }
        }

        private void SavePosAndPort(SheetsHelper.Transfrom2SceneData portData)
        {
            // Resetting the baseline right after a jump stops the next Tick from treating the jump
            // as camera movement and panning the sheet.
            ResetLastSyncedPos();
            CurrentSheetGlobalContext.Instance.SetLastUsedFixedViewport(portData.port);
        }

        private void JumpAndConnectToNewViewport(SheetsHelper.Transfrom2SceneData data)
        {
            Scene3DHelperShared.PositionUserIn3DAfterJumpFrom2D(data.scenePos, data.portNormal, data.portUp);
            // Unlike the fixed-viewport branch, this replaces the fixed viewport with the hit one,
            // which the shared property then passes on to its listeners.
            FixedViewport.Value = data.port;
        }
    }
}
