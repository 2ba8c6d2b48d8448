/*
 * Copies IFC property and quantity values, read through the IfcEngine API, into an EntityStorage
 * as typed attributes. SavePropertyToStorage first resolves the target attribute with GetAttrib.
 * It then lets TryAddPropertyToStorage dispatch on the property's entity type, either to a
 * quantity reader or to the single-value reader. These readers pick a value type and divide
 * lengths, areas and volumes by the current scene's unit scales. When no typed value is stored,
 * the text value can still be written as a display string with its unit appended, but only if a
 * duplicate checker is supplied and accepts it. The scene comes from Export.GetScene, so every
 * path that converts units needs an export whose Init has already run.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using amazon.lib;

using IfcEngine;

using ralveto.db;

using vimexp;

using Utils = ImportIFC.Utils;

namespace ImportIFC;

public static class EntityStorageExtensions
{
    /// <summary>
    /// propertyName is the IFC entity type of the property, for example IFCPROPERTYSINGLEVALUE, not
    /// its Name attribute, which GetAttrib reads itself. Any entity type outside the handled set
    /// makes TryAddPropertyToStorage throw.
    /// </summary>
    public static void SavePropertyToStorage(this EntityStorage storage, nint propertyPtr, string propertyName, string categoryName, int itemId, DuplicatePropertiesChecker duplicateChecker = null)
    {
        AttribBase? attrib = GetAttrib(storage, categoryName, propertyPtr);

        // Null means a zero pointer or one of the reserved attributes, and neither is written
        // here.
        if (attrib == null)
            return;

        (bool propertyAdded, string? value, string? unit) = TryAddPropertyToStorage(storage, attrib, propertyPtr, propertyName, itemId);

        // True also covers the quantity types when their number fails to parse. In that case
        // nothing is stored and the text fallback below is not tried.
        if (propertyAdded)
            return;

        // Without a checker, an untyped value (an enumeration or a single value that could not be
        // typed) is dropped.
        if (duplicateChecker == null)
            return;

        // Not possible to use the SquashAttribs option, as the values are connected to the unit that is a node parameter
        if (!duplicateChecker.Check(attrib, value!))
            return;

        // When the property has no Unit attribute, the pointer stays zero and no suffix is added.
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("Unit"), Engine.sdaiUNICODE, out IntPtr id);
        attrib.value_type_enum = AttribBase.ValueType.DisplayString;
        // The unit returned by TryAddPropertyToStorage is null on every path, so the suffix comes
        // from the Unit attribute alone.
        string? propertyName2 = id == IntPtr.Zero ? null : Marshal.PtrToStringUni(id) ?? unit;

        // Example: value "5" with unit text "m" gives "5 m". A null or empty unit leaves the value
        // as it is.
        string? value2 = !string.IsNullOrEmpty(propertyName2) ? value + " " + propertyName2 : value;
        ReImport.UpdateEvvirelAttribute(attrib);
        // The value is stored as a display string even when a numeric type was chosen earlier,
        // because the type was reset to DisplayString above.
        storage.AddAttribute(itemId, attrib, value2);
    }

    /// <summary>
    /// Stores the attribute named propName of iInstance as a length in scene units. It uses the
    /// storage's TempAttrib with only its display name and value type set. Missing, empty or
    /// non-numeric text stores nothing.
    /// </summary>
    public static void AddLengthProp(this EntityStorage storage, nint iInstance, string propName, int itemId)
    {
        try
        {
            AttribBase tempAttrib = storage.TempAttrib;
            tempAttrib.display_name = propName;
            Engine.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes(propName), Engine.sdaiUNICODE, out IntPtr attributeValue);
            string? attrValue = Marshal.PtrToStringUni(attributeValue);

            if (string.IsNullOrEmpty(attrValue))
                return;

            tempAttrib.value_type_enum = AttribBase.ValueType.DoubleLength;
            // Values that do not parse are skipped silently. Parsing uses the invariant culture.
            if (!double.TryParse(attrValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
                return;

            // Example: text "3000" with UnitInfo.Scale 1000 stores 3.0.
            double result = value / Export.GetScene().UnitInfo.Scale;
            storage.AddAttribute(itemId, tempAttrib, result);
        }
        catch (Exception? ex)
        {
            // Exceptions from the engine calls, the scene lookup or the storage are logged, and
            // only this property is skipped.
            Log.Write("Exception occured during the AddLENGTHProp: {0}", ex.ToString());
        }
    }

    /// <summary>
    /// Returns the attribute a property should be written to, or null to skip it. Known attributes
    /// come from EntityAttributes by name and category. For anything else it overwrites the
    /// category, display name and internal name of storage.TempAttrib and returns that object, not
    /// a new attribute.
    /// </summary>
    private static AttribBase? GetAttrib(EntityStorage storage, string categoryName, nint propertyPtr)
    {
        if (propertyPtr == IntPtr.Zero)
            return null;

        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("Name"), Engine.sdaiUNICODE, out IntPtr pName);
        string? propertyName = Marshal.PtrToStringUni(pName);

        // These five checks skip properties whose category and name match the reserved Evvirel and
        // Nw attributes, so this method never stores file values under those attributes.
        if (categoryName == EntityAttributes.EvvirelAuthoringToolIdAttrib.category_display_name && propertyName == EntityAttributes.EvvirelAuthoringToolIdAttrib.display_name)
            return null;

        if (categoryName == EntityAttributes.EvvirelIdAttrib.category_display_name && propertyName == EntityAttributes.EvvirelIdAttrib.display_name)
            return null;

        if (categoryName == EntityAttributes.EvvirelNodeTypeAttrib.category_display_name && propertyName == EntityAttributes.EvvirelNodeTypeAttrib.display_name)
            return null;

        if (categoryName == EntityAttributes.NwSourceFileAttrib.category_display_name && propertyName == EntityAttributes.NwSourceFileAttrib.display_name)
            return null;

        if (categoryName == EntityAttributes.NwTypeAttrib.category_display_name && propertyName == EntityAttributes.NwTypeAttrib.display_name)
            return null;

        if (EntityAttributes.TryGetAttribute(propertyName, categoryName, out AttribBase? attrib))
        {
            return attrib;
        }

        attrib = storage.TempAttrib;
        (attrib.category_name, attrib.category_display_name) = GetCategoryName(categoryName);
        attrib.display_name = propertyName;
        // Clears any internal name left on TempAttrib by an earlier property.
        attrib.name = null;
        return attrib;
    }

    /// <summary>
    /// A null category maps to the name attribute's category. The category "Evvirel" also gets an
    /// internal name; every other category gets a null internal name.
    /// </summary>
    private static (string?, string?) GetCategoryName(string? categoryName)
    {
        if (categoryName == null)
        {
            return (EntityAttributes.NwNameAttrib.category_name, EntityAttributes.NwNameAttrib.category_display_name);
        }

        string? category = categoryName == "Evvirel" ? "evvirel" : null;

        return (category, categoryName);
    }

    /// <summary>
    /// Maps the IFC measure type path of a NominalValue to a storage value type. Example:
    /// "IFCLENGTHMEASURE" gives DoubleLength. "IFCTEXT" gives Binary only when the Description is
    /// "Binary data" in any letter case. A null path or an unlisted type, such as IFCTEXT without
    /// that description, gives DisplayString.
    /// </summary>
    private static AttribBase.ValueType GetAttribType(string? valueAdbTypePathStr, string? description)
    {
        bool isBinaryData = description?.Equals("Binary data", StringComparison.OrdinalIgnoreCase) ?? false;

        AttribBase.ValueType value_type_enum = valueAdbTypePathStr switch
        {
            "IFCPLANEANGLEMEASURE" => AttribBase.ValueType.DoubleAngle,
            "IFCLENGTHMEASURE" => AttribBase.ValueType.DoubleLength,
            "IFCAREAMEASURE" => AttribBase.ValueType.DoubleArea,
            "IFCVOLUMEMEASURE" => AttribBase.ValueType.DoubleVolume,
            "IFCMASSMEASURE" => AttribBase.ValueType.Double,
            "IFCREAL" => AttribBase.ValueType.Double,
            "IFCINTEGER" => AttribBase.ValueType.Int64,
            "IFCLOGICAL" => AttribBase.ValueType.Bool,
            "IFCBOOLEAN" => AttribBase.ValueType.Bool,
            "IFCTEXT" when isBinaryData => AttribBase.ValueType.Binary,
            _ => AttribBase.ValueType.DisplayString,
        };

        return value_type_enum;
    }

    /// <summary>
    /// Returns (stored, text value, unit). The quantity cases write directly and return true
    /// whether or not their value parsed. The enumerated case never stores anything and hands back
    /// the first enumeration value as text. The single-value case returns true only when a typed
    /// value was stored; otherwise it returns the NominalValue text, with null turned into an empty
    /// string.
    /// </summary>
    private static (bool, string? value, string? unit) TryAddPropertyToStorage(EntityStorage storage, AttribBase attrib, nint propertyPtr, string? propertyName, int itemId)
    {
        _ = Export.GetScene().Units;

        switch (propertyName)
        {
            case "IFCQUANTITYLENGTH":
                AddQuantityLengthProperty(storage, attrib, propertyPtr, itemId);
                break;

            case "IFCQUANTITYAREA":
                AddQuantityAreaProperty(storage, attrib, propertyPtr, itemId);
                break;

            case "IFCQUANTITYVOLUME":
                AddQuantityVolumeProperty(storage, attrib, propertyPtr, itemId);
                break;

            case "IFCQUANTITYCOUNT":
                AddQuantityCountProperty(storage, attrib, propertyPtr, itemId);
                break;

            case "IFCQUANTITYWEIGHT":
                AddQuantityWeightProperty(storage, attrib, propertyPtr, itemId);
                break;

            case "IFCQUANTITYTIME":
                AddQuantityTimeProperty(storage, attrib, propertyPtr, itemId);
                break;

            case "IFCPROPERTYENUMERATEDVALUE":
                Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("EnumerationValues"), Engine.sdaiAGGR, out IntPtr aggregate);

                // A missing or empty EnumerationValues list yields no value. With several values,
                // only the element at index 0 is used.
                if (aggregate == IntPtr.Zero || Engine.sdaiGetMemberCount(aggregate) <= 0)
                {
                    return (false, null, null);
                }

                Engine.engiGetAggrElement(aggregate, 0, Engine.sdaiUNICODE, out IntPtr unicode);
                string? unicodeStr = unicode != IntPtr.Zero ? Marshal.PtrToStringUni(unicode) : null;

                return (false, unicodeStr, null);

            case "IFCPROPERTYSINGLEVALUE":
                if (TryAddPropertySingleValueToStorage(storage, propertyPtr, itemId, attrib))
                    return (true, null, null);
                else
                {
                    Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("NominalValue"), Engine.sdaiUNICODE, out IntPtr value);
                    string? valueStr = Marshal.PtrToStringUni(value) ?? string.Empty;
                    return (false, valueStr, null);
                }

            // Callers must pass one of the entity types above; any other type ends the call with
            // an exception.
            default:
                throw new Exception("Unknown property.");
        }

        return (true, null, null);
    }

    /// <summary>
    /// Each quantity reader fetches its value attribute as text and parses it with the invariant
    /// culture, so a null or non-numeric value stores nothing. Lengths, areas and volumes are
    /// divided by the matching UnitInfo scale. For example, an area of 2500000 with AreaScale
    /// 1000000 is stored as 2.5.
    /// </summary>
    private static void AddQuantityLengthProperty(EntityStorage storage, AttribBase attrib, nint propertyPtr, int itemId)
    {
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("LengthValue"), Engine.sdaiUNICODE, out IntPtr id);
        if (!double.TryParse(Marshal.PtrToStringUni(id), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            return;

        value /= Export.GetScene().UnitInfo.Scale;
        attrib.value_type_enum = AttribBase.ValueType.DoubleLength;
        storage.AddAttribute(itemId, attrib, value);
    }

    private static void AddQuantityAreaProperty(EntityStorage storage, AttribBase attrib, nint propertyPtr, int itemId)
    {
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("AreaValue"), Engine.sdaiUNICODE, out IntPtr id);
        if (!double.TryParse(Marshal.PtrToStringUni(id), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            return;

        value /= Export.GetScene().UnitInfo.AreaScale;
        attrib.value_type_enum = AttribBase.ValueType.DoubleArea;
        storage.AddAttribute(itemId, attrib, value);
    }

    private static void AddQuantityVolumeProperty(EntityStorage storage, AttribBase attrib, nint propertyPtr, int itemId)
    {
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("VolumeValue"), Engine.sdaiUNICODE, out IntPtr id);
        if (!double.TryParse(Marshal.PtrToStringUni(id), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            return;

        value /= Export.GetScene().UnitInfo.VolumeScale;
        attrib.value_type_enum = AttribBase.ValueType.DoubleVolume;
        storage.AddAttribute(itemId, attrib, value);
    }

    /// <summary>
    /// Count, weight and time quantities are stored as plain doubles with no unit conversion.
    /// </summary>
    private static void AddQuantityCountProperty(EntityStorage storage, AttribBase attrib, nint propertyPtr, int itemId)
    {
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("CountValue"), Engine.sdaiUNICODE, out IntPtr id);
        if (!double.TryParse(Marshal.PtrToStringUni(id), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            return;

        attrib.value_type_enum = AttribBase.ValueType.Double;
        storage.AddAttribute(itemId, attrib, value);
    }

    private static void AddQuantityWeightProperty(EntityStorage storage, AttribBase attrib, nint propertyPtr, int itemId)
    {
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("WeightValue"), Engine.sdaiUNICODE, out IntPtr id);
        if (!double.TryParse(Marshal.PtrToStringUni(id), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            return;

        attrib.value_type_enum = AttribBase.ValueType.Double;
        storage.AddAttribute(itemId, attrib, value);
    }

    private static void AddQuantityTimeProperty(EntityStorage storage, AttribBase attrib, nint propertyPtr, int itemId)
    {
        Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("TimeValue"), Engine.sdaiUNICODE, out IntPtr id);
        if (!double.TryParse(Marshal.PtrToStringUni(id), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double value))
            return;

        attrib.value_type_enum = AttribBase.ValueType.Double;
        storage.AddAttribute(itemId, attrib, value);
    }

    /// <summary>
    /// Tries to store NominalValue with its native type. It returns true only when the engine's ADB
    /// type agrees with the value type derived from the measure path. Any other pairing returns
    /// false, so the caller falls back to text. The derived value type is left on attrib even when
    /// false is returned.
    /// </summary>
    private static bool TryAddPropertySingleValueToStorage(EntityStorage storage, nint propertyPtr, int itemId, AttribBase attrib)
    {
        try
        {
            Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("NominalValue"), Engine.sdaiADB, out IntPtr id);
            // A property with no NominalValue cannot be typed.
            if (id == IntPtr.Zero)
                return false;

            Engine.sdaiGetADBTypePath(id, 0, out IntPtr Path);
            Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("Description"), Engine.sdaiUNICODE, out IntPtr description);
            string? descriptionStr = Marshal.PtrToStringUni(description) ?? string.Empty;
            string? path = Marshal.PtrToStringUni(Path);

            ADBType dbType = Engine.sdaiGetADBType(id);
            attrib.value_type_enum = GetAttribType(path, descriptionStr);

            if (dbType == ADBType.ADB_REAL && attrib.IsDouble)
            {
                Engine.sdaiGetADBValue(id, dbType, out double value);
                double valueTmp = value;
                double scaleFactor;
                // Only length, area and volume are converted; other double types are divided by 1.
                // Example: a length of 2500 with UnitInfo.Scale 1000 stores 2.5.
                switch (attrib.value_type_enum)
                {
                    case AttribBase.ValueType.DoubleLength:
                        scaleFactor = Export.GetScene().UnitInfo.Scale;
                        break;
                    case AttribBase.ValueType.DoubleArea:
                        scaleFactor = Export.GetScene().UnitInfo.AreaScale;
                        break;
                    case AttribBase.ValueType.DoubleVolume:
                        scaleFactor = Export.GetScene().UnitInfo.VolumeScale;
                        break;
                    default:
                        scaleFactor = 1;
                        break;
                }

                value = valueTmp / scaleFactor;
                storage.AddAttribute(itemId, attrib, value);
                return true;
            }
            else if (dbType == ADBType.ADB_INTEGER && (attrib.value_type_enum == AttribBase.ValueType.Int64))
            {
                Engine.sdaiGetADBValue(id, dbType, out long value);
                ReImport.UpdateEvvirelAttribute(attrib);
                storage.AddAttribute(itemId, attrib, value);
                return true;
            }
            else if ((dbType == ADBType.ADB_BOOLEAN || dbType == ADBType.ADB_ENUMERATION) && (attrib.value_type_enum == AttribBase.ValueType.Bool))
            {
                Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("NominalValue"), Engine.sdaiUNICODE, out IntPtr nomVal);
                string? nomValStr = Marshal.PtrToStringUni(nomVal);
                ReImport.UpdateEvvirelAttribute(attrib);
                // Only ".F." stores 0. ".T.", ".U." and a null string all store 1, as a long.
                storage.AddAttribute(itemId, attrib, (long)(nomValStr == ".F." ? 0 : 1));
                return true;
            }

            else if (attrib.value_type_enum == AttribBase.ValueType.Binary)
            {
                Engine.sdaiGetAttrBN(propertyPtr, Encoding.Unicode.GetBytes("NominalValue"), Engine.sdaiUNICODE, out IntPtr nomVal);
                string? nomValStr = Marshal.PtrToStringUni(nomVal) ?? string.Empty;
                // The greedy group takes everything between "base64(" and the last ")". Text
                // without that wrapper leaves the group empty, and an empty byte array is stored.
                // Invalid Base64 throws, which the catch below turns into a logged error and a
                // false result.
                Match m = Regex.Match(nomValStr, @"(?:base64\((.*)\))");
                string base64 = m.Groups[1].Value;
                byte[] bytes = Convert.FromBase64String(base64);
                ReImport.UpdateEvvirelAttribute(attrib);
                storage.AddAttribute(itemId, attrib, bytes);
                return true;
            }
        }
        catch (Exception? ex)
        {
            // Errors are logged under the public entry point's name. The caller may then store the
            // text form instead.
            Log.WriteError(nameof(SavePropertyToStorage), ex);
        }

        return false;
    }
}
