/*
 * Drives the single drag that draws one new simple markup. The constructor builds the shape with
 * the given factory, places it at the drag start, adds it to the context and opens its inspector.
 * It also starts a MarkupDragComponent with the shape's creation handles, so later drags resize it
 * like an existing shape. Drag forwards to that component. FinishDrag either raises
 * OnInspectorDelete on cancel, or commits the shape and raises OnCreated. Close drops all
 * subscribers, ends the drag, closes the inspector and removes a shape that was never committed.
 */
using input2;
using markup.create;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
    public class CreatingSimpleMarkupCreationSubMode<MP> : ICreatingSubMode<MP>, IMarkupCreationSubMode where MP : class, IEditableMarkup, ICreatableByDrag
    {
        public event Action OnInspectorClose;
        public event Action OnInspectorDelete;
        public event Action<MP> OnCreated;

        // to use markup drag component, we need to make as if the shape was already created
        MarkupDragComponent<IContext, MP> dragComponent;

        /// <summary>
        /// The shape being drawn; null once committed, so Close leaves a committed shape in place.
        /// </summary>
        MP shape;

        IContext context;

        public CreatingSimpleMarkupCreationSubMode(IContext context, Func<MP> constuctor, Vector2 mouseFrom, Vector2 delta)
        {
            this.context = context;

            shape = constuctor();
            // The screen-space drag start is converted into the context's local space.
            shape.SetPositionByDragStart(context.TransformPointToLocal(mouseFrom),context.pixelWidth);

            shape.ShowSelection = true;
            // Render updates stay off for the whole drag and are switched back on when the drag is
            // committed.
            shape.UpdateRenderShape = false;
            var handlesData = shape.GetCreationHandleData();
            context.AddMarkup(shape);

            dragComponent = new MarkupDragComponent<IContext, MP>(context, context.clickStrategy.selectedClickStrategy)
            {
                controlHandlesVisible = false
            };
            // The drag resumes from the creation handles with the first movement delta already
            // applied.
            dragComponent.InjectDragStarted(shape, handlesData, delta);
            shape.CallInspector(context, false, new InspectorOpenData()
            {
                HandleCloseClick = HandeInspectorCloseClick,
                HandleDeleteClick = HandleInspectorDeleteClick,
            });

            CursorManager.SetCursor(CursorManager.CURSOR.default_cursor);
        }

        public void Close()
        {
            // Handlers are dropped first so that nothing fires back while the sub-mode is torn
            // down.
            OnInspectorClose = null;
            OnInspectorDelete = null;
            OnCreated = null;

            dragComponent.FinishDrag(true);

            context.CloseInspector();
            // Only a shape that was never committed is removed from the context here.
            if(shape != null)
            {
                context.RemoveMarkup(shape);
                shape = null;
            }
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return true;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            dragComponent.Drag(shape, mouseFrom, delta);
        }

        /// <summary>
        /// FinishDrag: a cancel only raises OnInspectorDelete and returns. The shape and drag stay
        /// in place until Close removes them.
        /// </summary>
        public void FinishDrag(bool canceled)
        {
            if(canceled)
            {
                OnInspectorDelete?.Invoke();
                return;
            }

            dragComponent.FinishDrag(canceled);

            if (shape != null)
            {
                shape.ShowSelection = false;
                shape.UpdateRenderShape = true;

                // History is saved while shape is still set, before the reference is cleared.
                aux.MarkupHelper.SaveCreatedMarkupHistory(context, shape);

                var drawn = shape;
                // Cleared before OnCreated, so a Close triggered by that event does not remove the
                // committed shape.
                shape = null;
                // A stat is recorded only for shapes that define a StatisticsEvent.
                if (drawn.StatisticsEvent.HasValue)
                    Statistics.AddStat(drawn.StatisticsEvent.Value, context.GetMarkupModeStatisticsData());
                OnCreated?.Invoke(drawn);
            }
        }
        private void HandeInspectorCloseClick()
        {
            OnInspectorClose?.Invoke();
        }
        private void HandleInspectorDeleteClick()
        {
            OnInspectorDelete?.Invoke();
        }

        public bool Click(Vector2 mouse)
        {
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return true;
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            // Only the shape under construction is checked; deleting it through history is not
            // handled and is only logged.
            if (shape == this.shape) // existing some already created shape
            {
                Debug.LogError("not supported");
            }
        }

        public bool Hover(Vector2 mouse)
        {
            return true;
        }

        public void Tick()
        {
            
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return true;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        public List<IEditableMarkup> PasteMarkups()
        {
            return null;
        }

        public IEditableMarkup GetSelectedMarkup()
        {
            return null;
        }
    }
}
