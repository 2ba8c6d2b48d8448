/*
 * Numbers the cache's parameter rows. For example, AppearSets reads and writes the home set's guid
 * in the ParamAsString row whose id is (int)GuidHomeAppearSet, which is 12.
 */
using amazon.lib;
using SQLite;
using ralveto;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            public enum ParamType
            {
                MarkersFormat = 1,
                FavoriteAttribsFormat = 2,
                FilterPresetsFormat = 3,
                PresetsFormat = 4,
                SearchSetsFormat = 5,
                Tags = 6,
                Sync = 7,
                Team = 8,
                Permissions = 9,
                LinkPresetsFormat = 10,
                AppearSetFormat = 11,
                /// <summary>
                /// SetHome and EndHome update this row, and a null value there means no home set.
                /// </summary>
                GuidHomeAppearSet = 12,
                Custom = 13,
                CustomAdded = 14,
                ReplacementCustomTypeUUID = 15,
                SIZE = 32,
            }
        }
    }
}
