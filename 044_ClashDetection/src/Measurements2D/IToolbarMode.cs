// Written from its callers: a measurement toolbar mode the sheet measurement shows or hides.
namespace Measurements2D
{
    public interface IToolbarMode
    {
        void SetIsVisible(bool value);
    }
}
