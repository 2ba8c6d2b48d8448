// Written from its callers: a styled element that recolours itself for a control state and layer
// (BaseStyleController).
namespace ui7.styles
{
    public interface IStyleController
    {
        void Refresh(StatesEnum state, int layer = 0);
    }
}
