// Written from its callers: a dynamic dropdown's search field.
global using ISearchPresenter = DynamicDropdown.ISearchPresenter;
using JetBrains.Annotations;

namespace DynamicDropdown
{
    public interface ISearchPresenter
    {
        IEventedProperty<string> SearchValue { get; }
        bool WasCanceledByUnity { get; }
        void ResetSearch();
    }
}
