/*
 * Works out an IFC entity name (such as "IfcWall") for an exported object, using a fixed chain of
 * steps. GetIfcObjectType first tries PreGetIfcObjectType, which covers hierarchy nodes, the
 * mapping file and an explicit "IfcEntityType" property. It then tries the host-specific
 * SpecificGetIfcObjectType of the subclass, and finally PostGetIfcObjectType; the first non-null
 * answer wins. Free-text property values are turned into IFC names by keyword matching in
 * GetIfcTypeFromTypeString, while GetExactIfcTypeFromTypeString checks exact names. The mapping
 * file is static and shared by every deducer; ExportFullHierarchy belongs to each instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using amazon.lib;

using ExportToIFC.Common.Mapping;
using ExportToIFC.Evvirel.Extensions;

using static ralveto.Project.Props5;
using ralveto.ProjectExtensions.Hierarchy;
using vim;
using static vim.ArgsExportIFC;

namespace ExportToIFC.IFC.TypeDeducing
{
    /// <summary>
    /// This class is intended to deduce IFC type from the provided hierarchy object.
    /// It must be specialized only for case when the ItemAttributes are no enough
    /// to determine the correct IFC type.
    /// </summary>
    public abstract class BaseIfcTypeDeducer
    {
        /// <summary>
        /// Returned as a fallback in several places and also by the keyword matcher for "building
        /// element part". Despite the Leaf/Branch naming, the two constants are chosen by different
        /// rules in each method, so check the caller before swapping them.
        /// </summary>
        private const string DefaultLeafObjectIfcEntityType = "IfcBuildingElementPart";
        /// <summary>
        /// Used as the generic fallback, including for any unrecognized name passed to
        /// GetExactIfcTypeFromTypeString.
        /// </summary>
        private const string DefaultBranchObjectIfcEntityType = "IfcBuildingElementProxy";
        /// <summary>
        /// Loaded once when the type is first used, and shared by all deducer instances. It may be
        /// null, and every use checks for that.
        /// </summary>
        private static IfcTypeMappingFile MappingFromFile { get; }
        /// <summary>
        /// Read only in PreGetIfcObjectType, where it decides between the two default types for a
        /// HierarchyObject.
        /// </summary>
        protected bool ExportFullHierarchy { get; }

        static BaseIfcTypeDeducer()
        {
            // FromFile may return null, so the log line is written only when a mapping was
            // actually loaded.
            MappingFromFile = IfcTypeMappingFile.FromFile();
            if (MappingFromFile != null)
                Log.Write("Use existing mapping from file");
        }

        protected BaseIfcTypeDeducer(bool exportFullHierarchy)
        {
            ExportFullHierarchy = exportFullHierarchy;
        }

        public string GetIfcObjectType(IFCType ifcVersion, IObject obj)
        {
            // The order matters: generic pre-checks, then host-specific rules, then generic
            // fallbacks. PostGetIfcObjectType ends with a constant return, so this method never
            // yields null.
            return PreGetIfcObjectType(obj, ifcVersion) ??
                   SpecificGetIfcObjectType(obj, ifcVersion) ??
                   PostGetIfcObjectType(obj, ifcVersion);
        }

        protected string PreGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {
            // A HierarchyObject is answered here and never reaches the mapping file or the
            // properties. For example, with ExportFullHierarchy true and Item.id 5, Item.right 9,
            // the result is IfcBuildingElementPart. With id 5 and right 5, or with the flag false,
            // the result is IfcBuildingElementProxy.
            if (obj is HierarchyObject)
                return (obj.Item.id != obj.Item.right && ExportFullHierarchy)
                    ? DefaultLeafObjectIfcEntityType
                    : DefaultBranchObjectIfcEntityType;
            // The mapping file takes precedence over any IfcEntityType property on the object.
            if (TryGetMappedIfcType(obj, out var resultType))
                return resultType;

            // Returning null here lets GetIfcObjectType move on to the subclass step.
            return TryGetIfcTypeFromProperties(obj, ifcVersion, out resultType) ? resultType : null;
        }

        /// <summary>
        /// Implementations return null to defer to PostGetIfcObjectType; a non-null value ends the
        /// chain.
        /// </summary>
        protected abstract string SpecificGetIfcObjectType(IObject obj, IFCType ifcVersion);

        /// <summary>
        /// Tries three property sources from most to least specific, then falls back to a default.
        /// </summary>
        protected static string PostGetIfcObjectType(IObject obj, IFCType ifcVersion)
        {
            // This pass covers the element category, scene base names, the type properties and
            // evvirel_name, in that priority.
            if (TryGetIfcTypeFromPriorProperties(obj, ifcVersion, out var resultType))
                return resultType;
            if (TryGetIfcTypeFromNotPriorProperties(obj, ifcVersion, out resultType))
                return resultType;
            // Reached only when neither of the previous passes matched any keyword.
            if (TryGetIfcTypeFromNameProperty(obj, ifcVersion, out resultType))
                return resultType;
            // This is the final fallback and always yields a value. Hierarchy objects get the
            // proxy type here, and all other objects get the part type.
            return obj is HierarchyObject ? DefaultBranchObjectIfcEntityType : DefaultLeafObjectIfcEntityType;
        }

        protected static bool TryGetIfcTypeFromProperty(IObject obj, IFCType ifcVersion, string propCategory, string propertyName, out string ifcType)
        {
            // When a category is given, both the category display name and the property display
            // name must match. Otherwise only the property display name is compared. With
            // duplicate properties, the first one in Properties is used.
            var property = !string.IsNullOrEmpty(propCategory) 
                            ? obj.Properties.FirstOrDefault(p => p.Attrib.category_display_name == propCategory && p.Attrib.display_name == propertyName) 
                            : obj.Properties.FirstOrDefault(p => p.Attrib.display_name == propertyName);
            // A missing property or a null value makes the method fail so that the caller can try
            // its next source.
            if (property is null || property.Value?.AsObject is null) {
                ifcType = null;
                return false;
            }

            string value = property.Value.AsObject.ToString();
            // The value is matched by keyword, not exact name, so for example "Concrete Beam 300"
            // gives IfcBeam. A value containing no known keyword gives false.
            ifcType = GetIfcTypeFromTypeString(ifcVersion, value);
            return ifcType is not null;
        }

        /// <summary>
        /// Matches lower-cased substrings in a fixed order and returns on the first hit, so the
        /// order of the checks decides ambiguous text. A null, empty or whitespace string, or a
        /// string with no known keyword, gives null.
        /// </summary>
        protected static string GetIfcTypeFromTypeString(IFCType ifcType, string typeString)
        {
            if (string.IsNullOrWhiteSpace(typeString)) return null;

            var typeLowerInvariant = typeString.ToLowerInvariant();

            // Names that are not used for IFC2x3 are tried first for other schemas. For example,
            // "Steel Beam Standard" gives IfcBeamStandardCase for IFC4 but IfcBeam for IFC2x3.
            if (ifcType != IFCType.IFC2x3)
            {
                // "standard" alone matches nothing in this block; it needs one of the element
                // words below. Only "wall standard" is handled later, for every schema.
                if (typeLowerInvariant.Contains("standard"))
                {
                    if (typeLowerInvariant.Contains("beam")) return "IfcBeamStandardCase";
                    if (typeLowerInvariant.Contains("column")) return "IfcColumnStandardCase";
                    if (typeLowerInvariant.Contains("door")) return "IfcDoorStandardCase";
                    if (typeLowerInvariant.Contains("member")) return "IfcMemberStandardCase";
                    if (typeLowerInvariant.Contains("opening")) return "IfcOpeningStandardCase";
                    if (typeLowerInvariant.Contains("plate")) return "IfcPlateStandardCase";
                    if (typeLowerInvariant.Contains("slab")) return "IfcSlabStandardCase";
                    if (typeLowerInvariant.Contains("window")) return "IfcWindowStandardCase";
                }
                if (typeLowerInvariant.Contains("chimney")) return "IfcChimney";
                if (typeLowerInvariant.Contains("civil") && typeLowerInvariant.Contains("element")) return "IfcCivilElement";
                // Any word starting with "topograph" (topography, topographic) gives
                // IfcGeographicElement.
                if (typeLowerInvariant.Contains("topograph")) return "IfcGeographicElement";
                if (typeLowerInvariant.Contains("discrete") && typeLowerInvariant.Contains("accessory")) return "IfcDiscreteAccessory";
                // "elemented" with anything other than slab or wall falls through to the general
                // checks.
                if (typeLowerInvariant.Contains("elemented"))
                {
                    if (typeLowerInvariant.Contains("slab")) return "IfcSlabElementedCase";
                    if (typeLowerInvariant.Contains("wall")) return "IfcWallElementedCase";
                }
                if (typeLowerInvariant.Contains("shading") && typeLowerInvariant.Contains("device")) return "IfcShadingDevice";
                if (typeLowerInvariant.Contains("spatial"))
                {
                    if (typeLowerInvariant.Contains("zone")) return "IfcSpatialZone";
                    if (typeLowerInvariant.Contains("external") && typeLowerInvariant.Contains("element")) return "IfcExternalSpatialElement";
                }
                if (typeLowerInvariant.Contains("tendon") && typeLowerInvariant.Contains("anchor")) return "IfcTendonAnchor";
                if (typeLowerInvariant.Contains("voiding") && typeLowerInvariant.Contains("feature")) return "IfcVoidingFeature";
            }

            // "room" is checked before everything else, so for example "Room Beam" gives IfcSpace.
            if (typeLowerInvariant.Contains("room"))    return "IfcSpace";
            // Checked before "column", so "Beam Column" gives IfcBeam.
            if (typeLowerInvariant.Contains("beam"))    return "IfcBeam";
            // Both words are required; "building element" with neither part nor proxy falls
            // through to the later checks.
            if (typeLowerInvariant.Contains("building") && typeLowerInvariant.Contains("element"))
            {
                if (typeLowerInvariant.Contains("part"))  return DefaultLeafObjectIfcEntityType;
                if (typeLowerInvariant.Contains("proxy")) return  DefaultBranchObjectIfcEntityType;
            }
            if (typeLowerInvariant.Contains("column"))  return "IfcColumn";
            if (typeLowerInvariant.Contains("covering")) return "IfcCovering";
            // This comes before the "wall" check, so "Curtain Wall" gives IfcCurtainWall and not
            // IfcWall.
            if (typeLowerInvariant.Contains("curtain")) return "IfcCurtainWall";
            if (typeLowerInvariant.Contains("door"))    return "IfcDoor";
            // "distribution" with "element" but no chamber, control or flow keyword, and no
            // "port", falls through.
            if (typeLowerInvariant.Contains("distribution"))
            {
                if (typeLowerInvariant.Contains("element"))
                {
                    if (typeLowerInvariant.Contains("chamber"))  return "IfcDistributionChamberElement";
                    if (typeLowerInvariant.Contains("control"))  return "IfcDistributionControlElement";
                    if (typeLowerInvariant.Contains("flow"))    return "IfcDistributionFlowElement";
                }
                if (typeLowerInvariant.Contains("port")) return "IfcDistributionPort";
            }
            // "opening" without "element" is not matched here. Outside the non-IFC2x3 "standard"
            // block, it matches nothing.
            if (typeLowerInvariant.Contains("element"))
            {
                if (typeLowerInvariant.Contains("assembly"))  return "IfcElementAssembly";
                if (typeLowerInvariant.Contains("opening"))  return "IfcOpeningElement";
            }
            if (typeLowerInvariant.Contains("energy") && typeLowerInvariant.Contains("conversion") && typeLowerInvariant.Contains("device")) return "IfcEnergyConversionDevice";
            // "Mechanical Fastener" gives IfcMechanicalFastener; any other text containing
            // "fastener" gives IfcFastener.
            if (typeLowerInvariant.Contains("fastener"))
            {
                if (!typeLowerInvariant.Contains("mechanical"))  return "IfcFastener";
                return "IfcMechanicalFastener";
            }
            // "flow device" with no moving, storage or treatment keyword can still match
            // controller, fitting, segment or terminal below.
            if (typeLowerInvariant.Contains("flow"))
            {
                if (typeLowerInvariant.Contains("device"))
                {
                    if (typeLowerInvariant.Contains("moving"))                return "IfcFlowMovingDevice";
                    if (typeLowerInvariant.Contains("storage"))               return "IfcFlowStorageDevice";
                    if (typeLowerInvariant.Contains("treatment"))             return "IfcFlowTreatmentDevice";
                }
                if (typeLowerInvariant.Contains("controller"))                return "IfcFlowController";
                if (typeLowerInvariant.Contains("fitting"))                    return "IfcFlowFitting";
                if (typeLowerInvariant.Contains("segment"))                    return "IfcFlowSegment";
                if (typeLowerInvariant.Contains("terminal"))                  return "IfcFlowTerminal";
            }
            if (typeLowerInvariant.Contains("footing"))                       return "IfcFooting";
            // These four checks map furnishing-like words to one entity. "counter" and "cabinet"
            // are plain substrings, so any text containing them matches.
            if (typeLowerInvariant.Contains("furnishing") && typeLowerInvariant.Contains("element"))          return "IfcFurnishingElement";
            if (typeLowerInvariant.Contains("furniture"))                     return "IfcFurnishingElement";
            if (typeLowerInvariant.Contains("cabinet"))                       return "IfcFurnishingElement";
            if (typeLowerInvariant.Contains("counter"))                       return "IfcFurnishingElement";
            if (typeLowerInvariant.Contains("member"))                        return "IfcMember";
            if (typeLowerInvariant.Contains("pile"))                          return "IfcPile";
            if (typeLowerInvariant.Contains("plate"))                         return "IfcPlate";
            // This is a plain substring test, so "Handrail" and "Guardrail" also give IfcRailing.
            if (typeLowerInvariant.Contains("rail") || typeLowerInvariant.Contains("baluster"))               return "IfcRailing";
            if (typeLowerInvariant.Contains("ramp"))
            {
                if (!typeLowerInvariant.Contains("flight"))                   return "IfcRamp";
                return "IfcRampFlight";
            }
            if (typeLowerInvariant.Contains("reinforcing"))
            {
                if (typeLowerInvariant.Contains("bar"))                       return "IfcReinforcingBar";
                if (typeLowerInvariant.Contains("mesh"))                      return "IfcReinforcingMesh";
            }
            // Checked before roof and slab, so "Roof Floor" gives IfcSlab.
            if (typeLowerInvariant.Contains("floor") || typeLowerInvariant.Contains("ceiling"))              return "IfcSlab";
            if (typeLowerInvariant.Contains("roof"))                          return "IfcRoof";
            if (typeLowerInvariant.Contains("slab"))                          return "IfcSlab";
            // "Parking Space" is excluded, and with no other keyword it ends as null.
            if (typeLowerInvariant.Contains("space") && !typeLowerInvariant.Contains("parking"))                          return "IfcSpace";
            if (typeLowerInvariant.Contains("stair"))
            {
                if (!typeLowerInvariant.Contains("flight"))                   return "IfcStair";
                return "IfcStairFlight";
            }
            if (typeLowerInvariant.Contains("tendon"))                        return "IfcTendon";
            if (typeLowerInvariant.Contains("geographic") && typeLowerInvariant.Contains("element"))           return "IfcGeographicElement";
            if (typeLowerInvariant.Contains("transport") && typeLowerInvariant.Contains("element"))            return "IfcTransportElement";
            // Every curtain wall has already been matched above. "wall" with "standard" gives
            // IfcWallStandardCase for every schema, including IFC2x3.
            if (typeLowerInvariant.Contains("wall"))
            {
                if (!typeLowerInvariant.Contains("standard"))                 return "IfcWall";
                return "IfcWallStandardCase";
            }
            if (typeLowerInvariant.Contains("window"))                        return "IfcWindow";
            // Checked last of all, so any earlier keyword in the same text wins over "insulation".
            if (typeLowerInvariant.Contains("insulation"))                    return "IfcCovering";

            // A null result tells callers to try their next property or source.
            return null;
        }

        /// <summary>
        /// Unlike the keyword matcher, this method matches exact, case-sensitive names. Any name it
        /// does not know, including lower-case spellings, becomes IfcBuildingElementProxy, so the
        /// result is never null.
        /// </summary>
        protected static string GetExactIfcTypeFromTypeString(IFCType ifcVersion, string typeString)
        {
            // These names are accepted only when not exporting to IFC2x3; for IFC2x3 they fall
            // to the default.
            if (ifcVersion != IFCType.IFC2x3)
            {
                // These names are accepted only for schemas other than IFC2x3. For IFC2x3 they
                // reach the second switch and end as the default proxy type.
                switch (typeString)
                {
                    case "IfcBeamStandardCase":
                    case "IfcDoorStandardCase":
                    case "IfcSlabStandardCase":
                    case "IfcColumnStandardCase":
                    case "IfcMemberStandardCase":
                    case "IfcWindowStandardCase":
                    case "IfcOpeningStandardCase":
                    case "IfcPlateStandardCase":
                    case "IfcGeographicElement":
                    case "IfcDiscreteAccessory":
                    case "IfcSlabElementedCase":
                    case "IfcWallElementedCase":
                    case "IfcChimney":
                    case "IfcCivilElement":
                    case "IfcTendonAnchor":
                    case "IfcShadingDevice":
                    case "IfcSpatialZone":
                    case "IfcExternalSpatialElement":
                    case "IfcVoidingFeature":
                        return typeString;
                }
            }
            // These names are accepted for every schema.
            switch (typeString)
            {
                case "IfcBeam":
                case "IfcDoor":
                case "IfcPile":
                case "IfcRamp":
                case "IfcRoof":
                case "IfcSlab":
                case "IfcWall":
                case DefaultLeafObjectIfcEntityType:
                case "IfcFlowTreatmentDevice":
                case DefaultBranchObjectIfcEntityType:
                case "IfcColumn":
                case "IfcMember":
                case "IfcTendon":
                case "IfcWindow":
                case "IfcCovering":
                case "IfcFastener":
                case "IfcCurtainWall":
                case "IfcFlowFitting":
                case "IfcFlowSegment":
                case "IfcStairFlight":
                case "IfcDistributionChamberElement":
                case "IfcDistributionControlElement":
                case "IfcDistributionFlowElement":
                case "IfcDistributionPort":
                case "IfcFlowMovingDevice":
                case "IfcTransportElement":
                case "IfcWallStandardCase":
                case "IfcElementAssembly":
                case "IfcReinforcingMesh":
                case "IfcOpeningElement":
                case "IfcFlowController":
                case "IfcReinforcingBar":
                case "IfcEnergyConversionDevice":
                case "IfcMechanicalFastener":
                case "IfcFlowStorageDevice":
                case "IfcFurnishingElement":
                case "IfcFlowTerminal":
                case "IfcFooting":
                case "IfcRailing":
                case "IfcPlate":
                case "IfcSpace":
                case "IfcStair":
                case "IfcRampFlight":
                    return typeString;
                // For example, "IfcSite" or "ifcwall" both end here as IfcBuildingElementProxy.
                default:
                    // return default value
                    return DefaultBranchObjectIfcEntityType;
            }


        }

        /// <summary>
        /// Tries to get mapped IfcType either from IfcTypeWrite tag,
        /// or from loaded file if present.
        /// </summary>
        /// <param name="obj">Hierarchy Entity</param>
        /// <param name="type">Mapped Type (null if not found)</param>
        /// <returns>True if type found, False otherwise</returns>
        protected static bool TryGetMappedIfcType(IObject obj, out string type)
        {
            // When no mapping file was loaded, the method fails and the caller moves on to the
            // properties.
            if (MappingFromFile != null)
            {
                // When the file turns type assignment off, every object gets a default and the
                // properties are never read. A RegularObject with a Parent gets the part type, and
                // any other object, including one with no parent, gets the proxy type. Returning
                // true stops PreGetIfcObjectType here.
                if (!MappingFromFile.AssignTypes)
                {
                    var asRegularObject = obj as RegularObject;
                    type = asRegularObject?.Parent != null ? DefaultLeafObjectIfcEntityType : DefaultBranchObjectIfcEntityType;
                    return true;
                }

                // Objects that the file does not cover fall through and fail, which lets the
                // property-based steps run.
                if (MappingFromFile.TryGetTypeFor(obj, out type))
                    return true;
            }

            type = null;
            return false;
        }

        /// <summary>
        /// Tries to get IfcType from ifc_entity_type property if present.
        /// </summary>
        /// <param name="obj">Hierarchy Entity</param>
        /// <param name="type">Detected Type (null if not found)</param>
        /// <returns>True if type found, False otherwise</returns>
        protected static bool TryGetIfcTypeFromProperties(IObject obj, IFCType ifcVersion, out string type)
        {
            // Only the first property with this display name counts, and it is read through
            // Value.String rather than AsObject.
            var ifcEntityTypeAttrib = obj.Properties.FirstOrDefault(attrib => attrib.Attrib.display_name == "IfcEntityType");
            // A missing property, a null value or an empty string makes the method fail.
            if (!string.IsNullOrEmpty(ifcEntityTypeAttrib?.Value?.String))
            {
                // The exact-name mapping turns an unrecognized name into the proxy type, so a
                // non-empty IfcEntityType always produces some type here.
                type = GetExactIfcTypeFromTypeString(ifcVersion, ifcEntityTypeAttrib!.Value.String);

                // Fixed to ignore IfcSite because viz forces to treat all objects as sites
                return !(type.Equals("IfcSite") && obj is RegularObject);
            }

            type = null;
            return false;
        }

        /// <summary>
        /// Tries to get IfcType from prior properties if present.
        /// </summary>
        /// <param name="obj">Hierarchy Entity</param>
        /// <param name="type">Detected Type (null if not found)</param>
        /// <returns>True if type found, False otherwise</returns>
        protected static bool TryGetIfcTypeFromPriorProperties(IObject obj, IFCType ifcVersion, out string type)
        {
            // These four buckets set the priority: they are concatenated in the order declared, so
            // a match in an earlier bucket beats a later one. Within a bucket, the order of
            // Properties decides.
            var valueProperties = new List<AttribValue>();
            var dbValueProperties = new List<AttribValue>();
            var revitProperties = new List<AttribValue>();
            var evvirelProperties = new List<AttribValue>();

            // Properties with a null Attrib or a null value are skipped, so they never reach a
            // bucket.
            foreach (var p in obj.Properties)
            {
                var propValue = p?.Value?.AsObject?.ToString();
                if (p?.Attrib is null || propValue is null)
                    continue;

                switch (p.Attrib.category_name)
                {
                    // For this category, three attribute names go to three different buckets; any
                    // other name in it is ignored.
                    case "LcOaNode":
                        if (p.Attrib.name == "LcRevitPropertyElementCategory")
                            valueProperties.Add(p);
                        else if (p.Attrib.name == "LcOaSceneBaseClassUserName")
                            dbValueProperties.Add(p);
                        else if (p.Attrib.name == "LcOaSceneBaseUserName")
                            revitProperties.Add(p);
                        break;
                    case "evvirel":
                        if (p.Attrib.name == "evvirel_name")
                            evvirelProperties.Add(p);
                        break;
                    default:
                        // For any other category, a property is taken when its name is
                        // "LcRevitData_Type" or its display name is Constants.TypeDisplayName.
                        if (p.Attrib.name == "LcRevitData_Type" || p.Attrib.display_name == Constants.TypeDisplayName)
                            revitProperties.Add(p);
                        break;
                }
            }

            // check base value properties
            var prioredValuePropertyWithType = from p in valueProperties.Concat(dbValueProperties).Concat(revitProperties).Concat(evvirelProperties)
                select GetIfcTypeFromTypeString(ifcVersion, p?.Value?.AsObject?.ToString());

            // The LINQ query is lazy, so keyword matching runs only until the first non-null
            // result. For example, a category value "Walls" beats an evvirel_name of "Beam 1" and
            // gives IfcWall.
            foreach (var t in prioredValuePropertyWithType)
            {
                if (t is not null)
                {
                    type = t;
                    return true;
                }
            }

            type = null;
            return false;
        }

        /// <summary>
        /// Tries to get IfcType from not prior properties if present.
        /// </summary>
        /// <param name="obj">Hierarchy Entity</param>
        /// <param name="type">Detected Type (null if not found)</param>
        /// <returns>True if type found, False otherwise</returns>
        protected static bool TryGetIfcTypeFromNotPriorProperties(IObject obj, IFCType ifcVersion, out string type)
        {
            // The filtered list is built once and reused by both passes below.
            var valuePropertiesWithType = obj.Properties.Where(p => p?.Attrib != null && p?.Value?.AsObject != null).ToList();

            foreach (var p in valuePropertiesWithType)
            {
                var propValue = p?.Value?.AsObject?.ToString();
                if (p?.Attrib == null || propValue == null)
                    continue;
                // First pass: only properties whose category name or category display name is
                // exactly Constants.TypeDisplayName.
                if (p.Attrib.category_name != Constants.TypeDisplayName && p.Attrib.category_display_name != Constants.TypeDisplayName)
                    continue;

                var t = GetIfcTypeFromTypeString(ifcVersion, propValue);
                if (t != null)
                {
                    type = t;
                    return true;
                }
            }

            // Second, broader pass. It runs only when no exact type-category property gave a
            // keyword match.
            foreach (var p in valuePropertiesWithType)
            {
                var propValue = p?.Value?.AsObject?.ToString(); 
                if (p?.Attrib == null || propValue == null)
                    continue;
                // A property is kept when its category name is "LcOaSceneBaseUserName", its
                // category display name is the category or item-name constant, or either category
                // name contains Constants.TypeDisplayName. All other properties are skipped.
                if (p.Attrib.category_name != "LcOaSceneBaseUserName" && p.Attrib.category_display_name != Constants.CategoryDisplayName
                    && p.Attrib.category_display_name != Constants.ItemNameDisplayName
                    && !(!string.IsNullOrEmpty(p.Attrib.category_name) && p.Attrib.category_name.Contains(Constants.TypeDisplayName)
                      || !string.IsNullOrEmpty(p.Attrib.category_display_name) && p.Attrib.category_display_name.Contains(Constants.TypeDisplayName)))
                    continue;

                var t = GetIfcTypeFromTypeString(ifcVersion, propValue);
                if (t != null)
                {
                    type = t;
                    return true;
                }
            }

            type = null;
            return false;
        }

        /// <summary>
        /// Tries to get IfcType from item name props
        /// </summary>
        /// <param name="obj">Hierarchy Entity</param>
        /// <param name="type">Detected Type (null if not found)</param>
        /// <returns>True if type found, False otherwise</returns>
        protected static bool TryGetIfcTypeFromNameProperty(IObject obj, IFCType ifcVersion, out string type)
        {
            // Only properties in category "evvirel" named "evvirel_name" are considered; the first
            // one whose value contains a keyword decides.
            foreach (var p in obj.Properties)
            {
                var propValue = p?.Value?.AsObject?.ToString(); 
                if (p?.Attrib == null || propValue == null)
                    continue;
                if (p.Attrib.category_name != "evvirel" || p.Attrib.name != "evvirel_name")
                    continue;

                var t = GetIfcTypeFromTypeString(ifcVersion, propValue);
                if (t != null)
                {
                    type = t;
                    return true;
                }
            }

            type = null;
            return false;
        }
    }
}
