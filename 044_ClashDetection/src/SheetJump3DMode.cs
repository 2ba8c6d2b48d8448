/*
 * Sheet sub-mode that lets the user pick a point to jump to in 3D. The constructor turns gestures
 * on and forces the super top toolbar hidden. It then converts the sheet's overlay viewports to UV
 * rects and passes them, together with the sheet view's geometry, to view.jumpTo3dManager. The
 * manager's callbacks come back out as OnClick and OnCancel. Exit unsubscribes, releases the
 * toolbar flag and closes the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;

public class SheetJump3DMode : SheetModeBase
{
    public Action OnCancel;
    public Action<SheetsHelper.Transfrom2SceneData> OnClick;
    
    public override bool CanCreateIssueFromThisMode => false;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    public override List<IGestureHandler2> GetGestureHandlers()
    {
        // Gestures go only to the jump manager's handlers, not to the usual sheet handlers.
        return view.jumpTo3dManager.GetGestureHandlers();
    }

    public SheetJump3DMode(SheetFullscreenLogic.SharedData shared, ISheetView currentSheetView) : base(shared)
    {
        // Without a sheet view, the constructor logs an error and returns before showing the
        // manager or subscribing.
        if(currentSheetView == null)
        {
            Debug.LogError("unsupported currentSheetView == null");
            return;
        }

        isGesturesActive.Value = true;
        showUserPosition.Value = true;
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;

        var sheetSize = currentSheetView.SheetExtents;
        var existingViewPorts = sheetDocument.GetOverlayViewports().Select(vp => SheetsHelper.GetPortRectUV(sheetDocument.sheet, vp)).ToList();
        view.jumpTo3dManager.Show(
            JumpTo3D_Handler, 
            JumpTo3D_OnCancel, 
            sheetDocument,
            existingViewPorts, 
            sheetSize, 
            currentSheetView.GetVectorTexureView(), 
            currentSheetView.GetDocumentRect(),
            currentSheetView.WidthInPoints,
            shared.CustomVectorDocumentViewportUIRect);
        Subscribe();
    }

    public override void Exit()
    {
        Unsubscribe();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        view.jumpTo3dManager.Close();
    }

    private void JumpTo3D_OnCancel()
    {
        OnCancel?.Invoke();
    }

    private void JumpTo3D_Handler(SheetsHelper.Transfrom2SceneData data)
    {
        OnClick?.Invoke(data);
    }

    public override void SetImageRect(Rect rect)
    {
        // Image rect changes are passed on to the manager so click mapping follows the displayed
        // image.
        view.jumpTo3dManager.SetImageRect(rect);
    }
}
