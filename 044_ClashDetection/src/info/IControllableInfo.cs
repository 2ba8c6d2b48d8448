/*
 * Info panel that takes toggles and can close edit panels, clear and refresh.
 */
using input2;

namespace info
{
    public interface IControllableInfo : IToggleConsumer
    {
        void ForceCloseAnyEditPanel();
        void Clear();
        void RefreshFieldsAccessibility();
        void Refresh();
    }
}
