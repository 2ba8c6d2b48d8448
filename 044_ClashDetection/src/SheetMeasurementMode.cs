/*
 * Runs the sheet measurement sub-mode. It shows the view's measurement tool over the sheet, with
 * the overlay viewports converted to UV rects. Gestures, the image rect, input consumption and log
 * filling are forwarded to the tool. When the tool saves the sheet, the change is stored as
 * metadata and a one-shot flag is set; IsOverridingChangeBehaviour returns that flag and clears
 * it. Creating an issue from rulers passes through the sheet helper's confirmation step, and Exit
 * restores the toolbar and halftone state and closes the tool.
 */
using aux;
using Chat;
using issue;
using markup;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SheetMeasurementMode : SheetModeBase
{
    /// <summary>
    /// One-shot flag set by a save request and cleared by the first IsOverridingChangeBehaviour
    /// call.
    /// </summary>
    bool overrideNextChangeBehaviour = false;

    public override List<IGestureHandler2> GetGestureHandlers() => view.sheetMeasurement.GetGestureHandlers();
    public override bool CanCreateIssueFromThisMode => true;
    public Action OnCancel;
    public Action<List<markup.IRawData>> OnCreateIssue;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    public SheetMeasurementMode(SheetFullscreenLogic.SharedData shared, ISheetView currentSheetView) : base(shared)
    {
        // A null view returns before the tool is shown or any subscription is made.
        if (currentSheetView == null)
        {
            Debug.LogError("unsupported currentSheetView == null");
            return;
        }

        isGesturesActive.Value = true;
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        // Each overlay viewport of the sheet is turned into its UV rect on the sheet.
        var viewPorts = sheetDocument.GetOverlayViewports().Select(vp => SheetsHelper.GetPortRectUV(sheetDocument.sheet, vp)).ToList();

        var pixelSheetSize = currentSheetView.SheetExtents;
        view.sheetMeasurement.Show(sheetDocument, viewPorts, pixelSheetSize, currentSheetView.WidthInPoints, currentSheetView.GetDocumentRect(), currentSheetView, Measurement_CancelHandler, Measuremenet_AddIssueHandler, shared.CustomVectorDocumentViewportUIRect);
        // Halftone stays allowed for the whole measurement session and is turned off again in
        // Exit.
        isHalftoneAllowed.Value = true;
        Subscribe();
    }

    /// <summary>
    /// Read-and-clear: after one save request the first call returns true and every later call
    /// returns false until the next save.
    /// </summary>
    public override bool IsOverridingChangeBehaviour()
    {
        var saved = overrideNextChangeBehaviour;
        overrideNextChangeBehaviour = false;
        return saved;
    }

    public override void Exit()
    {
        Unsubscribe();

        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        isHalftoneAllowed.Value = false;
        view.sheetMeasurement.Close();
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        view.sheetMeasurement.OnSaveCurrentSheetRequested += MeasurementManager_OnSaveCurrentSheetRequested;
    }
    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        view.sheetMeasurement.OnSaveCurrentSheetRequested -= MeasurementManager_OnSaveCurrentSheetRequested;

    }
    private void MeasurementManager_OnSaveCurrentSheetRequested(vim.SSheet sheet)
    {
        // The flag is already set when UpdateSSheet runs, so any change check made during that
        // update sees it.
        overrideNextChangeBehaviour = true;
        sheetDocument.UpdateSSheet(sheet, ralveto.Project.SheetBodyChange.ChangeType.Meta);
    }
    private void Measurement_CancelHandler()
    {
        OnCancel?.Invoke();
    }

    private void Measuremenet_AddIssueHandler(List<IRawData> rulers)
    {
        // The rulers reach OnCreateIssue only through the helper's callback.
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(shared.SheetDoc, () => {
            OnCreateIssue?.Invoke(rulers);
        });
    }

    public override void SetImageRect(Rect rect) => view.sheetMeasurement.SetImageRect(rect);

    /// <summary>
    /// The base class consumes the input first, then the measurement tool sees the same data.
    /// </summary>
    public override void Consume(input2.IReusableData inputData)
    {
        base.Consume(inputData);
        view.sheetMeasurement.Consume(inputData);
    }

    public override void Fill(input2.Input2Log log)
    {
        base.Fill(log);
        view.sheetMeasurement.Fill(log);
    }
}
