/*
 * Links the sheet viewers to a history of visited sheets. Opened sheets are recorded unless their
 * open data says otherwise, back and forward moves are turned into open data for either the full
 * view or a sheet component, and the neighbouring sheet names are supplied for the buttons. The
 * current focus is passed along on every move so the entry being left keeps its latest view
 * position. The open data built here always has pushToNavigationHistory set to false, so replaying
 * a move does not record it again. The history is emptied whenever the loaded project changes.
 */
using System.Linq;
using ralveto;
using Split;
using Split.SheetViewer;
using UnityEngine;

public class SheetsNavigationHistoryLogic
{
    private readonly SheetsNavigationHistoryStorage historyStorage = new SheetsNavigationHistoryStorage();

    public SheetsNavigationHistoryLogic()
    {
        LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;
    }

    private void HandleLoadedProjectChanged(Project _, Project newProject)
    {
        // Stored UUIDs belong to the previous project, so the whole history is dropped.
        historyStorage.Clear();
    }

    public SheetOpenData NavigateInFullView(bool forward)
    {
        var currentFocusCommand = CurrentSheetGlobalContext.Instance.GetCurrentFocusCommand();
        var state = Navigate(forward, currentFocusCommand);
        if (state == null)
        {
            return null;
        }

        // History keeps only the sheet UUID and focus, so the sheet reopens in the last full-view
        // mode rather than the mode it was visited in.
        return new SheetOpenData(state.Value.SheetUUID, SheetFullscreenLogic.lastModeType)
        {
            focusCommand = state.Value.FocusCommand,
            pushToNavigationHistory = false
        };
    }

    public SheetViewerOpenData NavigateInComponent(bool forward, Split.SheetViewer.IMode currentMode)
    {
        var currentOpenData = currentMode.GetCurrentOpenData();
        var state = Navigate(forward, currentOpenData?.focusCommand);
        if (state == null)
        {
            return null;
        }
        
        var openData = new SheetViewerOpenData(state.Value.SheetUUID)
        {
            focusCommand = state.Value.FocusCommand,
            pushToNavigationHistory = false
        };

        // In split mode the last synced position is carried over and the viewport is left unset;
        // this reads the current open data without a null check, so split mode must supply it.
        if (currentMode is SplitMode)
        {
            openData.splitOpenData = new SplitMode.OpenData
            {
                viewPort = null,
                lastSyncedPos = currentOpenData.splitOpenData.Value.lastSyncedPos
            };
        }

        return openData;
    }

    private SheetsNavigationHistoryStorage.State? Navigate(bool forward, AnySheetPresenter.FocusCommand currentFocusCommand)
    {
        // The pooled sheet list lives until the method returns; validation matches UUIDs against
        // the project's current sheets, so entries for sheets no longer present are removed from
        // storage during the move.
        using var _ = SheetsHelper.GetSheetsPooled(out var sheets);
        bool ValidationByUUID(string uuid) => sheets.Any(s => s.UUID == uuid);

        return forward
            ? historyStorage.GoForward(ValidationByUUID, currentFocusCommand)
            : historyStorage.GoBack(ValidationByUUID, currentFocusCommand);
    }

    /// <summary>
    /// A name stays null when there is no project, no neighbour entry, or no sheet with that UUID;
    /// the peeks do not skip invalid entries the way a move does.
    /// </summary>
    public void GetHistorySheetInfo(out string backSheetName, out string forwardSheetName)
    {
        backSheetName = null;
        forwardSheetName = null;
        if (LoadedProject.Instance == null)
            return;
        {
            string uuid = GetPreviousSheetUuid();
            if (uuid != null)
            {
                var sheetDoc = LoadedProject.Instance.GetSheet(uuid, null);
                if (sheetDoc != null)
                    backSheetName = sheetDoc.Name();
            }
        }

        {
            string uuid = GetNextSheetUuid();
            if (uuid != null)
            {
                var sheetDoc = LoadedProject.Instance.GetSheet(uuid, null);
                if (sheetDoc != null)
                    forwardSheetName = sheetDoc.Name();
            }
        }
    }

    public void PushToHistory(string sheetUuid, AnySheetPresenter.FocusCommand focusCommand)
    {
        historyStorage.Push(sheetUuid, focusCommand);
    }

    public void UpdateLastUsedFocusCommand(AnySheetPresenter.FocusCommand focusCommand)
    {
        historyStorage.UpdateLastUsedFocusCommand(focusCommand);
    }

    public void ProcessSheetOpenedInFullView(SheetOpenData openData)
    {
        // Opens made by history navigation carry false here, so they do not create new entries.
        if (openData.pushToNavigationHistory)
        {
            PushToHistory(openData.sheetUUID, openData.focusCommand);
        }
    }

    public void ProcessSheetOpenedInComponent(SheetViewerOpenData openData)
    {
        if (openData.pushToNavigationHistory)
        {
            PushToHistory(openData.sheetUUID, openData.focusCommand);
        }
    }

    public string GetPreviousSheetUuid()
    {
        var state = historyStorage.PeekBack();
        return state?.SheetUUID;
    }

    private string GetNextSheetUuid()
    {
        var state = historyStorage.PeekForward();
        return state?.SheetUUID;
    }
}
