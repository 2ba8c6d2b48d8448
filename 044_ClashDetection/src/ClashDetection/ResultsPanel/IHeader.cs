// Written from its callers (ResizableDraggableColumnBuilder, IColumnHolder; MainHeaderBase and the
// HeaderPresenters implement it): a table header that can be hovered, resized and dragged.
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public interface IHeader
    {
        float Width { get; }
        int MinWidth { get; }
        bool IsMain { get; }
        void SetWidth(float value);
        eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos);
    }
}
