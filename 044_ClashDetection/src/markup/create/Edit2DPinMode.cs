/*
 * Edits one 2D pin on the sheet layer. The constructor switches to the sheet layer, selects the
 * position toolbar button, shows the pin's selection and handles, and opens its inspector. A
 * primary drag either draws a selection rectangle, when the selection gesture accepts the start,
 * or moves the pin through a drag component that records history. A finished selection rectangle,
 * a Control-click on another markup, or a paste asks subscribers through OnSelectMarkupsRequested
 * to change the selection; a plain click on another markup is reported through OnClicked. Close
 * drops most event subscribers, cancels any drag, hides the pin's selection state and closes the
 * inspector.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using static CursorManager;

namespace markup.create
{
	public class Edit2DPinMode : IMarkupMode
    {
        private IContext context;
        private IPinMarkup pin;
        private DragComponentWithHistory<IContext> dragComponent;
        private HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup> hoverCursorComponent;
        private HoverBuffer hoverBuffer;
        private SelectionAreaGesture selectionAreaGesture;
        private bool overrideModesClick;
        /// <summary>
        /// Filled by selectionAreaGesture during a rectangle drag and copied out in FinishDrag.
        /// </summary>
        private SelectedMarkupsContainer selectedMarkups = new SelectedMarkupsContainer();

        public event Action<IEditableMarkup> OnClicked;
        public event Action<IEnumerable<IEditableMarkup>> OnSelectMarkupsRequested;
        public event Action OnInspectorClose;
        public event Action<IEditableMarkup> OnTextMarkupDoubleClicked;

        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.TRUE_PROP;
        public bool IsAttachmentOrPhotoTakeAvaliable => true;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => true;
        public bool IsAllowsPinChange => true;
        public bool IsAllowsOtherSheetMarkups => true;
        public bool IsAllowsHalftone => true;

        public Edit2DPinMode(IContext context, IPinMarkup pin)
        {
            this.pin = pin;
            this.context = context;

            // Unlike a plain drag component, this one records history for the pin move.
            dragComponent = new DragComponentWithHistory<IContext>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup>(context, context.clickStrategy, false);
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);

            context.toolbar.SelectToggleBtn(context.toolbar.setPositionMode);

            context.RefreshCurrentLayer(context.sheetLayer);

            pin.ShowSelection = true;
            pin.ToggleHandlesVisible(true);
            // The inspector's close button calls HandeInspectorCloseClick, which raises
            // OnInspectorClose.
            pin.CallInspector(context, false, new InspectorOpenData() { HandleCloseClick = HandeInspectorCloseClick });

            selectionAreaGesture = new SelectionAreaGesture(selectedMarkups, context);
        }

        public void Activate() { }

        public void Close()
        {
            // These three events are cleared so subscribers stop hearing from the mode after it
            // closes.
            OnClicked = null;
            OnInspectorClose = null;
            OnTextMarkupDoubleClicked = null;

            CursorManager.SetCursor(CURSOR.none);
            hoverCursorComponent.Close();
            // Cancels any drag still in progress before the handles are hidden.
            dragComponent.FinishDrag(true);
            pin.ToggleHandlesVisible(false);
            pin.ShowSelection = false;
            context.CloseInspector(); // кейс ескейпа, если инспектор был открыт, он должен закрыться.
        }

        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            CURSOR cur = hoverCursorComponent.GetCursor(pin, mouse);
            CursorManager.SetCursor(cur);
            return cur != CURSOR.none;
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Removing the pin through history is not handled in this mode; only an error is
            // logged, and other markups are ignored.
            if (shape == pin)
                Debug.LogError("not supported");
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        private void HandeInspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        public bool Click(Vector2 mouse)
        {
            // A click on the pin itself changes nothing but is still reported as handled.
            IEditableMarkup markupUnderMouse = MarkupHelper.GetMarkupUnderMouse(context, mouse);
            if (markupUnderMouse != pin)
            {
                if (InputHelper.IsAnyControlPressed)
                {
                    // With Control held the request lists the pin first, then the clicked markup,
                    // so both end up selected.
                    UnityEngine.Pool.CollectionPool<List<IEditableMarkup>, IEditableMarkup>.Get(out var markups);
                    markups.Add(pin);
                    markups.Add(markupUnderMouse);

                    OnSelectMarkupsRequested?.Invoke(markups);
                }
                else
                    OnClicked?.Invoke(markupUnderMouse);
            }

            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            IEditableMarkup textMarkup = MarkupHelper.GetTextMarkupUnderMouseFirstSelected(context, pin, mouse);
            // Fires only when a text markup was found and someone has subscribed.
            if (textMarkup != null && OnTextMarkupDoubleClicked != null)
            {
                OnTextMarkupDoubleClicked(textMarkup);
            }

            return true;
        }
        public bool Press(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        public bool Hover(Vector2 mouse)
        {
            // While Control is held the draw cursor is shown and the hover buffer is bypassed,
            // hinting that a click or drag adds to the selection.
            if (InputHelper.IsAnyControlPressed)
            {
                CursorManager.SetCursor(CURSOR.draw);
                return true;
            }
            return hoverBuffer.Hover(mouse);
        }

        public bool DragStart(Vector2 fromMouse, Vector2 delta)
        {
            // The selection rectangle takes precedence; the pin is dragged only when the gesture
            // declines the start.
            if (selectionAreaGesture.DragStart(fromMouse))
                return true;

            return dragComponent.DragStart(pin, fromMouse, delta);
        }


        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // Enabled, set by the accepted DragStart, keeps each step of the same drag on the same
            // path.
            if (selectionAreaGesture.Enabled)
                selectionAreaGesture.Drag(mouseFrom);
            else
                dragComponent.Drag(pin, mouseFrom, delta);
        }

        public void FinishDrag(bool canceled)
        {
            // DragFinish returns true when a selection rectangle ended; otherwise the pin drag is
            // finished or canceled.
            if (selectionAreaGesture.DragFinish())
            {
                // The pooled list goes back to the pool when the using block ends, so subscribers
                // must copy it rather than keep it.
                using (UnityEngine.Pool.CollectionPool<List<IEditableMarkup>, IEditableMarkup>.Get(out var markups))
                {
                    markups.AddRange(selectedMarkups.Markups);
                    OnSelectMarkupsRequested?.Invoke(markups);
                }
            }
            else
                dragComponent.FinishDrag(canceled);
        }

        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        bool IGestureHandler2.PressPrimary(Vector2 mouse)
        {
            return Press(mouse);
        }

        void IGestureHandler2.PressUpPrimary()
        {
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            return Wheel(center, value);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) { return false; }
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishPan() { }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return false; }
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }

        public void Tick()
        {
        }

        public void HandlePhotoMode(bool v)
        {
        }

        public bool OverrideDeafultModeClicked() => overrideModesClick;
        public bool OverrideArrowModeClicked() => overrideModesClick;
        public bool OverrideFinishAllClicked() => overrideModesClick;
        public bool OverrideCancelAllClicked() => overrideModesClick;
        /// <summary>
        /// Unlike the other overrides this always returns true, so the pin mode button is handled
        /// here while a pin is being edited.
        /// </summary>
        public bool OverridePinModeClicked() => true;
        public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info) => overrideModesClick;
        public bool OverrideTakeSceneScreenshotClicked() => overrideModesClick;
        public bool OverrideTextModeClicked() => overrideModesClick;
        public bool OverrideLineModeClicked() => overrideModesClick;
        public bool OverrideCalloutModeClicked() => overrideModesClick;
        public bool OverrideRectModeClicked() => overrideModesClick;
        public bool OverridePenModeClicked() => overrideModesClick;
        public bool OverridePolygonModeClicked() => overrideModesClick;
        public bool OverridePolylineModeClicked() => overrideModesClick;
        public bool OverrideCropModeClicked() => overrideModesClick;
        public bool OverrideEllipseModeClicked() => overrideModesClick;

        /// <summary>
        /// Iterator that yields only the pin, so it always reports exactly one selected markup.
        /// </summary>
        public IEnumerable<IEditableMarkup> GetSelectedMarkups()
        {
            yield return pin;
        }

        public List<IEditableMarkup> PasteMarkups()
        {
            var pastedMarkups = CopyPasteMarkups.PasteMarkups(context.GetMarkupPasteData());
            // The pasted markups are requested as the new selection, and the same list is returned
            // to the caller.
            OnSelectMarkupsRequested?.Invoke(pastedMarkups);
            return pastedMarkups;
        }

        public bool IgnoresProgressScreenStateChange() => false;
    }
}
