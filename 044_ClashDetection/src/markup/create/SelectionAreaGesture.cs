/*
 * Does rectangle selection of markups on the current layer by dragging with Control held, and with
 * Shift also held adds to the selection instead of replacing it. DragStart decides whether the
 * gesture is taken, each Drag moves the rectangle's end, redraws it and reselects the markups
 * inside, and DragFinish hides it. Both corners are stored after TransformPointToLocal, the space
 * given to SetSelectionArea and GetMarkupsInArea.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

namespace markup.create
{
    public class SelectionAreaGesture
    {
        private SelectedMarkupsContainer selectedMarkups;
        private IContext context;

        private Vector2 startPoint; 
        private Vector2 endPoint;

        public bool Enabled { get; private set; }

        public enum SelectionAreaMode { SetSelection, AddToCurrentSelection }
        SelectionAreaMode mode = SelectionAreaMode.SetSelection;


        public SelectionAreaGesture(SelectedMarkupsContainer selectedMarkups, IContext context)
        {
            this.selectedMarkups = selectedMarkups;
            this.context = context;
        }
        public bool DragStart(Vector2 mousePos)
        {            
            // Without Control, nothing is stored and false is returned, leaving the drag for other
            // handling.
            if(InputHelper.IsAnyControlPressed)
            {
                Enabled = true;
                mode = InputHelper.IsAnyShiftPressed ? SelectionAreaMode.AddToCurrentSelection : SelectionAreaMode.SetSelection;
                startPoint = context.TransformPointToLocal(mousePos);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does not check Enabled; callers should call it only after DragStart returned true.
        /// </summary>
        public void Drag(Vector2 mousePos)
        {
            context.TryScrollOnScreenBorder(mousePos);

            endPoint = context.TransformPointToLocal(mousePos);
            RefreshSelectionAreaView();

            CursorManager.SetCursor(CursorManager.CURSOR.CURSOR_POINT_HAND);

            // Recomputed on every step: in SetSelection mode the selection is cleared first, so
            // markups leaving the rectangle drop out; in add mode markups once inside stay
            // selected.
            SelectMarkupsInArea();
        }

        public bool DragFinish()
        {
            // Returns false when no area drag is running, so the caller can route the finish
            // elsewhere.
            if (Enabled)
            {
                Enabled = false;

                context.SetSelectionArea(false, Vector2.zero, Vector2.zero);
                return true;
            }

            return false;
        }

        void RefreshSelectionAreaView()
        {
            context.SetSelectionArea(Enabled, startPoint, endPoint);
        }


        void SelectMarkupsInArea()
        {
            // The list comes from a Unity collection pool and is returned when the using block
            // ends; it must not be kept.
            using (CollectionPool<List<IEditableMarkup>, IEditableMarkup>.Get(out List<IEditableMarkup> markups))
            {
                context.currentLayer.markups.GetMarkupsInArea(startPoint, endPoint, markups);
                if (mode == SelectionAreaMode.SetSelection)
                    selectedMarkups.Clear();
                selectedMarkups.AddToSelected(markups);
            }
            
        }
    }
}
