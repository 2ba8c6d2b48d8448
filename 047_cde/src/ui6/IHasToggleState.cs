
/*
 * Reports toggle state read-only; ITogglable extends it with a Toggle method.
 */
namespace ui6
{
    public interface IHasToggleState
    {
        bool IsToggled { get;  }
    }
    
}
