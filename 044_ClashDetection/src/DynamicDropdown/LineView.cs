/*
 * Marker view type for separator lines, adding nothing to DynamicElementView.
 */
using ui6;

namespace DynamicDropdown
{
    public class LineView : DynamicElementView
    {
        
    }
}
