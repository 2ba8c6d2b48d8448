/*
 * Reads and recognises the Navisworks properties that identify or label a model item:
 * authoring-tool ids for Revit, AutoCAD, MicroStation and IFC, the item GUID, and the item name
 * and type. The Get methods look up one property by name and return its display string, or null
 * when it is absent. The Is methods test a category and property name pair, for use while scanning
 * all properties. GetProperties makes that scan, passing each property to a caller's collector
 * before checking it for name and type.
 */
using Autodesk.Navisworks.Api;
using System;
using System.Runtime.CompilerServices;

namespace Evvirel.Navisworks
{
    public static class PropertyUtils
    {
        #region PropertyCategoryNames
        /// <summary>
        /// IFC properties are matched by display name, so these strings are compared with what
        /// Navisworks shows rather than with internal names.
        /// </summary>
        public const string IfcElementCategory = "Element";
        public const string IfcCategory = "IFC";
        public const string IfcGlobalIdProperty = "GLOBALID";
        public const string IfcGuidProperty = "IfcGUID";
        #endregion

        #region GetProperties
        #region IDs
        /// <summary>
        /// The null-conditional makes each of these return null, instead of throwing, when the
        /// category or property is missing.
        /// </summary>
        public static string GetRevitElementId(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.RevitElementId, DataPropertyNames.RevitElementIdValue)?.Value.ToDisplayString();

        public static string GetAutoCadEntityId(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.AutoCadEntityHandle, DataPropertyNames.AutoCadEntityHandleValue)?.Value.ToDisplayString();

        public static string GetMicrostationElementId(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.MicrostationElementId, DataPropertyNames.MicrostationElementIdValue)?.Value.ToDisplayString();

        public static string GetNwItemGuid(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemGuid)?.Value.ToDisplayString();

        /// <summary>
        /// Reads the same Item GUID property as GetNwItemGuid.
        /// </summary>
        public static string Get_MDL_DGN_ItemGuid(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemGuid)?.Value.ToDisplayString();

        /// <summary>
        /// Tries three places in order and returns the first non-null value: GLOBALID under IFC,
        /// then IfcGUID under Element, then IfcGUID with a null category display name.
        /// </summary>
        public static string GetIfcGuid(PropertyCategoryCollection pc) =>
            pc.FindPropertyByDisplayName(IfcCategory, IfcGlobalIdProperty)?.Value.ToDisplayString()
            ?? pc.FindPropertyByDisplayName(IfcElementCategory, IfcGuidProperty)?.Value.ToDisplayString()
            ?? pc.FindPropertyByDisplayName(null, IfcGuidProperty)?.Value.ToDisplayString();
        #endregion

        #region NameType
        public static string GetName(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemName)?.Value.ToDisplayString();
        public static string GetType(PropertyCategoryCollection pc) =>
            pc.FindPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemType)?.Value.ToDisplayString();

        /// <summary>
        /// The name wins; the type is used only when there is no name property, and the result is
        /// null if neither exists.
        /// </summary>
        public static string GetNameOrType(PropertyCategoryCollection pc) =>
            GetName(pc) ?? GetType(pc);
        #endregion
        #endregion

        #region Is property
        #region IDs
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAutocadEntityIdProperty(string categoryName, string propertyName) =>
            categoryName == PropertyCategoryNames.AutoCadEntityHandle && propertyName == DataPropertyNames.AutoCadEntityHandleValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNwItemGuidProperty(string categoryName, string propertyName) =>
            categoryName == PropertyCategoryNames.Item && propertyName == DataPropertyNames.ItemGuid;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDgnElementGuidProperty(string categoryName, string propertyName) =>
            categoryName == PropertyCategoryNames.MicrostationElementId && propertyName == DataPropertyNames.MicrostationElementIdValue;

        /// <summary>
        /// Accepts two category/property pairs, either of which marks a Revit element id.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsRevitElementIdProperty(string categoryName, string propertyName) =>
            (categoryName == PropertyCategoryNames.RevitElementId && propertyName == DataPropertyNames.RevitElementIdValue)
            || (categoryName == "LcRevitData_Element" && propertyName == "LcRevitPropertyElementId");

        public enum IfcIdType
        {
            None,
            Guid,
            GlobalId
        }

        /// <summary>
        /// GlobalId requires the IFC category, but IfcGUID matches under any category. For example,
        /// (Element, IfcGUID) and (IFC, IfcGUID) both give Guid, while (Element, GLOBALID) gives
        /// None.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsIfcGuidProperty(string categoryDisplayName, string displayName, out IfcIdType ifcIdType)
        {
            ifcIdType = IfcIdType.None;
            if (categoryDisplayName == IfcCategory && displayName == IfcGlobalIdProperty)
            {
                ifcIdType = IfcIdType.GlobalId;
            }
            else if (displayName == IfcGuidProperty)
            {
                ifcIdType = IfcIdType.Guid;
            }
            return ifcIdType != IfcIdType.None;
        }
        #endregion

        #region NameType
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNameProperty(string categoryName, string propertyName) =>
            categoryName == PropertyCategoryNames.Item && propertyName == DataPropertyNames.ItemName;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsTypeProperty(string categoryName, string propertyName) =>
            categoryName == PropertyCategoryNames.Item && propertyName == DataPropertyNames.ItemType;
        #endregion
        #endregion

        #region GetProperties
        public delegate bool AuthoringToolIdCollectorDelegate(PropertyCategory category, DataProperty property);

        /// <summary>
        /// When there are no property categories, name and type stay null. The collector sees every
        /// non-null property first, and returning true consumes that property, so it is not tested
        /// as a name or type.
        /// </summary>
        public static void GetProperties(ModelItem modelItem, AuthoringToolIdCollectorDelegate authoringToolIdCollector,
            out string name, out string type)
        {
            name = null;
            type = null;

            var pcs = modelItem.PropertyCategories;
            if (pcs == null)
                return;

            foreach (PropertyCategory pc in pcs)
            {
                var dps = pc.Properties;
                if (dps == null)
                    continue;

                foreach (DataProperty dp in dps)
                {
                    if (dp == null)
                        continue;

                    if (authoringToolIdCollector(pc, dp))
                        continue;

                    // The first non-empty value is kept: once name or type holds text, later
                    // matches are skipped, though an empty value can still be replaced.
                    if (string.IsNullOrEmpty(name) && IsNameProperty(pc.Name, dp.Name))
                    {
                        name = dp.Value.ToDisplayString();
                    }
                    else if (string.IsNullOrEmpty(type) && IsTypeProperty(pc.Name, dp.Name))
                    {
                        type = dp.Value.ToDisplayString();
                    }
                }
            }
        }
        #endregion
    }
}
