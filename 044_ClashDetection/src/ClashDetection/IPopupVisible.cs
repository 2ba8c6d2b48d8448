// Written from its callers: a popup whose visibility the PopupVisibilityObserver follows.
global using IPopupVisible = ClashDetection.IPopupVisible;

namespace ClashDetection
{
    public interface IPopupVisible
    {
        IGetEventedProperty<bool> VisibleProp { get; }
    }
}
