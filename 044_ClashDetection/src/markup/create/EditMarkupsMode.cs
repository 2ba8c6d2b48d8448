/*
 * Provides the default mode for editing existing markups on the current layer: selecting,
 * Ctrl-toggling, dragging and deleting them. Clicks update a SelectedMarkupsContainer, whose
 * change event closes and reopens the inspector and shows or hides a four-line frame around a
 * multi-selection. A drag is offered first to the rubber-band SelectionAreaGesture and otherwise
 * moves the selected markups through a history-recording drag component. Tick recomputes the
 * selection bounds each frame and moves the frame only when the drawn bounds change. Clicks on 2D
 * pins and double-clicks on text markups are not handled here but raised as events for the owner.
 */
using aux;
using issue;
using markup;
using markup.create;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;

namespace markup.create
{
    public class EditMarkupsMode : IMarkupMode
    {
        /// <summary>
        /// One frame line per side of the selection rectangle; RefreshSelectionLinesPositions
        /// indexes the line list from 0 to 3.
        /// </summary>
        private const int OBJECT_COUNT_THAT_CAN_BE_SELECTED = 4;

        private IContext context;

        private DragComponentWithHistory<IContext> dragComponent;
        private HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup> hoverCursorComponent;
        private HoverBuffer hoverBuffer;
        private SelectedMarkupsContainer selectedMarkups = new SelectedMarkupsContainer();

        /// <summary>
        /// Used for hit-testing in the cursor and drag components, while selectedShapesDrawArea
        /// positions the frame and is the value Tick compares to detect a change.
        /// </summary>
        private Rect selectedShapesArea;
        private Rect selectedShapesDrawArea;
        private List<ISelectionLine> selectionLines = new List<ISelectionLine>(OBJECT_COUNT_THAT_CAN_BE_SELECTED);
        private SelectionAreaGesture selectionAreaGesture;

        /// <summary>
        /// Left at its default of false, so the toolbar's mode buttons act normally while this mode
        /// is active.
        /// </summary>
        private bool overrideModesClick;

        public IGetEventedProperty<bool> IsUndoRedoAvaliable => aux.TypeHelperShared.TRUE_PROP;
        public bool IsAttachmentOrPhotoTakeAvaliable => true;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;
        public bool IsAllowsPinChange => true;
        public bool IsAllowsHalftone => true;

        public event Action<IEditableMarkup> On2DPinClicked;
        public event Action<IEditableMarkup> OnTextMarkupDoubleClicked;

        public EditMarkupsMode(IContext context, IEnumerable<IEditableMarkup> shapesToSelect = null)
        {
            this.context = context;

            dragComponent = new DragComponentWithHistory<IContext>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup>((IManagerEditMode<IEditableMarkup>)context, context.clickStrategy, false);
            // Hover and PressPrimary both go through this buffer, which is given
            // UpdateHoveringCursor as its callback.
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);

            context.toolbar.SelectToggleBtn(context.toolbar.deafultMode);
            context.RefreshCurrentLayer(context.markupsLayer);

            // Subscribed before the initial selection is applied, so preselected shapes also get
            // their inspector and frame.
            selectedMarkups.OnSelectionChanged += SelectinChangedHandler;

            if (shapesToSelect != null && shapesToSelect.Any())
            {
                selectedMarkups.Clear();
                selectedMarkups.AddToSelected(shapesToSelect);
            }

            selectionAreaGesture = new SelectionAreaGesture(selectedMarkups, context);
        }

        /// <summary>
        /// Asks the hover component for a cursor over the current selection bounds; if it returns
        /// NORMAL and Ctrl is held, a move cursor is shown instead. Returns true whenever a
        /// non-normal cursor was set.
        /// </summary>
        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            CursorManager.CURSOR cursor = CursorManager.CURSOR.NORMAL;

            cursor = hoverCursorComponent.GetCursor(selectedShapesArea, selectedMarkups.Markups, mouse);

            if (cursor == CursorManager.CURSOR.NORMAL && InputHelper.IsAnyControlPressed)
            {
                cursor = CursorManager.CURSOR.MOVE;
            }

            CursorManager.SetCursor(cursor);

            return cursor != CursorManager.CURSOR.NORMAL;
        }

        public void Activate()
        {
        }

        public void Close()
        {
    		// Dropping the owner's handlers means a closed mode cannot raise pin or text events
    		// again.
    		On2DPinClicked = null;
    		OnTextMarkupDoubleClicked = null;

    		hoverCursorComponent.Close();
            // Any drag still in progress is finished as canceled before the selection is cleared.
            dragComponent.FinishDrag(true);
            selectedMarkups.Clear();
            this.context.CloseInspector();
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // A markup deleted through undo/redo is taken out of the selection so the selection no
            // longer holds it.
            selectedMarkups.RemoveFromSelected(shape);
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<UnityEngine.Vector3>? pos) { }

        /// <summary>
        /// The selection is copied into a pooled list for the history call, and the list goes back
        /// to the pool when the using block ends. Each selected markup is then removed from the
        /// context. The selection is cleared even when nothing was selected.
        /// </summary>
        private void HandleInspectorDeleteClick()
        {
            if (selectedMarkups.Markups.Count > 0)
            {
                using PooledObject<List<IEditableMarkup>> holder = ListPool<IEditableMarkup>.Get(out List<IEditableMarkup> markupsToDelete);
                markupsToDelete.AddRange(selectedMarkups.Markups);

                MarkupHelper.SaveDeletingMarkupsHistory(context, markupsToDelete);

                foreach (var o in selectedMarkups.Markups)
                {
                    context.RemoveMarkup(o);
                }
            }

            selectedMarkups.Clear();
        }

        private void HandeInspectorCloseClick()
        {
            selectedMarkups.Clear();
        }

        /// <summary>
        /// With Ctrl held, the markup under the mouse is toggled in or out of the selection.
        /// Without Ctrl, a 2D pin is not selected but reported through On2DPinClicked, and
        /// otherwise the selection is set to the hit markup, which may be null when nothing is
        /// under the mouse. The click is always reported as consumed.
        /// </summary>
        public bool Click(Vector2 mouse)
        {
            var markup = MarkupHelper.GetMarkupUnderMouse(context, mouse);

            if (InputHelper.IsAnyControlPressed)
            {
                if (selectedMarkups.IsSelected(markup))
                    selectedMarkups.RemoveFromSelected(markup);
                else
                    selectedMarkups.AddToSelected(markup);
            }
            else if (markup != null && MarkupHelper.Is2DPin(markup))
            {
                On2DPinClicked?.Invoke(markup);
            }
            else
                selectedMarkups.SetSelected(markup);

            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            // The helper is given the current selection as well as the mouse position; only a
            // non-null result is passed to OnTextMarkupDoubleClicked.
            var shape = MarkupHelper.GetTextMarkupUnderMouseFirstSelected(context, selectedMarkups.Markups, mouse);
            if (shape != null)
                OnTextMarkupDoubleClicked?.Invoke(shape);

            return true;
        }

        public IEnumerable<IEditableMarkup> GetSelectedMarkups()
        {
            return selectedMarkups.Markups;
        }

        /// <summary>
        /// Builds paste data from the context, creates the pasted markups, and makes them the whole
        /// new selection before returning them.
        /// </summary>
        public List<IEditableMarkup> PasteMarkups()
        {
            var markupPasteData = context.GetMarkupPasteData();

            var markup = CopyPasteMarkups.PasteMarkups(markupPasteData);

            selectedMarkups.Clear();

            selectedMarkups.AddToSelected(markup);

            return markup;
        }

        public bool PressPrimary(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        void IGestureHandler2.PressUpPrimary() { }

        public bool Hover(Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        /// <summary>
        /// The rubber-band gesture gets the first chance. Only if it declines does the drag
        /// component try to move the selected markups, checked against selectedShapesArea. During a
        /// move the frame is hidden with alpha 0, and FinishDrag restores it.
        /// </summary>
        public bool DragStart(Vector2 fromMouse, Vector2 delta)
        {
            var AreaDragStarted = selectionAreaGesture.DragStart(fromMouse);

            if (!AreaDragStarted)
            {
                AreaDragStarted = dragComponent.DragStart(selectedMarkups.Markups, fromMouse, delta, selectedShapesArea);

                if (AreaDragStarted)
                {
                    SetSelectionAlpha(0);
                }
            }

            return AreaDragStarted;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            // While the rubber-band gesture is enabled it receives the drag instead of the
            // markups.
            if (selectionAreaGesture.Enabled)
            {
                selectionAreaGesture.Drag(mouseFrom);
            }
            else
            {
                // When markups are being moved, the offset returned by the border scroll is
                // converted to UI units and added to delta, so the scroll amount becomes part of
                // the movement.
                if (selectedMarkups.Markups.Count > 0)
                {
                    Vector2 overBorderOffset = context.TryScrollOnScreenBorder(mouseFrom);
                    overBorderOffset = overBorderOffset.AdoptScreenToUI();
                    delta += overBorderOffset;
                }

                dragComponent.Drag(selectedMarkups.Markups, mouseFrom, delta, true);
            }
        }

        /// <summary>
        /// Both gestures are finished whichever one ran. The frame is then made visible again and
        /// refreshed, because a move or a rubber-band selection can change it.
        /// </summary>
        public void FinishDrag(bool canceled)
        {
            selectionAreaGesture.DragFinish();
            dragComponent.FinishDrag(canceled);
            SetSelectionAlpha(1);
    		RefreshSelectionView();
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Zoom is treated the same as the wheel, and both return false here, leaving them to other
        /// handlers; subclasses may override either one.
        /// </summary>
        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            return Wheel(center, value);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => false;
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishPan() { }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return false; }
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }

        /// <summary>
        /// Both rects are replaced together, but only a change in the draw area triggers the
        /// update, which keeps frame repositioning off frames where nothing moved.
        /// </summary>
        public void Tick()
        {
            (Rect shapeArea, Rect drawarea) = selectedMarkups.GetBounds();

            if (selectedShapesDrawArea != drawarea)
            {
                selectedShapesArea = shapeArea;
                selectedShapesDrawArea = drawarea;

                RefreshSelectionLinesPositions();
            }
        }

        public void HandlePhotoMode(bool v) { }
        public bool OverrideDeafultModeClicked() => overrideModesClick;
        public bool OverrideArrowModeClicked() => overrideModesClick;
        public bool OverrideFinishAllClicked() => overrideModesClick;
        public bool OverrideCancelAllClicked() => overrideModesClick;
        public bool OverridePinModeClicked() => overrideModesClick;
        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info) => overrideModesClick;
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
        public bool IgnoresProgressScreenStateChange() => false;

        /// <summary>
        /// Any open inspector is closed first. A single markup then opens its own inspector and
        /// several markups open the multi-shape inspector, both with the same close and delete
        /// callbacks. An empty selection, or one containing a 2D pin, opens none.
        /// </summary>
        private void SelectinChangedHandler()
        {
            context.CloseInspector();
            bool Is2DPinSelected = selectedMarkups.IsPin2DSelected;

            if (!Is2DPinSelected && selectedMarkups.Markups.Count == 1)
            {
                var data = new InspectorOpenData { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick };

                selectedMarkups.Markups[0].CallInspector(context, false, data);
            }
            else if (!Is2DPinSelected && selectedMarkups.Markups.Count > 1)
            {
                var data = new InspectorOpenData { HandleCloseClick = HandeInspectorCloseClick,
                                                   HandleDeleteClick = HandleInspectorDeleteClick };

                context.HandleShowMultishapeInspector(selectedMarkups.Markups, data);
            }

            RefreshSelectionView();
        }

        /// <summary>
        /// The frame appears only for two or more markups; a single markup or an empty selection
        /// recycles its lines.
        /// </summary>
        private void RefreshSelectionView()
        {
            if (selectedMarkups.Markups.Count > 1)
            {
                TryToSpawnSelectionLines();
                RefreshSelectionLinesPositions();
            }
            else
            {
                TryToRecycleSelectionLines();
            }
        }

        /// <summary>
        /// Lines are spawned once and reused, and the non-empty check stops repeated calls from
        /// adding more than four.
        /// </summary>
        private void TryToSpawnSelectionLines()
        {
            if (selectionLines.Count > 0)
            {
                return;
            }

            IUIData uiData = context.markupsLayer.GetAuxData();

            for (int i = 0; i < OBJECT_COUNT_THAT_CAN_BE_SELECTED; i++)
            {
                selectionLines.Add(uiData.SpawnLine());
            }
        }

        private void TryToRecycleSelectionLines()
        {
            if (selectionLines.Count == 0)
            {
                return;
            }

            foreach (ISelectionLine line in selectionLines)
            {
                // Alpha is reset before recycling so a line does not keep the 0 alpha set during a
                // drag.
                line.SetAlpha(1);
                line.Recycle();
            }

            selectionLines.Clear();
        }

        private void RefreshSelectionLinesPositions()
        {
            if (selectionLines.Count == 0)
            {
                return;
            }

            Vector2 leftBottom = new Vector2(selectedShapesDrawArea.xMin, selectedShapesDrawArea.yMin);
            Vector2 rightTop = new Vector2(selectedShapesDrawArea.xMax, selectedShapesDrawArea.yMax);

            Vector2 leftTop = new Vector2(leftBottom.x, rightTop.y);
            Vector2 rightBottom = new Vector2(rightTop.x, leftBottom.y);

            selectionLines[0].SetPosition(leftBottom, leftTop);
            selectionLines[1].SetPosition(leftTop, rightTop);
            selectionLines[2].SetPosition(rightTop, rightBottom);
            selectionLines[3].SetPosition(leftBottom, rightBottom);
        }

        private void SetSelectionAlpha(float v)
        {
            if (selectionLines.Count == 0)
            {
                return;
            }

            foreach (ISelectionLine line in selectionLines)
            {
                line.SetAlpha(v);
            }
        }
    }
}
