// Written from its callers: the properties panel's modes (default, last interacted).
global using IPropMode = Properties.IPropMode;
using loader;

namespace Properties
{
    public interface IPropMode
    {
        void Activate();
        void Close();
        void Tick();
        void ReloadProps();
        void AddLoader(ILoader loader);
    }
}
