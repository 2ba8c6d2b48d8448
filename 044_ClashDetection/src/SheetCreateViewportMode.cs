/*
 * Runs the sheet sub-mode for drawing 3D viewports on the sheet through the view's viewport
 * manager, which also supplies the gesture handlers. Every manager outcome calls OnCancel, which
 * the owner uses to leave the mode. Done then loads the 3D scene if needed and places the sheet in
 * 3D using the port UV rect and the sheet size. Removing all ports clears the sheet's 3D
 * viewports, saves the sheet and refreshes the viewport shields.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;

public class SheetCreateViewportMode : SheetModeBase
{
    public override bool CanCreateIssueFromThisMode => true;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;
    public Action OnCancel;
    ISheetView sheetView;

    public SheetCreateViewportMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView) : base(shared)
    {
        // A null view returns before entering viewport mode, so nothing is subscribed.
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }
        this.sheetView = sheetView;
        isGesturesActive.Value = true;
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;
        view.EnterCreateViewPortMode(sheetView, sheetDocument, CreateSheetPortManager_OnDone, CreateSheetPortManager_OnCancel, CreateSheetPortManager_OnRemoveAllPorts, shared.CustomVectorDocumentViewportUIRect);
        Subscribe();
    }

    public override List<IGestureHandler2> GetGestureHandlers() => view.createSheetPortManager.GetGestureHandlers();

    public override void Exit()
    {
        Unsubscribe();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        view.CloseCreateViewPortMode();
    }

    private void CreateSheetPortManager_OnDone(Rect portsUV, Vector2 sheetSize)
    {
        // The mode is left before loading starts; placement runs only when the load reports
        // Loaded, and other states do nothing.
        OnCancel?.Invoke(); //LEAVE MODE
        Scene3DHelper.LoadTheSceneIfNotLoaded((state) =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
                aux.LSingleton<section.SectionCutManager>.Instance.PlaceThisSheetIn3D(new section.SheetEditInput(sheetDocument, sheetSize, portsUV));
        });
    }

    private void CreateSheetPortManager_OnCancel() => OnCancel?.Invoke(); //LEAVE MODE

    private void CreateSheetPortManager_OnRemoveAllPorts()
    {
        OnCancel?.Invoke(); //LEAVE MODE
        // Saving and the shield refresh run only when the sheet has a viewport list.
        if (sheetDocument?.sheet?.viewPorts != null)
        {
            DropSheetMetaData(sheetDocument);
            view.RefreshViewportShields(sheetDocument, sheetView);
        }
    }

    private static void DropSheetMetaData(ralveto.Project.Sheet sheetDocument)
    {
        // Clears the 3D viewport data on the sheet body before it is saved.
        SheetsHelper.Nullify3dViewports(sheetDocument.sheet);
        // Saved as a viewport change, so the sheet's cached tiles are dropped.
        sheetDocument.UpdateSSheet(sheetDocument.sheet, ralveto.Project.SheetBodyChange.ChangeType.Viewport);
    }

    /// <summary>
    /// The image rect goes straight to the viewport manager.
    /// </summary>
    public override void SetImageRect(Rect rect) => view.createSheetPortManager.SetImageRect(rect);
}
