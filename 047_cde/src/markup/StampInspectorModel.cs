/*
 * Inspector model that edits a stamp's pin visibility, color and size. Each real change records a
 * history entry through MarkupHelper and the IHistorySaver, then raises OnModelWasChanged so the
 * view can refresh.
 */
using UnityEngine;
using aux;
using markup.create;
using vim;

namespace markup
{
    public class StampInspectorModel : IInspectorModel
    {
        private StampEditableShape shape;
        private IHistorySaver manager;

        public StampInspectorModel(StampEditableShape shape, IHistorySaver manager)
        {
            this.shape = shape;
            this.manager = manager;
        }
        
        public bool ShapeVisible => shape.PinVisible;
        
        /// <summary>
        /// Visibility is flipped first, so the history call passes the negation of the new value as
        /// the old value.
        /// </summary>
        public void ChangeVisibility()
        {
            shape.PinVisible = !shape.PinVisible;
            
            MarkupHelper.SaveStampVisibilityHistoryChanged(manager, shape, !shape.PinVisible, shape.PinVisible);
            
            OnModelWasChanged?.Invoke();
        }
        
        // color
        public ColorTypeEnum Color
        {
            get => shape.PinColor;
            // History is saved before assigning, while shape.PinColor still holds the old color.
            // Assigning an equal color returns early with no history entry and no event.
            set
            {
                if (shape.PinColor == value)
                    return;

                MarkupHelper.SaveStampPinColorPropChanged(manager, shape, shape.PinColor, value);
                shape.PinColor = value;
                
                OnModelWasChanged?.Invoke();
            }
        }

        /// <summary>
        /// speed is a relative growth rate per second, scaled by frame time. For example, size 1,
        /// speed 0.5 and deltaTime 0.02 give 1.01 before clamping. A zero speed, or a clamp that
        /// leaves the size unchanged, records nothing.
        /// </summary>
        public void ChangeSize(float speed)
        {
            if (Mathf.Approximately(speed, 0))
                return;

            var prevSize = shape.PinSize;
            var newSize = MarkupHelper.ClampPinSize(prevSize + prevSize * speed * Time.deltaTime);
            if (Mathf.Approximately(prevSize, newSize))
                return;

            MarkupHelper.SaveStampPinSizeHistoryChanged(manager, shape, prevSize, newSize);
            shape.PinSize = newSize;

            OnModelWasChanged?.Invoke();
        }
        
        public event System.Action OnModelWasChanged;

        /// <summary>
        /// A null shape is logged and skipped rather than thrown.
        /// </summary>
        public void SaveShapeProps()
        {
            if (shape == null)
            {
                Debug.LogError($"SaveShapeProps shape == null");
                return;
            }
            
            shape.SaveProps();
        }
    }
}
