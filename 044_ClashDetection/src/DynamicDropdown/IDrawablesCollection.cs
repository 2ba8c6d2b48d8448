// Written from its callers: the drawables a dynamic dropdown lays out (DynamicLayoutElementCollection, IDynamicDropdownModel).
using System.Collections.Generic;
using ui6;

namespace DynamicDropdown
{
    public interface IDrawablesCollection
    {
        IEnumerable<IDrawableCustomHeight> DrawablesEnumerator { get; }
    }
}
