/*
 * Runs the gesture handling for a markup editing state in which the markups held in a shared
 * SelectedMarkupsContainer can be clicked, dragged and inspected. The constructor selects the
 * given markup and subscribes RefreshInspector to selection changes, so the inspector always
 * follows the selection: a dummy inspector when nothing is selected, the markup's own inspector
 * for one, and a multishape inspector for several. Clicks, double clicks and drags that start
 * outside the selected markup are not handled here but raised as events for the owning mode to act
 * on. Drags move only the first selected markup through a history-recording drag component. Close
 * undoes the constructor's wiring and must be the last call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using issue;
using markup;
using UnityEngine;
using aux;

namespace markup.create
{
    public class RegularMarkupCreationSubMode : IMarkupCreationSubMode
    {
        public event Action<Vector2, IEditableMarkup> OnClickedOn;
        public event Action<IEditableMarkup> OnDoubleClicked;
        public event Action<Vector2, Vector2> OnDragStartOverEmptySpace;
        public event Action OnInspectorClose;


        /// <summary>
        /// Built with the context's selected-markup click strategy; it always receives the first
        /// selected markup, and Close passes true to FinishDrag on it.
        /// </summary>
        private DragComponentWithHistory<IContext> dragComponent;
        private HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup> hoverCursorComponent;

        /// <summary>
        /// Press and Hover both go through this buffer, which calls UpdateHoveringCursor.
        /// </summary>
        private HoverBuffer hoverBuffer;
        private IContext context;
        private SelectedMarkupsContainer selectedMarkups;
        /// <summary>
        /// Factory called anew each time the selection is empty; only the markup it returns is
        /// used, to open the dummy inspector.
        /// </summary>
        private readonly Func<IEditableMarkup> ConstuctorDummy;



        public RegularMarkupCreationSubMode(IContext context, IEditableMarkup toSelect, Func<IEditableMarkup> ConstuctorDummy, 
            SelectedMarkupsContainer selectedMarkups)
        {
            this.context = context;
            this.ConstuctorDummy = ConstuctorDummy;
            this.selectedMarkups = selectedMarkups;

            dragComponent = new DragComponentWithHistory<IContext>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IManagerEditMode<IEditableMarkup>, IEditableMarkup>(context, context.clickStrategy, false);
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);


            // SetSelected runs before RefreshInspector is subscribed, so its change events reach
            // no inspector; the explicit RefreshInspector call below does the first opening. A
            // null toSelect is ignored by the container, which leaves the selection empty and
            // opens the dummy inspector.
            selectedMarkups.SetSelected(toSelect);


            selectedMarkups.OnSelectionChanged += RefreshInspector;
            RefreshInspector();
        }

        public void Close()
        {
            // Listeners are dropped first, so nothing raised during teardown reaches the owner.
            OnClickedOn = null;
            OnInspectorClose = null;
            OnDoubleClicked = null;
            OnDragStartOverEmptySpace = null;

            dragComponent.FinishDrag(true);
            hoverCursorComponent.Close();
            // Unsubscribing before Clear matters: Clear raises OnSelectionChanged, and with
            // RefreshInspector still attached the empty selection would reopen the dummy inspector
            // right before CloseInspector.
            selectedMarkups.OnSelectionChanged -= RefreshInspector;
            selectedMarkups.Clear(true);
            context.CloseInspector();
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            IEditableMarkup shape = MarkupHelper.GetMarkupUnderMouse<IContext>(context, mouse);
            // Clicking the single markup that is already selected is consumed silently, keeping
            // the selection. Any other result, including null when nothing is under the mouse, is
            // passed to OnClickedOn.
            if (selectedMarkups.Markups.Count == 1 && selectedMarkups.Markups[0] == shape) { return true; }
            OnClickedOn?.Invoke(mouse, shape);
            return true;
        }


        public IEditableMarkup GetSelectedMarkup()
        {
            // With several markups selected, only the first one is returned; drag, double click
            // and hover all work on it alone.
            if (selectedMarkups.Markups.Count <= 0)
                return null;
            return selectedMarkups.Markups[0];
        }


        public List<IEditableMarkup> PasteMarkups()
        {
            // The pasted markups replace the selection; Clear and AddToSelected each raise a
            // change, so the inspector is refreshed twice and ends on the single or multishape
            // inspector.
            List<IEditableMarkup> newMarkups = CopyPasteMarkups.PasteMarkups(context.GetMarkupPasteData());
            selectedMarkups.Clear(true);
            selectedMarkups.AddToSelected(newMarkups);
            return newMarkups;
        }

        

        public void UnselectMarkup()
        {
            selectedMarkups.Clear(true);
        }

        void ShowDummyInspector()
        {
            // Opened with true and no delete handler, so the dummy inspector offers only a close
            // action, which raises OnInspectorClose.
            ConstuctorDummy().CallInspector(context, true, new InspectorOpenData
            {
                HandleCloseClick = HandeDummyIspectorCloseClick,
                HandleDeleteClick = null
            });
        }

        void HandeDummyIspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }

        void HandeInspectorCloseClick()
        {
            
            OnInspectorClose?.Invoke();
        }


        public bool DoubleClick(Vector2 mouse)
        {
            // The lookup is given the first selected markup along with the mouse position; its
            // result, which may be null, is forwarded unchanged.
            IEditableMarkup shape = MarkupHelper.GetTextMarkupUnderMouseFirstSelected<IContext>(context, GetSelectedMarkup(), mouse);
            OnDoubleClicked?.Invoke(shape);
            return true;
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            IEditableMarkup markupToMove = GetSelectedMarkup();
            // The drag component is asked only when a markup is selected; if there is none or it
            // declines, the drag is reported as starting over empty space. Either way the gesture
            // is consumed.
            if (markupToMove == null || !dragComponent.DragStart(markupToMove, mouseFrom, delta))
            {
                OnDragStartOverEmptySpace?.Invoke(mouseFrom, delta);
            }
            return true;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {

            // The selection is read again on each step, so a selection that empties during a drag
            // stops the moving.
            if (GetSelectedMarkup() != null)
                dragComponent.Drag(GetSelectedMarkup(), mouseFrom, delta);
        }

        public void FinishDrag(bool canceled)
        {
            dragComponent.FinishDrag(canceled);
        }

        public bool Press(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        public bool Hover(Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            var cursor = hoverCursorComponent.GetCursor(GetSelectedMarkup(), mouse);
            // Any specific cursor from the hover component is shown as is; the default cursor is
            // replaced by the pointing hand.
            if (cursor != CursorManager.CURSOR.CURSOR_DEFAULT)
                CursorManager.SetCursor(cursor);
            else
                CursorManager.SetCursor(CursorManager.CURSOR.CURSOR_POINT_HAND);
            return true;
        }
        
        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Only the first selected markup is taken out of the selection; a deleted markup that
            // is selected but not first stays selected.
            if (GetSelectedMarkup() == shape)
            {
                selectedMarkups.RemoveFromSelected(shape);
            }
        }
        public void Tick()
        {
            
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        void RefreshInspector()
        {
            // The inspector is always closed first; while a 2D pin is among the selection, nothing
            // is reopened.
            context.CloseInspector();
            if (selectedMarkups.IsPin2DSelected)
            {
                return;
            }

            if (selectedMarkups.Markups.Count == 0)
            {
                ShowDummyInspector();
            }
            else
            {
                if (selectedMarkups.Markups.Count == 1)
                {
                    var inspectorData = new InspectorOpenData { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick };
                    selectedMarkups.Markups[0].CallInspector(context, false, inspectorData);
                }
                else
                {
                    var inspectorData = new InspectorOpenData { HandleCloseClick = HandeInspectorCloseClick, HandleDeleteClick = HandleInspectorDeleteClick };
                    context.HandleShowMultishapeInspector(selectedMarkups.Markups, inspectorData);
                }
            }
        }

        void HandleInspectorDeleteClick()
        {
            // Any running drag is committed before deleting. The selection is copied because Clear
            // empties the live list, and it is cleared before the history entry and removals so
            // the inspector no longer shows the removed markups.
            FinishDrag(false);
            var markups = selectedMarkups.Markups.ToList();
            if (markups.Count > 0)
            {
                selectedMarkups.Clear(true);
                MarkupHelper.SaveDeletingMarkupsHistory(context, markups);
                foreach (var markup in markups)
                {
                    context.RemoveMarkup(markup);
                }
            }
        }
    }
}
