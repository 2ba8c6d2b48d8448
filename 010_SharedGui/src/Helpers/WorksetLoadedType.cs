/*
 * A fixed list of four localized resource strings in set order; readonly guards only the
 * reference, not the list's contents.
 */
using System.Collections.Generic;
using SharedGui.Data;
using PellaTia;

namespace SharedGui.Helpers
{
    public static class WorksetLoadedType
    {
        public static readonly List<string> WorksetLoadedTypes = new List<string>
        {
            Resources.WI_Previously, 
            Resources.WI_AllWorksets, 
            Resources.WI_LoadSelected, 
            Resources.WI_LoadExcept
        };

    }
}
