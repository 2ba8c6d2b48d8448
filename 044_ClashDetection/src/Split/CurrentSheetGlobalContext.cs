/*
 * Holds application-wide state about the open sheet: its UUID and revision, compare revision, mode
 * and offset, last zoom and position, dragging state and whether a 2D click should open the
 * current sheet. Observable values are kept in evented properties and exposed read-only, so only
 * the Handle methods change them. Opening a sheet sets the UUID and clears zoom, position and any
 * revision from another sheet; the revision arrives later through HandleCurrentSheetFoundToOpen.
 * Initialize must be called so that switching projects, like a missing or removed sheet, resets
 * everything.
 */
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace Split
{
    public class CurrentSheetGlobalContext
    {
        //we use LSingleton instead of MonoBehaviorSingleton
        //because we want this single context to be created once per the whole application
        //and not once per each DUA scene.
        public static CurrentSheetGlobalContext Instance => LSingleton<CurrentSheetGlobalContext>.Instance;

        /// <summary>
        /// Only gallery opens push entries here; opens from a component or full view do not.
        /// </summary>
        public readonly SheetsNavigationHistoryLogic NavigationHistory = new ();

        private readonly EventedProperty<string> currentSheetUuid = new();
        /// <summary>
        /// Listeners get read-only access; writes happen only inside this class.
        /// </summary>
        public IGetEventedProperty<string> CurrentSheetUUID => currentSheetUuid;

        private readonly EventedProperty<SheetRevision> currentSheetRev = new();
        public IGetEventedProperty<SheetRevision> CurrentSheetRev => currentSheetRev;

        private readonly EventedProperty<SheetRevision> compareSheetRev = new();
        public IGetEventedProperty<SheetRevision> CompareSheetRev => compareSheetRev;

        private readonly EventedProperty<SheetCompare.ModeSettings> compareModeSettings = new();
        public IGetEventedProperty<SheetCompare.ModeSettings> CompareModeSettings => compareModeSettings;

        private readonly EventedProperty<Vector2> compareOffsetPoints = new();
        public IGetEventedProperty<Vector2> CompareOffsetPoints => compareOffsetPoints;


        private readonly EventedProperty<bool> openCurrentSheetOn2DClick = new();
        public IGetEventedProperty<bool> OpenCurrentSheetOn2DClick => openCurrentSheetOn2DClick;
        public SViewPort LastUsedViewport { get; private set; }
        
        /// <summary>
        /// Starts false so listeners do not see a drag before one is reported.
        /// </summary>
        private readonly EventedProperty<bool> isDraggingSheet = new (false);
        public IGetEventedProperty<bool> IsDraggingSheet => isDraggingSheet;

        /// <summary>
        /// Kept private and read only through the focus-command methods; their default values mean
        /// nothing is stored yet.
        /// </summary>
        private readonly EventedProperty<Vector2> position = new();
        private readonly EventedProperty<float> zoom = new();
        
        public void Initialize()
        {
            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
        }

        /// <summary>
        /// Pushes the sheet to history with a fit-to-view focus after the shared opening steps.
        /// </summary>
        public void HandleSheetOpenRequestedFromGallery(string sheetUUID)
        {
            HandleSheetOpening(sheetUUID);
            
            NavigationHistory.PushToHistory(sheetUUID, AnySheetPresenter.FocusCommand.Fit());
        }

        /// <summary>
        /// Marks that a 2D click should open the current sheet; HandleSheetGalleryOpened and
        /// ResetAll clear it again.
        /// </summary>
        public void HandleSheetOpeningInComponent(SheetViewer.SheetViewerOpenData openData)
        {
            HandleSheetOpening(openData.sheetUUID);

            openCurrentSheetOn2DClick.Value = true;
        }

        public void HandleSheetOpeningInFullView(SheetOpenData openData)
        {
            HandleSheetOpening(openData.sheetUUID);

            openCurrentSheetOn2DClick.Value = true;
        }

        public void HandleCurrentSheetFoundToOpen(SheetRevision sheetRev)
        {
            currentSheetRev.Value = sheetRev;
        }

        public void HandleCurrentSheetNotFoundOrRemoved()
        {
            ResetAll();
        }

        public void HandleSheetCompareStarted(SheetRevision sheetRev, SheetCompare.Settings viewProps)
        {
            compareSheetRev.Value = sheetRev;
            compareModeSettings.Value = viewProps.modeSettings;
            compareOffsetPoints.Value = viewProps.offsetPoints;
        }

        public void HandleSheetCompareExited()
        {
            ResetAllCompare();
        }

        public void HandleSheetCompareSettingsChanged(SheetCompare.ModeSettings modeSettings)
        {
            compareModeSettings.Value = modeSettings;
        }

        public void HandleCompareOffsetPointsChanged(Vector2 offset)
        {
            compareOffsetPoints.Value = offset;
        }

        public void HandleSheetGalleryOpened()
        {
            openCurrentSheetOn2DClick.Value = false;
        }
        
        public void HandleSheetZoomOrPositionUpdated(Vector2 position, float zoom)
        {
            this.position.Value = position;
            this.zoom.Value = zoom;
        }

        private void HandleSheetOpening(string sheetUUID)
        {
            currentSheetUuid.Value = sheetUUID;

            ResetZoomAndPosition();

            // The revision is kept only if it belongs to the sheet being opened. With no revision
            // the comparison is null against the UUID, so the value is simply set to null again.
            if (currentSheetRev.Value?.sheetDoc.nn.UUID != sheetUUID)
            {
                currentSheetRev.Value = null;
            }
        }

        private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            ResetAll();
        }
        
        /// <summary>
        /// Clears the sheet identity, revision, click flag, zoom and position, all compare state
        /// and the last used viewport, in that order.
        /// </summary>
        private void ResetAll()
        {
            currentSheetUuid.Value = null;
            currentSheetRev.Value = null;
            openCurrentSheetOn2DClick.Value = false;
            ResetZoomAndPosition();
            ResetAllCompare();
            ClearLastUsedFixedViewport();
        }

        private void ResetZoomAndPosition()
        {
            position.Value = default;
            zoom.Value = default;
        }

        /// <summary>
        /// Compare is reset to no revision, default mode settings and a zero offset, not to nulls.
        /// </summary>
        private void ResetAllCompare()
        {
            compareSheetRev.Value = null;
            ResetCompareMode();
            ResetCompareOffset();
        }

        private void ResetCompareMode()
        {
            compareModeSettings.Value = SheetCompare.ModeSettings.Default;
        }

        private void ResetCompareOffset()
        {
            compareOffsetPoints.Value = Vector2.zero;
        }

        public SheetCompare.AllData? GetCompareData()
        {
            return SheetsHelper.GetCompareData(compareSheetRev.Value, compareModeSettings.Value, compareOffsetPoints.Value);
        }

        /// <summary>
        /// Returns null while either value is unset. A position of exactly (0,0) also counts as
        /// unset because it equals the default.
        /// </summary>
        public AnySheetPresenter.FocusCommand GetCurrentFocusCommand()
        {
            AnySheetPresenter.FocusCommand focusCommand = null;
            if (position.Value != default && !Mathf.Approximately(zoom.Value, 0))
            {
                focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithRelativeZoomAdjustedByMargins(position.Value, zoom.Value);
            }

            return focusCommand;
        }
        
        /// <summary>
        /// The given position is always used; without a stored zoom it falls back to the default
        /// zoom.
        /// </summary>
        public AnySheetPresenter.FocusCommand GetFocusOnPositionWithCurrentZoomCommand(Vector2 position)
        {
            AnySheetPresenter.FocusCommand focusCommand;
            if (!Mathf.Approximately(zoom.Value, 0))
            {
                focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithRelativeZoomAdjustedByMargins(position, zoom.Value);
            }
            else
            {
                focusCommand = AnySheetPresenter.FocusCommand.FocusOnPointWithDefaultZoom(position);
            }
            return focusCommand;
        }

        public void SetLastUsedFixedViewport(SViewPort viewport)
        {
            LastUsedViewport = viewport;
        }

        /// <summary>
        /// Also called by ResetAll, so the stored viewport does not outlive a project change or a
        /// removed sheet.
        /// </summary>
        public void ClearLastUsedFixedViewport()
        {
            SetLastUsedFixedViewport(null);
        }
        
        public void SetDraggingSheetState(bool isDragging)
        {
            isDraggingSheet.Value = isDragging;
        }
    }
}
