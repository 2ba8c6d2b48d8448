// Written from its callers: the content model a dynamic dropdown shows.
global using IDynamicDropdownModel = DynamicDropdown.IDynamicDropdownModel;
using System.Collections.Generic;
using input2;
using ui6;

namespace DynamicDropdown
{
    public interface IDynamicDropdownModel
    {
        bool IsActive { get; set; }
        IEnumerable<IDrawableCustomHeight> DrawablesEnumerator { get; }
        CloseEventProvider CloseEventProvider { get; }
        float MaxAllowedHeight { get; }
    }
}
