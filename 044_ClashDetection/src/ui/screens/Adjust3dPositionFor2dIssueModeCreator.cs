/*
 * Builds the mode that lets the user reposition the 3D camera for a 2D issue, and wires what
 * happens when that mode finishes or is cancelled. CreateMode first records which issue tracker
 * view is showing: the 3D scene tracker, the fullscreen sheet tracker with its selected toggle, or
 * sheet stamps with their focus command. On done, the camera transform is handed to Markers2
 * through the scene operations queue, the issue tracker is opened and the Scene toggle is
 * selected. On cancel, the recorded state is used to reopen the matching view and restore the
 * toggle.
 */
using issueTracker;

namespace ui.screens
{
    public static class Adjust3dPositionFor2dIssueModeCreator
    {
        /// <param name="openIssueTracker">action to do if an issueTracker is needed to be opened after user confirms Adjust3dPositionScreen there are 3 kind of issue trackers screens: issue-tracker-full-screen, markup issue-tracker, and stamps issue-tracker</param>
        public static IMode CreateMode(MarkerComponent issueComponent, Context context, IMode currentSceneScreenMode, System.Action openIssueTracker) {
            // The state is read once, here, and captured by the cancel lambda, so cancelling
            // restores what was showing when the mode was created, not what shows at cancel time.
            var previousUiState = GetCurrentUIState(currentSceneScreenMode);
            
            var modeAdjust3dPosition = new ModeAdjust3dPositionFor2dIssue(
                context: context,
                issueComponent: issueComponent,
                onDone: result => {
                    ApplyAdjusted3dPositionFor2dIssue(
                        positioningResult: result,
                        openIssueTracker: openIssueTracker
                    );
                },
                onCancel: comp => {
                    // The component comes from the mode's view model; it is forwarded as-is, and
                    // the stamp and 2D reopening paths use it.
                    CancelAdjustmentOf3dPositionFor2dIssue(
                        issueComponent: comp,
                        previousUiState: previousUiState,
                        openIssueTracker: openIssueTracker
                    );
                }
            );
            return modeAdjust3dPosition;
        }
        
        /// <summary>
        /// Snapshot of the view to return to on cancel; stampModeFocusCommand is filled only for
        /// StampModeIn2d and left at its default otherwise.
        /// </summary>
        private struct Initial3dPositioningUIState
        {
            public enum StateId
            {
                IssueTrackerIn2d,
                IssueTrackerIn3d,
                IssueTrackerIn2dMarkup,
                StampModeIn2d,
                Unknown
            }
            
            public StateId stateId;
            public AnySheetPresenter.FocusCommand stampModeFocusCommand;
        }
        /// <summary>
        /// Checks run in a fixed order: a SceneIssueTrackerMode wins outright, then a visible sheet
        /// screen is split into fullscreen tracker or stamps, and anything else is Unknown.
        /// Example: sheet visible, fullscreen tracker visible, toggle Markup gives
        /// IssueTrackerIn2dMarkup.
        /// </summary>
        private static Initial3dPositioningUIState GetCurrentUIState(IMode currentSceneScreenMode)
        {
            //region check if we are in issue tracker 3d
            if (currentSceneScreenMode is SceneIssueTrackerMode) {
                return new Initial3dPositioningUIState {
                    stateId = Initial3dPositioningUIState.StateId.IssueTrackerIn3d,
                };
            }
            //endregion
            
            //region check if we are in sheets mode
            var sheetFullscreenLogic = aux.LSingleton<SheetFullscreenLogic>.Instance;
            if (sheetFullscreenLogic.IsVisible) {
                var issueType = ToggleIssueModes.Instance.current;
        
                var issueTrackerFullscreenScreen = IssueTrackerScreen.Instance;
                if (issueTrackerFullscreenScreen.Visible) {
                    // Scene is the toggle the apply path leaves set; any other toggle maps to Unknown.
                    return issueType switch {
                        eToggleIssueMode.IssueTracker => new Initial3dPositioningUIState {
                            stateId = Initial3dPositioningUIState.StateId.IssueTrackerIn2d,
                        },
                        eToggleIssueMode.Markup => new Initial3dPositioningUIState {
                            stateId = Initial3dPositioningUIState.StateId.IssueTrackerIn2dMarkup,
                        },
                        eToggleIssueMode.Scene => new Initial3dPositioningUIState {
                            stateId = Initial3dPositioningUIState.StateId.IssueTrackerIn3d,
                        },
                        _ => new Initial3dPositioningUIState {
                            stateId = Initial3dPositioningUIState.StateId.Unknown,
                        },
                    };
                }

                //stamps
                var stampMode = Split.CurrentSheetGlobalContext.Instance;
                // A visible sheet without the fullscreen issue tracker is treated as stamp mode,
                // and its current focus command is kept so cancel can restore the same view.
                return new Initial3dPositioningUIState {
                    stateId = Initial3dPositioningUIState.StateId.StampModeIn2d,
                    stampModeFocusCommand = stampMode.GetCurrentFocusCommand()
                };
            }
            //endregion
            
            return new Initial3dPositioningUIState {
                stateId = Initial3dPositioningUIState.StateId.Unknown,
            };
        }

        /// <summary>
        /// Handles the done result: the update is queued with a cancellation token under a name
        /// built from nameof, then the tracker is opened and the Scene toggle set last so it is the
        /// one left selected.
        /// </summary>
        private static void ApplyAdjusted3dPositionFor2dIssue(
            Adjust3dPositionScreenViewModel.PositioningResult positioningResult, System.Action openIssueTracker
            )
        {
            SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                name: $"{nameof(ApplyAdjusted3dPositionFor2dIssue)} -> {nameof(Markers2.UserFinishedUpdate3dPositionFor2DIssue)}",
                RunTask: token =>
                {
                    return Markers2.Instance.UserFinishedUpdate3dPositionFor2DIssue(
                        token,
                        positioningResult.issueComponent,
                        positioningResult.cameraTransform
                    );
                }
            );
            
            //open issue tracker screen
            openIssueTracker?.Invoke();
            
            //hack? it seems that now by default sheet mode opens, but we need full screen issue tracker
            ToggleIssueModes.Instance.ToggleOn(eToggleIssueMode.Scene);
        }

        /// <summary>
        /// Runs the local restore function exactly once; the previous state decides between
        /// reopening the sheet in stamp mode and reopening an issue tracker view.
        /// </summary>
        private static void CancelAdjustmentOf3dPositionFor2dIssue(
            MarkerComponent issueComponent, 
            Initial3dPositioningUIState previousUiState,
            System.Action openIssueTracker
        )
        {
            //method that will restore previous view mode and re-open the issue tracker
            void ReOpenIssueTrackerInPreviousViewModeState()
            {
                //restore sheets UI back
                if (previousUiState.stateId == Initial3dPositioningUIState.StateId.StampModeIn2d) {
                    // The sheet id is read from the current sheet context at cancel time, while
                    // the focus command is the one saved when the mode was created.
                    var openData = new SheetOpenData(Split.CurrentSheetGlobalContext.Instance.CurrentSheetUUID.Value, SheetOpenData.Mode.STAMPS) {
                        stampOpenData = new SheetOpenData_StampMode(issueComponent),
                        focusCommand = previousUiState.stampModeFocusCommand
                    };

                    SheetFullscreenLogic.Instance.Open(openData);
                }
                else
                {
                    //restore the selected toggle
                    var previousIssueTrackerMode = previousUiState.stateId switch {
                        Initial3dPositioningUIState.StateId.IssueTrackerIn2d => eToggleIssueMode.IssueTracker,
                        Initial3dPositioningUIState.StateId.IssueTrackerIn3d => eToggleIssueMode.Scene,
                        Initial3dPositioningUIState.StateId.IssueTrackerIn2dMarkup => eToggleIssueMode.Markup,
                        _ => eToggleIssueMode.IssueTracker
                    };
            
                    //if the current mode is in 3d, then we need to open a 3d issue tracker
                    if (previousIssueTrackerMode is eToggleIssueMode.Scene)
                    {
                        // Only a previous 3D tracker state reaches here; the caller's callback
                        // opens the 3D tracker.
                        openIssueTracker?.Invoke();
                    }
                    //otherwise, open the 2d issue tracker
                    else {
                        // Reached for IssueTracker and Markup, and for Unknown, which the switch
                        // maps to IssueTracker; the toggle is set after opening so the restored
                        // choice stays selected.
                        MarkersHelper.OpenIssue(issueComponent, null);
                    }
                    
                    //restore the selected toggle
                    ToggleIssueModes.Instance.ToggleOn(previousIssueTrackerMode);
                }
            }
            
            ReOpenIssueTrackerInPreviousViewModeState();
        }
    }
}
