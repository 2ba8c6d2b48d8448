/*
 * Drives one resizable column header of the archived tests table. At construction it takes the
 * default, minimum and maximum widths from HeadersBuilderHelper, then keeps the current width
 * clamped to them. Width, position and hover queries are forwarded to its ResizableHeader view.
 */
using ClashDetection.ResultsPanel;
using UnityEngine;

namespace ClashDetection.ArchivedTestsScreen
{
    public class HeaderPresenter : ResizableColumnBuilder.IHeader
    {
        public enum eHeaderType
        {
            Name,
            Number,
            DeletedAt,
            DeletedBy,
            CreatedAt,
            CreatedBy,
            TotalClashes,
            ClashGroups,
            Issues            
        }
        
        public float Width { get; private set; }
        public float MaxWidth { get; set; }
        public float MinWidth { get; private set; }

        public eHeaderType Type { get; private set; }

        private ResizableHeader view;
        
        public HeaderPresenter(ResizableHeader view, eHeaderType type)
        {
            this.view = view;
            Type = type;
            // The starting width comes straight from the helper and is pushed to the view without
            // passing through the clamp in SetWidth.
            Width = HeadersBuilderHelper.GetWidth(type);
            MinWidth = HeadersBuilderHelper.GetMinWidth(type);
            MaxWidth = HeadersBuilderHelper.GetMaxWidth(type);
            view.SetWidth(Width);
        }
        
        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            return view.GetHoverHandler(mousePos);
        }

        public void SetWidth(float w)
        {
            // A MaxWidth of zero or less means there is no upper bound. For Name (100 to 400),
            // SetWidth(500) stores 400; for other types (minimum 50, maximum 0), SetWidth(20)
            // stores 50 and SetWidth(900) stays 900.
            Width = Mathf.Clamp(w, MinWidth, MaxWidth > 0 ? MaxWidth : float.MaxValue);
            view.SetWidth(Width);
        }

        public void SetPosition(float x)
        {
            view.SetPosition(x);
        }
    }
}
