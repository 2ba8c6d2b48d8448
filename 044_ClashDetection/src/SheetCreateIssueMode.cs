/*
 * Runs the sheet sub-mode in which the markup editor creates a new issue in 2D positioning mode on
 * the current sheet. The editor's finish and cancel callbacks are relayed to OnDone and OnCancel.
 * While the mode is active, isHalftoneAllowed follows the editor's halftone flag. Exit clears both
 * events, unsubscribes, re-reads the flag and closes the editor.
 */
using aux;
using issue.filter;
using System;
using vim;

public class SheetCreateIssueMode : SheetModeBase
{
    public override bool CanCreateIssueFromThisMode => false;
    public event Action OnCancel;
    public event Action<markup.create.ReturnData> OnDone;

    public struct Input
    {
        public ISheetView sheetView;
        public IZoomButtonsHandler zoomHandler;
        public System.Collections.Generic.List<markup.IRawData> externalMarkups;

        /// <summary>
        /// externalMarkups is optional and is passed to the editor's sheet part as existing
        /// markups.
        /// </summary>
        public Input(ISheetView sheetView, IZoomButtonsHandler zoomHandler, System.Collections.Generic.List<markup.IRawData> externalMarkups = null)
        {
            this.sheetView = sheetView;
            this.zoomHandler = zoomHandler;
            this.externalMarkups = externalMarkups;
        }
    }

    public SheetCreateIssueMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView, Input input) : base(shared)
    {
        // The lambdas read the events when they are invoked, so handlers attached after
        // construction still fire, and clearing the events in Exit silences any later editor
        // callback.
        Action<markup.create.ReturnData> OnMarkupCreated = (returnData) => OnDone?.Invoke(returnData); ;
        Action OnMarkupCanceled = () => OnCancel?.Invoke();

        var data = new markup.create.OpenData(markup.create.OpenData.Mode.eCREATION, OnMarkupCreated, OnMarkupCanceled)
        {
            enterSetPositionMode = true,
            enabledPositioning = markup.create.OpenData.PositionMode.Mode2D,
            CustomVectorDocumentViewportUIRect = shared.CustomVectorDocumentViewportUIRect,
        };

        data.SetSheetPart(sheetView, sheetDocument, sheetView, input.zoomHandler, input.externalMarkups);
        LSingleton<MarkupEditor>.Instance.Open(data);
        // Syncs the flag once before subscribing, so it is correct even if the editor never raises
        // OnChanged.
        RefreshHalftoneAvailability();
        HandleSheetViewportMarginsChanged(false);
        Subscribe();
    }

    public override void Exit()
    {
        // Events are cleared before the editor closes, so any callback it raises afterwards
        // reaches no listener.
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        RefreshHalftoneAvailability();
        LSingleton<MarkupEditor>.Instance.Close();
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged += RefreshHalftoneAvailability;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged -= RefreshHalftoneAvailability;
    }

    void RefreshHalftoneAvailability()
    {
        var availability = LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability(availability);
    }
    void RefreshHalftoneAvailability(bool available) => isHalftoneAllowed.Value = available;
}
