/*
 * Turns Revit documents, element types and elements into attribute records stored against integer
 * item ids in the shared entity storage. ExportEntityAttributes either writes only a type and a
 * name, or runs the full element path: ownership, id, name, phases, every parameter and door arcs.
 * ExportRevitTypeEntityAttributes runs the same parameter walk under one fixed type group.
 * AddNativeProperty converts each parameter by its storage type, mapping double and integer specs
 * to value types through the static DefinitionUnitTypes table, which LoadDefinitionUnitTypes must
 * fill before any export. _currentUnits is set only for the span of one element or type export,
 * and one reused TempAttrib carries each property to storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using static ralveto.Utils;
using amazon.lib;
using ralveto.db;
using vim;
using vimexp;
using PellaTia;
using Document = Autodesk.Revit.DB.Document;
using Units = Autodesk.Revit.DB.Units;

namespace GarveNia
{
    public sealed class RevitEntityExport : EntityExport
    {
        /// <summary>
        /// Unit settings of the current document. They are set at the start of ExportElementProps
        /// and ExportRevitTypeEntityAttributes and reset to null in their finally blocks;
        /// ParseDoubleParams formats fallback text with them.
        /// </summary>
        private Units _currentUnits;
        /// <summary>
        /// Label for the phase id key, looked up on the first ExportPhaseInfo call of this instance
        /// and reused afterwards.
        /// </summary>
        private string _idKey;
        /// <summary>
        /// Fixed at construction from the log flags. When true, double parameters that fall back to
        /// text are sampled into UnitTypeStats and PrintUnitStats writes them out.
        /// </summary>
        private readonly bool _collectDoubleStringProps;

        /// <summary>
        /// These two labels are shared by all instances and filled by the first constructor that
        /// finds them null.
        /// </summary>
        private static string _identityDataGroupName;
        private static string _fabricationServiceName;

        [ThreadStatic]
        private static System.Text.StringBuilder _stringBuilder;

        /// <summary>
        /// Maps element ids to text written under the identity-data group. It starts empty, and
        /// SetFabricationPartsName swaps in the caller's dictionary reference.
        /// </summary>
        private Dictionary<ElementId, string> _fabricationPartsName;

        /// <summary>
        /// Captures the document details now; the returned exporter writes them later when Export
        /// is called with an item id.
        /// </summary>
        public static IModelAttributesExporter CreateModelAttributesExporter(Document doc, string docPathName,
            string linkNum, bool? mirrored) => new RevitModelAttributesExporter(doc, docPathName, linkNum, mirrored);

        /// <summary>
        /// Holds one document's name, path, link number and mirror flag until Export. Export casts
        /// its argument to RevitEntityExport, so any other EntityExport subtype throws
        /// InvalidCastException.
        /// </summary>
        private sealed class RevitModelAttributesExporter : IModelAttributesExporter
        {
            private Document Doc { get; }
            private string DocPathName { get; }
            private string LinkNum { get; }
            private bool? Mirrored { get; }

            public RevitModelAttributesExporter(Document doc, string docPathName, string linkNum, bool? mirrored)
            {
                Doc = doc;
                DocPathName = docPathName;
                LinkNum = linkNum;
                Mirrored = mirrored;
            }

            public void Export(EntityExport entityExport, int itemId) =>
                ((RevitEntityExport) entityExport).ExportDocAttributes(itemId, Doc, DocPathName, LinkNum, Mirrored);
        }

        public RevitEntityExport(EntityStorage storage) : base(storage)
        {
            UnitTypeStats = new Dictionary<string, List<(string paramGroup, int Id)>>();
            _fabricationPartsName = new Dictionary<ElementId, string>();

            // The flag test reads the global settings once, so later changes to RevitLogFlags do
            // not affect an existing instance.
            _collectDoubleStringProps =
                ((ElementInfo.Flags) GlobalConfig.SettingsInstance.RevitLogFlags).HasFlag(ElementInfo.Flags
                    .UnprocessedParams);

            if (_identityDataGroupName == null)
                _identityDataGroupName = LabelUtils.GetLabelForGroup(GroupTypeId.IdentityData);
            if (_fabricationServiceName == null)
                _fabricationServiceName =
                    LabelUtils.GetLabelFor((BuiltInParameter) (-1140973));
        }

        /// <summary>
        /// Shared by every instance and replaced wholesale by each LoadDefinitionUnitTypes call.
        /// ParseDoubleParams and ParseIntParams dereference it, so it must be loaded first.
        /// </summary>
        private static DefinitionUnitTypes DefinitionUnitTypes { get; set; }

        /// <summary>
        /// Built on the first GetNativeName call and kept for the process.
        /// </summary>
        private static Dictionary<BuiltInParameter, string> RevitToNavisBip { get; set; }

        /// <summary>
        /// Keyed by spec catalog string; each list holds at most five sample pairs of
        /// "group.parameter" and element id.
        /// </summary>
        private Dictionary<string, List<(string paramGroup, int Id)>> UnitTypeStats { get; }

        internal void SetFabricationPartsName(Dictionary<ElementId, string> fabricationPartsName) =>
            _fabricationPartsName = fabricationPartsName;

        /// <summary>
        /// Creates a fresh table and loads it for the given version; the result is visible to every
        /// instance at once.
        /// </summary>
        internal static void LoadDefinitionUnitTypes(int? rvt_double_props_version)
        {
            DefinitionUnitTypes = new DefinitionUnitTypes();
            DefinitionUnitTypes.Load(rvt_double_props_version);
        }

        /// <summary>
        /// The label is the file-name part of the path, so "C:\models\a.rvt" gives "a.rvt". If
        /// Path.GetFileName throws, the full string is used instead. The link number is written
        /// only when it is non-empty. The mirror attribute is written as 1L only for true, so null
        /// and false add nothing.
        /// </summary>
        private void ExportDocAttributes(int itemId, Document doc, string docPathName, string linkNum, bool? mirrored)
        {
            if (docPathName == null)
            {
                docPathName = CommonUtils.GetDocName(doc);
            }

            string label;
            try { label = System.IO.Path.GetFileName(docPathName); }
            catch { label = docPathName; }

            if (!String.IsNullOrEmpty(linkNum))
            {
                storage.AddAttribute(itemId, EntityAttributes.RevitLinkNumberAttrib, linkNum);
            }

            storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, label);
            storage.AddAttribute(itemId, EntityAttributes.NwSourceFileNameAttrib, docPathName);
            if (mirrored == true)
            {
                storage.AddAttribute(itemId, EntityAttributes.EvvirelMirroredObjectAttrib, 1L);
            }
        }

        /// <summary>
        /// The elapsed milliseconds are added to the scene's props timing in the finally block,
        /// even when an export step throws. A null type name is stored as "Element".
        /// </summary>
        internal void ExportEntityAttributes(int itemId, Element element, string itemName, string typeName,
            string nullName = "n/a")
        {
            long start = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            try
{
    storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, typeName ?? "Element");

    // A null element, or the pure-display-names flag, gives only a name: itemName when it has
    // non-whitespace text, otherwise GetItemName with nullName as the fallback.
    if (element == null || GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.UsePureDisplayNames))
    {
        var name = string.IsNullOrWhiteSpace(itemName) ? GetItemName(element, nullName) : itemName;
        storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, name);
    }
    else
    {
        // ExportElementProps writes its own name attribute. The fabrication entry is added after
        // it, only for ids present in _fabricationPartsName.
        ExportElementProps(itemId, element, itemName);

        if (_fabricationPartsName.TryGetValue(element.Id, out string fabricationParts))
        {
            // Null category name and key are passed, so only the two display names identify this
            // attribute.
            var att = FillAttib(null, _identityDataGroupName, null, _fabricationServiceName);
            storage.AddAttribute(itemId, att, fabricationParts);
        }
    }
}
finally
{
    DocumentStack.GetCurrentScene().stats.timings.props +=
        DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - start;
}

        }

        /// <summary>
        /// Under the pure-display-names flag it returns before writing anything, though the timing
        /// is still added. Otherwise it writes the type's id and name, then every parameter under
        /// the single "LcRevitData_Type" display group.
        /// </summary>
        internal void ExportRevitTypeEntityAttributes(int itemId, Element element)
        {
            long start = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
            try
            {
                if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.UsePureDisplayNames))
                    return;
                var currentDocument = DocumentStack.GetCurrentDocument();
                _currentUnits = CommonUtils.GetUnits(currentDocument);

                string group = "LcRevitData_Type";
                string displayGroup = Constants.DisplayName("LcRevitData_Type");

                AddNativeProperty(itemId, null, displayGroup, null, "Id",
                    element.Id.ToString(), AttribBase.ValueType.Text);
                AddNativeProperty(itemId, null, displayGroup, "LcOaSceneBaseUserName",
                    Constants.DisplayName("LcOaSceneBaseUserName"),
                    element.Name, AttribBase.ValueType.Text);

                // A non-empty group makes WriteElementProps put every parameter under
                // displayGroup, not under each parameter's own group.
                WriteElementProps(itemId, element, currentDocument, group, displayGroup);
            }
            finally
            {
                _currentUnits = null;
                DocumentStack.GetCurrentScene().stats.timings.props +=
                    DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - start;
            }
        }

        /// <summary>
        /// Stores a sample only while the spec has fewer than five, so the sixth and later
        /// parameters of a spec are dropped. The element id becomes -1 when the parameter has no
        /// element or id.
        /// </summary>
        private void AddUnitStats(string sSpec, Parameter param)
        {
            if (!UnitTypeStats.TryGetValue(sSpec, out var list))
                list = new List<(string, int)>();
            if (list.Count < 5)
            {
                list.Add((GetParamGroupName(param) + "." + param.Definition.Name, (int)(param.Element?.Id?.Value ?? -1))
                    );
                UnitTypeStats[sSpec] = list;
            }
        }

        /// <summary>
        /// Each printed count is at most five, because AddUnitStats caps the lists. Every stored
        /// list has at least one entry, so reading [0] is safe.
        /// </summary>
        internal void PrintUnitStats()
        {
            if (!_collectDoubleStringProps) return;

            using (LogStopwatch.New("double string property units stats"))
                foreach (var st in UnitTypeStats)
                    Log.Write($"{st.Key,-32} : {st.Value.Count} (name: '{st.Value[0].Item1}', id: {st.Value[0].Item2}))");
        }

        /// <summary>
        /// ANGLE, AREA, LENGTH and VOLUME map straight to their value types and leave value null,
        /// so the caller stores the raw double. Other specs are looked up in DefinitionUnitTypes.
        /// Unknown specs become Text, formatted with _currentUnits; if formatting throws, the raw
        /// double's ToString is used.
        /// </summary>
        private AttribBase.ValueType ParseDoubleParams(Parameter param, out string value)
        {
            value = null;
            AttribBase.ValueType valueType;
            ForgeTypeId spec = CommonUtils.GetSpecTypeId(param.Definition);
            string sSpec = CommonUtils.GetTypeCatalogString(spec);
            switch (sSpec)
            {
                case "ANGLE":
                    valueType = AttribBase.ValueType.Angle;
                    break;
                case "AREA":
                    valueType = AttribBase.ValueType.Area;
                    break;
                case "LENGTH":
                    valueType = AttribBase.ValueType.Length;
                    break;
                case "VOLUME":
                    valueType = AttribBase.ValueType.Volume;
                    break;
                default:
                    if (!DefinitionUnitTypes.TryGet(sSpec, out valueType))
                    {
                        valueType = AttribBase.ValueType.Text;
                        try
                        {
                            value = UnitFormatUtils.Format(_currentUnits, spec, param.AsDouble(), false);
                        }
                        catch (Exception)
                        {
                            value = param.AsDouble().ToString();
                        }

                        if (_collectDoubleStringProps)
                            AddUnitStats(sSpec, param);
                    }
                    break;
            }

            return valueType;
        }

        /// <summary>
        /// For an unknown spec the value-string becomes Text, but an empty or null string turns it
        /// into Number so the caller stores the raw integer. A known View type is stored as Number.
        /// Any other known type is logged once and returned unchanged, and the caller stores the
        /// raw integer under it.
        /// </summary>
        private AttribBase.ValueType ParseIntParams(Parameter param, out string value)
        {
            value = null;
            string sSpec = CommonUtils.GetTypeCatalogString(CommonUtils.GetSpecTypeId(param.Definition));
            if (!DefinitionUnitTypes.TryGet(sSpec, out var valueType))
            {
                valueType = AttribBase.ValueType.Text;
                value = param.AsValueString();
                if (String.IsNullOrEmpty(value))
                    valueType = AttribBase.ValueType.Number;
            }
            else
            {
                if (valueType == AttribBase.ValueType.View)
                    valueType = AttribBase.ValueType.Number;
                else
                    Log.WriteOnce($"unexpected int type: '{valueType}'");
            }

            return valueType;
        }

        /// <summary>
        /// Listed parameters map to fixed names, and two of the keys share one name. Any other key
        /// gives a name built from its numeric value, so key -5 gives "lcldrevit_parameter_-5".
        /// </summary>
        private static string GetNativeName(BuiltInParameter key)
        {
            if (RevitToNavisBip == null)
                RevitToNavisBip = new Dictionary<BuiltInParameter, string>
                {
                    { (BuiltInParameter) (-1140362), "LcRevitPropertyElementCategory" },
                    { (BuiltInParameter) (-1002100), "LcRevitPropertyElementId" },
                    { (BuiltInParameter) (-1012110), "LcRevitPropertyElementName" },
                    { (BuiltInParameter) (-1012100), "LcRevitData_Parameter" },
                    { (BuiltInParameter) (-1012101), "LcRevitData_Parameter" },
                };
            if (RevitToNavisBip.TryGetValue(key, out var value))
                return value;
            return $"lcldrevit_parameter_{(int) key}";
        }

        /// <summary>
        /// Refills and returns the single TempAttrib, so each caller must hand it to storage before
        /// the next FillAttib call overwrites it. A null display name is derived from the matching
        /// plain name through Constants.DisplayName.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private AttribBase FillAttib(string category_name, string category_display_name, string key, string keyDisplayName)
        {
            AttribBase attrib = TempAttrib;
            attrib.category_name = category_name;
            attrib.category_display_name = category_display_name ?? Constants.DisplayName(category_name);
            attrib.name = key;
            attrib.display_name = keyDisplayName ?? Constants.DisplayName(key);
            return attrib;
        }

        protected void AddBinaryProperty(int item_id, string category_name, string category_display_name, string key,
            string keyDisplayName, byte[] bytes_val)
        {
            AttribBase attrib = FillAttib(category_name, category_display_name, key, keyDisplayName);
            attrib.value_type = (int) AttribBase.ValueType.Binary;
            storage.AddAttribute(item_id, attrib, bytes_val);
        }

        /// <summary>
        /// Dispatches on storage type. Yes/no integers are stored as Boolean longs, and other
        /// integers go through ParseIntParams. Element ids go through the ElementId case, doubles
        /// through ParseDoubleParams and strings are written as text; unhandled storage types write
        /// nothing.
        /// </summary>
        private void AddNativeProperty(int itemId, string categoryName, string categoryDisplayName, string key,
            string keyDisplayName, Parameter param)
        {
            AttribBase attrib = FillAttib(categoryName, categoryDisplayName, key, keyDisplayName);
            switch (param.StorageType)
            {
                case StorageType.Integer:
                    if (param.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                    {
                        attrib.value_type = (int) AttribBase.ValueType.Boolean;
                        storage.AddAttribute(itemId, attrib, (long) param.AsInteger());
                    }
                    else
                    {
                        attrib.value_type = (int) ParseIntParams(param, out string text);
                        if (attrib.value_type == (int) AttribBase.ValueType.Text)
                            storage.AddAttribute(itemId, attrib, text);
                        else
                            storage.AddAttribute(itemId, attrib, (long) param.AsInteger());
                    }

                    break;

                case StorageType.ElementId:
                {
                    // An invalid id writes nothing. A non-negative id is resolved in the current
                    // document and stored as the element's name, or as its number when no element
                    // is found. A negative id is stored as the parameter's value string.
                    var id = param.AsElementId();
                    if (id != ElementId.InvalidElementId)
                    {
                        if (id.Value >= 0)
                        {
                            var e = DocumentStack.GetCurrentDocument().GetElement(param.AsElementId());
                            attrib.value_type = (int)AttribBase.ValueType.Text;
                            storage.AddAttribute(itemId, attrib, e != null ? e.Name : id.Value.ToString());
                        }
                        else
                        {
                            attrib.value_type = (int) AttribBase.ValueType.Text;
                            storage.AddAttribute(itemId, attrib, param.AsValueString());
                        }
                    }

                    break;
                }
                case StorageType.Double:
                    attrib.value_type = (int) ParseDoubleParams(param, out string value);
                    if (attrib.value_type == (int) AttribBase.ValueType.Text)
                        storage.AddAttribute(itemId, attrib, value);
                    else if (attrib.value_type == (int) AttribBase.ValueType.Angle)
                        storage.AddAttribute(itemId, attrib, param.AsDouble() * 180 / Math.PI);
                    else
                        storage.AddAttribute(itemId, attrib, param.AsDouble());
                    break;

                case StorageType.String:
                {
                    string s = param.AsString();
                    // Null or empty strings write nothing.
                    if (!string.IsNullOrEmpty(s))
                    {
                        attrib.value_type = (int) AttribBase.ValueType.Text;
                        storage.AddAttribute(itemId, attrib, s);
                    }
                }
                    break;
            }
        }

        /// <summary>
        /// Writes every parameter of the phase element under the phase parameter's label, then the
        /// phase id last. A missing phase element logs a warning once, but the id is still written.
        /// </summary>
        private void ExportPhaseInfo(int itemId, BuiltInParameter category, ElementId phaseId)
        {
            string categoryDisplayName = LabelUtils.GetLabelFor(category);

            Element phaseElement = DocumentStack.GetCurrentDocument().GetElement(phaseId);
            if (phaseElement != null)
            {
                var key = GetNativeName(category);
                // The key is non-empty, so WriteElementProps groups all of the phase element's
                // parameters under categoryDisplayName.
                WriteElementProps(itemId, phaseElement, null, key, categoryDisplayName);
            }
            else
                Log.WriteOnce(Log.Lvl.Warning, "phaseElement not found (id={0})", phaseId.ToString());

            // export phase id after all 'phase' properties
            if (_idKey == null)
              _idKey = LabelUtils.GetLabelFor((BuiltInParameter) (-1002100));
            string nativeName = GetNativeName((BuiltInParameter) (-1002100));
            AddNativeProperty(itemId,  null, categoryDisplayName, null, _idKey, phaseId.ToString(), AttribBase.ValueType.Text);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetParamGroupName(Parameter parameter)
        {
            var id = parameter.Definition.GetGroupTypeId();
            return LabelUtils.GetLabelForGroup(id);
        }

        /// <summary>
        /// Only family instances in the door category are handled. A JSON record is stored as UTF-8
        /// binary only when at least one bound arc and a nonzero height were found. Exceptions are
        /// logged and swallowed, so a failing door does not stop the rest of the element's export.
        /// </summary>
        private void WriteDoorAnalitic(int itemId, Element element)
        {
            try
            {
                if (element is FamilyInstance )
                {
                    if (element.Category != null && element.Category.Id.Value == (long) BuiltInCategory.OST_Doors)
                    {
                        var da = new DoorAnalitics((FamilyInstance)element);
                        if (da.Arcs.Count > 0 && da.DoorHeight != 0)
                        {
                            string jsonData = System.Text.Json.JsonSerializer.Serialize(da);
                            AddBinaryProperty(itemId, "Door Analitics", null, "Door Analitics",
                                null, System.Text.Encoding.UTF8.GetBytes(jsonData));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log.WriteError(@"During getting DoorAnalitics exception occurred. ", exception);
            }
        }

        /// <summary>
        /// Holds an arc's center and the unit vectors from that center to each of its two end
        /// points.
        /// </summary>
        internal class ArcAnalitics
        {
            public Vector3d Center { get; set; }

            public Vector3d Dir0 { get; set; }

            public Vector3d Dir1 { get; set; }

            public ArcAnalitics(Arc arc)
            {
                var center = arc.Center;
                Center = CommonUtils.ToVector3d(center);
                Dir0 = CommonUtils.ToVector3d((arc.GetEndPoint(0) - center).Normalize());
                Dir1 = CommonUtils.ToVector3d((arc.GetEndPoint(1) - center).Normalize());
            }
        }


        /// <summary>
        /// Orientation takes the rounded sum of the hand and facing X and Y, turns a zero into 1
        /// and always uses z = 1. Hand (1,0) with facing (0,-1) gives (1,-1,1). Hand (1,0) with
        /// facing (1,0) gives x = 2, which triggers the warning.
        /// </summary>
        internal class DoorAnalitics
        {
            public IList<ArcAnalitics> Arcs { get; set; }

            public double DoorHeight { get; set; }

            public Vector3d Orientation { get; set; }

            public DoorAnalitics(FamilyInstance familyInstance)
            {
                Arcs = new List<ArcAnalitics>();

                var doorSymbol = familyInstance.Symbol;
                var x = Math.Round(familyInstance.HandOrientation.X + familyInstance.FacingOrientation.X);
                var y = Math.Round(familyInstance.HandOrientation.Y + familyInstance.FacingOrientation.Y);
                Orientation = new Vector3d(x == 0 ? 1 : x, y == 0 ? 1 : y, 1);
                if (Orientation.x != -1 && Orientation.x != 1 ||
                    Orientation.y != -1 && Orientation.y != 1)
                {
                    Log.WarningOnce(Log.Lvl.UserInfo, $@"Warning! door's orientation has strange vectors, " +
                                                      $@"HandOrientation {familyInstance.HandOrientation}, " +
                                                      $@"FacingOrientation : {familyInstance.FacingOrientation}");
                }

                // Height comes from the instance, then from its type if it is zero. Arcs are
                // gathered only when the instance has the height parameter, and unbound arcs are
                // skipped.
                var parameter = ((Element) familyInstance).get_Parameter(BuiltInParameter.DOOR_HEIGHT);
                if (parameter != null)
                {
                    DoorHeight = parameter.AsDouble();
                    if (DoorHeight == 0)
                    {
                        parameter = ((Element) doorSymbol).get_Parameter(BuiltInParameter.DOOR_HEIGHT);
                        if (parameter != null)
                            DoorHeight = parameter.AsDouble();
                    }

                    var arcs = ExporterIFCUtils.GetDoor2DArcsFromFamily(doorSymbol.Family);
                    foreach (Arc quarter in arcs)
                    {
                        if (quarter.IsBound)
                            Arcs.Add(new ArcAnalitics(quarter));
                    }
                }
            }
        }

        /// <summary>
        /// Skips null parameters, parameters with no value or definition, one fixed name and one
        /// fixed built-in id. With an empty categoryName each parameter goes under its own group
        /// label; otherwise all go under categoryDisplayName. The workset parameter is written as
        /// the workset name. A failing parameter is logged and the loop continues.
        /// </summary>
        private void WriteElementProps(int itemId, Element element, Document doc, string categoryName = null,
            string categoryDisplayName = null)
        {
            if (doc == null) doc = DocumentStack.GetCurrentDocument();
            string paramGroup;

            foreach (Parameter parameter in element.Parameters)
            {
                try
                {
                    if (parameter == null)
                        continue;
                    if (!parameter.HasValue || parameter.Definition == null)
                        continue;
                    if (parameter.Definition.Name == "Render Appearance Properties")
                        continue;

                    if (parameter.Definition is InternalDefinition inDef)
                    {
                        if (inDef.BuiltInParameter == (BuiltInParameter) (-1140363))
                            continue;
                        string nativeName = GetNativeName(inDef.BuiltInParameter);
                    }
                    else
                    {
                        string nativeName = parameter.Definition.Name;
                    }

                    string displayName = parameter.Definition.Name;

                    if (String.IsNullOrEmpty(categoryName))
                    {
                        paramGroup = GetParamGroupName(parameter);

                        if (parameter.Id.Value == (long) BuiltInParameter.ELEM_PARTITION_PARAM)
                        {
                            string partitionName = CommonUtils.GetWorksetByParameter(parameter, doc);
                            AddNativeProperty(itemId, null, paramGroup, null, displayName, partitionName,
                                AttribBase.ValueType.Text);
                        }
                        else
                            AddNativeProperty(itemId, null, paramGroup, null, displayName, parameter);
                    }
                    else
                    {
                        if (parameter.Id.Value == (long) BuiltInParameter.ELEM_PARTITION_PARAM)
                        {
                            string partitionName = CommonUtils.GetWorksetByParameter(parameter, doc);
                            AddNativeProperty(itemId, null, categoryDisplayName, null, displayName, partitionName,
                                AttribBase.ValueType.Text);
                        }
                        else
                            AddNativeProperty(itemId, null, categoryDisplayName, null, displayName, parameter);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteOnce(@"error getting props for param '" + parameter?.Definition?.Name + @"'");
                    Log.WriteError("WriteElementProps", ex);
                }
            }
        }

        /// <summary>
        /// Writes five worksharing values as text under one group. Any exception is logged once and
        /// skips the values not yet written.
        /// </summary>
        private void ExportOwnershipProps(int itemId, Element element)
        {
            try
            {
                string ownershipKeyPath = Resources.ElementWorksharingInfo;
                ModelUpdatesStatus updateStatus = WorksharingUtils.GetModelUpdatesStatus(element.Document, element.Id);
                AddNativeProperty(itemId, null, ownershipKeyPath, null,
                    Resources.ModelUpdatesStatus, updateStatus.ToString(), AttribBase.ValueType.Text);
                CheckoutStatus checkoutStatus = WorksharingUtils.GetCheckoutStatus(element.Document, element.Id);
                AddNativeProperty(itemId, null, ownershipKeyPath, null,
                    Resources.CheckoutStatus, checkoutStatus.ToString(), AttribBase.ValueType.Text);
                WorksharingTooltipInfo tooltipInfo =
                    WorksharingUtils.GetWorksharingTooltipInfo(element.Document, element.Id);
                AddNativeProperty(itemId, null, ownershipKeyPath, null,
                    Resources.Creator, tooltipInfo.Creator, AttribBase.ValueType.Text);
                AddNativeProperty(itemId, null, ownershipKeyPath, null,
                    Resources.Owner, tooltipInfo.Owner, AttribBase.ValueType.Text);
                AddNativeProperty(itemId, null, ownershipKeyPath, null,
                    Resources.LastChangedBy, tooltipInfo.LastChangedBy, AttribBase.ValueType.Text);
            }
            catch (Exception e)
            {
                Log.WriteOnce("Export ownership propetry exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Order: ownership, id, name, created phase, demolished phase, all parameters, then door
        /// arcs. Ownership runs outside the try, before _currentUnits is set. Other exceptions are
        /// logged rather than rethrown, and the units are always cleared.
        /// </summary>
        private void ExportElementProps(int itemId, Element element, string itemName)
        {
            if (element == null) return;
            var currentDocument = DocumentStack.GetCurrentDocument();
            ExportOwnershipProps(itemId, element);
            try
            {
                _currentUnits = CommonUtils.GetUnits(currentDocument);

                string idGroup = GlobalConfig.SettingsInstance.RevitStoreLocalizedPropGroups
                    ? Resources.ElementId
                    : Constants.ElementIdDisplayName;
                string valueKey = GlobalConfig.SettingsInstance.RevitStoreLocalizedPropGroups
                    ? Resources.LcOaNat64AttributeValue
                    : Constants.ValueDisplayName;

                AddNativeProperty(itemId, null, idGroup, null, valueKey, element.Id.ToString(),
                    AttribBase.ValueType.Text);

                var name = string.IsNullOrWhiteSpace(itemName) ? GetItemName(element) : itemName;
                storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, name);

                // phases
                if (element.CreatedPhaseId != ElementId.InvalidElementId)
                {
                    ExportPhaseInfo(itemId, BuiltInParameter.PHASE_CREATED, element.CreatedPhaseId);
                }
                if (element.DemolishedPhaseId != ElementId.InvalidElementId)
                {
                    ExportPhaseInfo(itemId, BuiltInParameter.PHASE_DEMOLISHED, element.DemolishedPhaseId);
                }

                WriteElementProps(itemId, element, currentDocument);
                WriteDoorAnalitic(itemId, element);
            }
            catch (Exception ex)
            {
                Log.WriteException("PropComponent.Getting", ex);
            }
            finally
            {
                _currentUnits = null;
            }
        }

        /// <summary>
        /// Priority: nullName for a null element, then the family name of a type, then the symbol
        /// name of a family instance, then the element's own name, then nullName. A family instance
        /// with a symbol gets the symbol name even when its own name differs.
        /// </summary>
        private static string GetItemName(Element element, string nullName = "Unknown")
        {
            if (element == null) return nullName;
            if(element is ElementType et && !string.IsNullOrEmpty(et.FamilyName))
                return et.FamilyName;
            if (element is FamilyInstance fi && fi.Symbol != null)
                return fi.Symbol.Name;
            if (!string.IsNullOrEmpty(element.Name))
                return element.Name;
            return nullName;
        }
    }


    
}
