/*
 * Holds fixed names, property keys and date formats, plus a lookup that turns internal item names
 * into labels shown to users. The lookup table is shared static state. InitLocalized may set it
 * once, and GetDisplayName builds a small default table the first time it runs with no table set.
 * Both paths fill the same field, so InitLocalized must run before the first display-name lookup
 * or its table is ignored.
 */
using System.Collections.Generic;

namespace vim
{
    public static class Constants
    {
        public const int DefaultCadLoadingTimeoutInMinutes = 60;

        public const string GlobalConfigFileName = "global_settings.txt";
        
        public const string EvvirelCategoryInternalName = "evvirel"; // Evvirel category
        public const string EvvirelNamePropertyInternalName = "evvirel_name"; // Evvirel name property
        
        /// <summary>
        /// Shares the preprocessor version string, so both display as "Evvirel".
        /// </summary>
        public static string EvvirelCategoryDisplayName => EvvirelPreprocessorVersion;

        public const string Phase_NewConstruction = "New Construction";

        public const string CategoryName = "Category name";
        public const string FamilyName = "Family Name";
        public const string Name = "Name";
        public const string Id = "Id";
        public const string FBXColorTemperature = "FBX Color Temperature";
        public const string ModelName = "Model Name";
        public const string HostAppId = "HostAppId";

        public const string P3DProjectPath = "projectpath=";
        
        public const string EvvirelHierarchyPreprocessorVersion = "Evvirel Hierarchic";
        public const string EvvirelPreprocessorVersion = "Evvirel";

        public const string IfcEntityTypeDisplayName = "IfcEntityType";

        public static string ItemDisplayName => "Item";
        /// <summary>
        /// Reuses Name, so changing Name also changes this label and the label the default table
        /// gives for ItemName.
        /// </summary>
        public static string ItemNameDisplayName => Name;
        public static string ItemTypeDisplayName => "Type";
        public static string ValueDisplayName => "Value";
        public static string ElementIdDisplayName => "ElementId";
        public static string CategoryDisplayName => "Category";
        public static string FamilyDisplayName => "Family";
        public static string TypeDisplayName => "Type";
        public static string LevelDisplayName => "Level";
        public static string NoLevelDisplayName => "<NoLevel>";
        public static string RevitTypeDisplayName => "Revit Type";


        public const string LcOaPartition = "LcOaPartition";
        public const string Item = "LcOaNode";
        
        public const string ItemGuid = "LcOaNodeGuid";
        public const string ItemName = "LcOaSceneBaseUserName";
        public const string ItemType = "LcOaSceneBaseClassUserName";
        public const string SourceFileName = "LcOaPartitionSourceFilename";
        public const string Hidden = "LcOaNodeHidden";
        public const string Required = "LcOaNodeRequired";
        
        public const string Value = "LcOaNat64AttributeValue";
        public const string ElementId = "LcRevitId";
        
        public const string LcRevitData_Element = "LcRevitData_Element";
        public const string LcRevitPropertyElementId = "LcRevitPropertyElementId";
        public const string LcRevitPropertyElementCategory = "LcRevitPropertyElementCategory";
        public const string CategoryDoorAnalitics = "Door Analitics";

        public const string LcRevitData_Type = "LcRevitData_Type";

        /// <summary>
        /// dddd, dd MMMM yyyy = Sunday, 10 December 2023
        /// </summary>
        public const string ExplicitLongDateFormat = "dddd, dd MMMM yyyy";
        
        /// <summary>
        /// dd MMMM yyyy = 10 December 2023
        /// </summary>
        public const string ExplicitLongDateFormatWithoutDayOfWeek = "dd MMMM yyyy";


        /// <summary>
        /// g = 12/10/2023 3:36 PM
        /// </summary>
        public const string GeneralLongDateFormat = "g";
        
        /// <summary>
        /// G = 12/10/2023 3:36:56 PM
        /// </summary>
        public const string GeneralLongDateFormatWithSeconds = "G";
        
        /// <summary>
        /// d = 12/10/2023
        /// </summary>
        public const string GeneralShortDateFormat = "d";

        /// <summary>
        /// Stores the given table by reference, but only when no table is set yet. A second call
        /// only writes a log line and keeps the current table. So does a call made after
        /// GetDisplayName has already created the default table.
        /// </summary>
        public static void InitLocalized(Dictionary<string, string> dict)
        {
            if (_dict == null)
            {
                _dict = dict;
            }
            else
            {
                amazon.lib.Log.Write("Trying to reinit localized vim.Constants");
            }
        }

        /// <summary>
        /// Extension form, so callers can write Constants.Item.DisplayName(); it behaves exactly
        /// like GetDisplayName.
        /// </summary>
        public static string DisplayName(this string name)
        {
            return GetDisplayName(name);
        }

        public static string GetDisplayName(string name)
        {
            // Creating the default table here lets a run without localization still get the three
            // built-in labels. It also fills _dict, so any later InitLocalized call is refused.
            if (_dict == null)
            {
                _dict = new Dictionary<string, string>()
                {
                    {Item, ItemDisplayName},
                    {ItemName, ItemNameDisplayName},
                    {LcRevitData_Type, RevitTypeDisplayName},
                };
            }

            // With the default table, "LcOaNode" gives "Item" and "LcRevitData_Type" gives "Revit
            // Type". A name with no entry, such as "Foo", comes back unchanged. A null name makes
            // the dictionary lookup throw ArgumentNullException.
            if (_dict.TryGetValue(name, out var outValue))
                return outValue;

            return name;
        }

        /// <summary>
        /// Shared by every caller. It stays null until InitLocalized or the first GetDisplayName
        /// call sets it.
        /// </summary>
        static Dictionary<string, string> _dict;
    }
}
