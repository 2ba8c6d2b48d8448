/*
 * Runs the input mode for placing a stamp on a sheet: while it is active, it shows existing stamp
 * markups, a bubble that follows the mouse, and cancel and zoom controls. The constructor clears
 * and shows the markup drawer, makes the UI visible, subscribes to the buttons, per-frame UI
 * updates and viewport size changes, and draws the markups. Close undoes each of these and is
 * needed to remove the listeners. Clicks are reported through OnClick. Cancelling by button, by
 * Escape, or by releasing Ctrl when finishWhenCtrlUp is set is reported through OnCancel with
 * selectOnCancel.
 */
using UnityEngine;
using UnityEngine.Events;
using vim;
using System.Collections.Generic;
using System;
using markup;
using iGUI;
using Localization;
using input2;
using aux;
using Vector2 = UnityEngine.Vector2;

public class CreatingStampMode : EmptyGestureHandler2, IStampMode2D
{
    /// <summary>
    /// The stamp to place. It is replaced when a drag from the list starts.
    /// </summary>
    public  IStampDataForCreation   stamp       { get; set; }
    public  StampType               addToRecent;

    private markup.StampsMarkupShapeDrawer5     markupsManager;

    private ISheetStampCreateUI                 ui;
    private ISheetView                          sheetView;

    private SheetFullscreenLogic.SharedData     shared;
    /// <summary>
    /// When true, Ui_Update raises OnCancel on every update in which neither Control key is held.
    /// </summary>
    private bool                                finishWhenCtrlUp;
    /// <summary>
    /// Set by the first click. After that, a bubble that was not dragged from the list stops
    /// following the mouse.
    /// </summary>
    private bool                                clickWasMade;
    private bool                                isDraggedFromList;
    private MarkerComponent                     selectOnCancel;
    private readonly  ui6.Stamp2dBubble         stampBubble;
    private readonly  MouseOverStampsUiHandler  mouseOverStampsUi;
    private List<TriggerData>                   triggers;

    /// <summary>
    /// Both events start with empty handlers, so they can be raised without a null check.
    /// </summary>
    public event Action<MarkerComponent> OnCancel = (a) => { };
    public event Action OnClick = () => { };

    private ralveto.Project.Sheet sheetDocument { get { return shared.SheetDoc; } }
    private SheetFullViewScreen view { get { return shared.view; } }

    public CreatingStampMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetview, ISheetStampCreateUI ui,
        IStampDataForCreation stamp, StampType addToRecent, bool finishWhenCtrlUp, MarkerComponent selectOnCancel, ui6.Stamp2dBubble bubble,
        MouseOverStampsUiHandler mouseOverStampsUi)
    {
        this.shared = shared;
        this.ui = ui;
        sheetView = sheetview;

        this.markupsManager = ui.markupsManager;
        this.stamp = stamp;
        this.addToRecent = addToRecent;
        this.finishWhenCtrlUp = finishWhenCtrlUp;
        this.selectOnCancel = selectOnCancel;
        markupsManager.Clear();
        markupsManager.Visible = true;

        ui.ToggleVisible(true);
        SubscribeOnEnter();
        RefreshMarkups();
        InitHotkeys();

        stampBubble = bubble;
        this.mouseOverStampsUi = mouseOverStampsUi;
        clickWasMade = false;
        isDraggedFromList = false;
    }

    public void Close()
    {
        markupsManager.Clear();
        markupsManager.Visible = false;
        Unsubscribe();
        this.ui.ToggleVisible(false);
    }

    public bool IsListVisible { get { return true; } }
    public bool IsFiltersVisible { get { return false; } }
    public bool IsHalftoneAllowed { get { return true; } }
    public bool IsOfflineCanBeVisible { get { return false; } }

    public void StartDragFromList(IStampDataForCreation stamp)
    {
        isDraggedFromList = true;
        this.stamp = stamp;
    }

    private void SubscribeOnEnter()
    {
        this.ui.cancel.onClick.AddListener(CloseClick);
        this.ui.zoomIn.onClick.AddListener(ZoomInClick);
        this.ui.zoomOut.onClick.AddListener(ZoomOutClick);
        this.ui.zoomFit.onClick.AddListener(ZoomFitClick);
        this.ui.Update += Ui_Update;

        this.shared.vectorDocumentViewportUiSizeProp.OnChanged += HandleViewportChanged;
    }

    private void Unsubscribe()
    {
        this.ui.cancel.onClick.RemoveListener(CloseClick);
        this.ui.zoomIn.onClick.RemoveListener(ZoomInClick);
        this.ui.zoomOut.onClick.RemoveListener(ZoomOutClick);
        this.ui.zoomFit.onClick.RemoveListener(ZoomFitClick);
        this.ui.Update -= Ui_Update;

        this.shared.vectorDocumentViewportUiSizeProp.OnChanged -= HandleViewportChanged;
    }

    private void HandleViewportChanged(Vector2 viewportUiSize)
    {
        RefreshMarkups();
    }

    private void Ui_Update()
    {
        UpdateBubblePos();
        
        // Checked on each UI update after the bubble has been moved.
        if (finishWhenCtrlUp
            && UnityEngine.Input.GetKey(KeyCode.LeftControl) == false
            && UnityEngine.Input.GetKey(KeyCode.RightControl) == false)
        {
            OnCancel(selectOnCancel);
        }
    }

    private void UpdateBubblePos()
    {
        Vector2 mousePos = UnityHelpersShared.UiMousePosition;
        bool isMouseOverUi = mouseOverStampsUi.IsMouseOverAnyUi(mousePos);

        // When dragged from the list, the bubble follows the mouse and hides only over UI.
        // Otherwise it follows until the first click and is also hidden while the tablet setting
        // is on. After a click, its position and visibility are left unchanged.
        if (isDraggedFromList)
        {
            stampBubble.SetVisible(!isMouseOverUi);
            stampBubble.SetPosition(mousePos);
        }
        else
        {
            if (!clickWasMade)
            {
                stampBubble.SetVisible(!isMouseOverUi && !HelperV5.UseTabletSetting);
                stampBubble.SetPosition(mousePos);
            }
        }
    }

    private void CloseClick()
    {
        OnCancel(selectOnCancel);
    }

    private void ZoomInClick()
    {
        view.ZoomIn();
    }

    private void ZoomOutClick()
    {
        view.ZoomOut();
    }

    private void ZoomFitClick()
    {
        view.Fit();
    }

    public void SetImageRect(Rect rect)
    {
        markupsManager.SetImageRect(rect);
    }

    /// <summary>
    /// Collects only the stamp markups on the sheet and unpacks them with the sheet extents as
    /// raster-to-vector factors. They are then passed to the drawer together with the document
    /// rect. If there is no sheet or no view, the drawer is cleared instead. Runs at construction
    /// and on every viewport size change.
    /// </summary>
    private void RefreshMarkups()
    {
        if (sheetDocument != null && sheetView != null)
        {
            Rect vectorDocumentViewportUiSize = sheetView.GetDocumentRect();

            List<IssueAndMarkupsPack> packed = SheetsHelper.GetMarkupsOnSheet(sheetDocument, null, StampsHelperShared.GetIsStampPredicate());
            Vector2 rasterToVectorScaleFactors = sheetView.SheetExtents;
            List<IssueAndMarkups> unpackedMarkups = packed.ConvertAll((pack) => pack.Unpack(rasterToVectorScaleFactors));

            this.markupsManager.Show(unpackedMarkups, sheetView.GetVectorTexureView(), vectorDocumentViewportUiSize, rasterToVectorScaleFactors.x, shared.CustomVectorDocumentViewportUIRect);
        }
        else
        {
            markupsManager.Clear();
        }
    }

    /// <summary>
    /// Records that a click happened so the bubble stops following, then returns true to report the
    /// click as handled.
    /// </summary>
    public override bool Click(Vector2 mouse)
    {
        clickWasMade = true;
        OnClick();

        return true;
    }

    /// <summary>
    /// Hides the bubble for the drag, then leaves the gesture to the base handler.
    /// </summary>
    public override bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        stampBubble.SetVisible(false);
        return base.DragStart(mouseFrom, delta);
    }

    /// <summary>
    /// This mode adds nothing to the input log.
    /// </summary>
    public void Fill(input2.Input2Log log) {}

    /// <summary>
    /// Escape with default options runs the same cancel as the cancel button.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>
        {
            new TriggerData("Cancel creating mode", CloseClick, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.Default))
        };
    }

    /// <summary>
    /// Consumes all remaining input after matching the Escape trigger.
    /// </summary>
    public void Consume(input2.IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }
}
