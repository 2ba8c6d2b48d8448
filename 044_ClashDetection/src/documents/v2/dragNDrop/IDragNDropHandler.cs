using UnityEngine;
namespace documents.v2.dragNDrop
{
    public interface IDragNDropHandler
    {
        bool IsActive { get; }

        /// <summary>
        /// This only queries; StartDrag may still return false.
        /// </summary>
        bool CanStartDrag(Vector2 mouseScreenPos);

        void OnStartDragGesture(); 

        /// <summary>
        /// Starts drag operation, if drag is possible
        /// </summary>
        /// <returns> False if drag is not possible </returns>
        bool StartDrag(Vector2 mouseScreenPos, DragNDropController.Context ctx);
        /// <summary>
        /// Receives the same Context type that StartDrag was given.
        /// </summary>
        bool Drag(Vector2 mouseScreenPos, DragNDropController.Context ctx);
    }
}
