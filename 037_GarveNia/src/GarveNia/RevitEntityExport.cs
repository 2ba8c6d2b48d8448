/*
 * Turns Revit elements, element types and documents into item attributes in an EntityStorage.
 * ExportEntityAttributes is the main entry point: it writes the type and the name, then
 * ExportElementProps adds worksharing status, the element id, the name, phases, every readable
 * parameter and, for doors, a JSON blob of swing arcs. Each parameter goes through
 * AddNativeProperty, which picks a value type from the parameter's storage type and uses
 * ParseIntParams or ParseDoubleParams. Both of those need LoadDefinitionUnitTypes to have run
 * first. _currentUnits is set only while ExportElementProps or ExportRevitTypeEntityAttributes
 * runs, and their finally blocks clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Text.Json;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitToVimBase;
using amazon.lib;
using static ralveto.Utils;
using ralveto.db;
using vimexp;
using ralveto;
using vim;
using System.Runtime.CompilerServices;

namespace GarveNia
{
	public sealed class RevitEntityExport : EntityExport
	{
		#region RevitModelAttributesExporter

		/// <summary>
		/// Holds a document and its link details so the base export can write document attributes
		/// for an item later without knowing about Revit types.
		/// </summary>
		sealed class RevitModelAttributesExporter : IModelAttributesExporter
		{
			Document Doc { get; }
			string DocPathName { get; }
			string LinkNum { get; }
			bool? Mirrored { get; }
			public RevitModelAttributesExporter(Document doc, string docPathName, string linkNum, bool? mirrored)
			{
				Doc = doc;
				DocPathName = docPathName;
				LinkNum = linkNum;
				Mirrored = mirrored;
			}
			/// <summary>
			/// The cast assumes this exporter is only handed a RevitEntityExport; any other
			/// EntityExport throws InvalidCastException.
			/// </summary>
			public void Export(EntityExport entityExport, int itemId)
			{
				((RevitEntityExport)entityExport).ExportDocAttributes(itemId, Doc, DocPathName, LinkNum, Mirrored);
			}
		}
		public static IModelAttributesExporter CreateModelAttributesExporter(Document doc, string docPathName, string linkNum, bool? mirrored)
			=> new RevitModelAttributesExporter(doc, docPathName, linkNum, mirrored);

		#endregion

		Units _currentUnits;

		string _idKey;
		readonly bool _collectDoubleStringProps;

		/// <summary>
		/// These are static, so the first instance's constructor looks the labels up once and every
		/// later instance shares them.
		/// </summary>
		static string _identityDataGroupName;
		static string _fabricationServiceName;

		/// <summary>
		/// Serializable snapshot of an arc: its center and the unit directions from the center to
		/// each end point.
		/// </summary>
		internal class ArcAnalitics
		{
			public Vector3d Center { get; set; }
			public Vector3d Dir0 { get; set; }
			public Vector3d Dir1 { get; set; }

			public ArcAnalitics(Arc arc)
			{
				XYZ center = arc.Center;
				Center = CommonUtils.ToVector3d(center);

				Dir0 = CommonUtils.ToVector3d((arc.GetEndPoint(0) - center).Normalize());
				Dir1 = CommonUtils.ToVector3d((arc.GetEndPoint(1) - center).Normalize());
			}
		}

		/// <summary>
		/// Door data that WriteDoorAnalitic serializes to JSON: the swing arcs from the family, the
		/// door height and a rough quadrant orientation.
		/// </summary>
		internal class DoorAnalitics
		{
			public IList<ArcAnalitics> Arcs { get; set; }
			public double DoorHeight { get; set; }
			public Vector3d Orientation { get; set; }

			public DoorAnalitics(FamilyInstance familyInstance)
			{
				Arcs = new List<ArcAnalitics>();

				FamilySymbol symbol = familyInstance.Symbol;

				// Summing the hand and facing vectors and rounding gives a sign per axis, e.g.
				// hand (1,0) and facing (0,-1) give (1,-1). A component that rounds to 0 is
				// replaced by 1, so hand (1,0) with facing (-1,0) gives x = 1.
				double orientationX = Math.Round(familyInstance.HandOrientation.X + familyInstance.FacingOrientation.X);
				double orientationY = Math.Round(familyInstance.HandOrientation.Y + familyInstance.FacingOrientation.Y);

				Orientation = new Vector3d(
					orientationX == 0 ? 1 : orientationX,
					orientationY == 0 ? 1 : orientationY);

				// Any component other than ±1, such as 2 when both vectors point along +X, is
				// logged once and kept as it is.
				if (Orientation.x != -1 && Orientation.x != 1 || Orientation.y != -1 && Orientation.y != 1)
				{
					Log.WarningOnce($"Warning! door's orientation has strange vectors, HandOrientation {familyInstance.HandOrientation}, FacingOrientation : {familyInstance.FacingOrientation}");
				}

				var param = familyInstance.get_Parameter(BuiltInParameter.DOOR_HEIGHT);
				if (param != null)
				{
					DoorHeight = param.AsDouble();
					// An instance height of zero falls back to the type's DOOR_HEIGHT. A missing
					// instance parameter leaves the height at 0, which makes WriteDoorAnalitic
					// skip the door.
					if (DoorHeight == 0)
					{
						param = symbol.get_Parameter(BuiltInParameter.DOOR_HEIGHT);
						if (param != null)
						{
							DoorHeight = param.AsDouble();
						}
					}
				}

				var arcs = ExporterIFCUtils.GetDoor2DArcsFromFamily(symbol.Family);
				foreach (Arc arc in arcs)
				{
					// Unbound curves have no end points, so only bound arcs are kept.
					if (arc.IsBound)
						Arcs.Add(new ArcAnalitics(arc));
				}
			}
		}

		/// <summary>
		/// For each unformatted spec string, holds up to five sample parameters (group.name plus
		/// the owning element id, or -1). AddUnitStats fills it and PrintUnitStats prints it.
		/// </summary>
		IDictionary<string, List<(string, int)>> UnitTypeStats { get; } = new Dictionary<string, List<(string, int)>>();

		/// <summary>
		/// Maps an element id to a fabrication service name. SetFabricationPartsName replaces the
		/// whole map, and ExportEntityAttributes reads it.
		/// </summary>
		Dictionary<ElementId, string> _fabricationPartsName = new Dictionary<ElementId, string>();

		public RevitEntityExport(EntityStorage storage) : base(storage)
		{
			// The double-string statistics are collected only when the DoubleProps log flag is
			// set.
			_collectDoubleStringProps = ((ElementInfo.Flags)GlobalConfig.SettingsInstance.RevitLogFlags).HasFlag(ElementInfo.Flags.DoubleProps);

			if (_identityDataGroupName == null)
			{
				_identityDataGroupName = GetParamGroupName(BuiltInParameterGroup.PG_IDENTITY_DATA);
			}

			if (_fabricationServiceName == null)
			{
				_fabricationServiceName = LabelUtils.GetLabelFor(BuiltInParameter.FABRICATION_PART_SERVICE_NAME);
			}
		}

		static DefinitionUnitTypes DefinitionUnitTypes { get; set; }

		static Dictionary<BuiltInParameter, string> RevitToNavisBip { get; set; }

		internal void SetFabricationPartsName(Dictionary<ElementId, string> fabricationPartsName)
		{
			_fabricationPartsName = fabricationPartsName;
		}

		/// <summary>
		/// ParseDoubleParams and ParseIntParams call TryGet on the static DefinitionUnitTypes,
		/// which stays null until this runs.
		/// </summary>
		internal static void LoadDefinitionUnitTypes(int? rvt_double_props_version)
		{
			DefinitionUnitTypes = new DefinitionUnitTypes();
			DefinitionUnitTypes.Load(rvt_double_props_version);
		}

		void ExportDocAttributes(int itemId, Document doc, string docPathName, string linkNum, bool? mirrored)
		{
			if (docPathName == null)
			{
				docPathName = CommonUtils.GetDocName(doc);
			}

			string docName;
			// Path.GetFileName can throw on a malformed path, in which case the whole string is
			// used as the name. For "C:\Models\a.rvt" the name is "a.rvt".
			try
			{
				docName = Path.GetFileName(docPathName);
			}
			catch
			{
				docName = docPathName;
			}

			if (!String.IsNullOrEmpty(linkNum))
			{
				storage.AddAttribute(itemId, EntityAttributes.RevitLinkNumberAttrib, linkNum);
			}

			storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, docName);
			storage.AddAttribute(itemId, EntityAttributes.NwSourceFileNameAttrib, docPathName);

			// Only a true value writes the flag, as 1L; false and null write nothing.
			if (mirrored == true)
			{
				storage.AddAttribute(itemId, EntityAttributes.EvvirelMirroredObjectAttrib, 1L);
			}
		}

		internal void ExportEntityAttributes(int itemId, Element element, string itemName, string typeName, string nullName = "n/a")
		{

			var stats = DocumentStack.GetCurrentScene().stats;

			var stamp = stats._sw.ElapsedMilliseconds;
			try
			{
				storage.AddAttribute(itemId, EntityAttributes.NwTypeAttrib, typeName ?? "Element");

				// With no element, or in rvtSimple mode, only the name is stored. It falls back to
				// GetItemName, which returns nullName for a null element.
				if (element == null || GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.rvtSimple))
				{
					var name = String.IsNullOrWhiteSpace(itemName) ? GetItemName(element, nullName) : itemName;
					storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, name);
					return;
				}

				ExportElementProps(itemId, element, itemName);
				// Fabrication parts get their service name as an extra attribute in the identity
				// data group, keyed by the localized service name label.
				if (_fabricationPartsName.TryGetValue(element.Id, out string revPartName))
				{
					AttribBase a = FillAttib(null, _identityDataGroupName, null, _fabricationServiceName);
					storage.AddAttribute(itemId, a, revPartName);
				}
			}
			finally
			{
				// The elapsed time is added to the props timing even when an exception leaves the
				// method.
				DocumentStack.GetCurrentScene().stats.timings.props += (stats._sw.ElapsedMilliseconds - stamp);
			}
		}

		internal void ExportRevitTypeEntityAttributes(int itemId, Element element)
		{
			var stats = DocumentStack.GetCurrentScene().stats;
			var stamp = stats._sw.ElapsedMilliseconds;
			const string VimprototypesName = "LcRevitData_Type";
			const string UserNameKey = "LcOaSceneBaseUserName";
			try
			{
				if (GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.rvtSimple))
				{
					return;
				}

				Document doc = DocumentStack.GetCurrentDocument();

				_currentUnits = CommonUtils.GetUnits(doc);

				// The type's properties all go into one category, whose display name comes from
				// the DisplayName extension on the constant rather than from parameter groups.
				string category = VimprototypesName;
				string categoryDisplayName = VimprototypesName.DisplayName();
				AddNativeProperty(itemId, null, categoryDisplayName, null, "Id", element.Id.ToString(), AttribBase.ValueType.String);

				AddNativeProperty(itemId, null, categoryDisplayName, UserNameKey, UserNameKey.DisplayName(), element.Name, AttribBase.ValueType.String);

				// lets see what is in the parameters
				WriteElementProps(itemId, element, doc, category, categoryDisplayName);
			}
			finally
			{
				_currentUnits = null;
				stats.timings.props += (stats._sw.ElapsedMilliseconds - stamp);
			}
		}

		/// <summary>
		/// Keeps at most five samples per spec. A new list is stored only together with its first
		/// sample, so every list in UnitTypeStats has one to five entries.
		/// </summary>
		void AddUnitStats(string sSpec, Parameter param)
		{
			List<(string, int)> cnt;
			if (!UnitTypeStats.TryGetValue(sSpec, out cnt))
			{
				cnt = new List<(string, int)>();
			}
			if (cnt.Count < 5)
			{
				cnt.Add((String.Format("{0}.{1}", GetParamGroupName(param), param.Definition.Name), param.Element?.Id?.IntegerValue ?? -1 ));
				UnitTypeStats[sSpec] = cnt;
			}
		}

		internal void PrintUnitStats()
		{
			if (!_collectDoubleStringProps) return;

			using (LogStopwatch.New("double string property units stats"))
			{
				foreach (KeyValuePair<string, List<(string, int)>> kvp in UnitTypeStats)
				{
					// Value[0] always exists because AddUnitStats never stores an empty list.
					Log.Write(String.Format("{0,-32} : {1} (name: '{2}', id: {3}))", kvp.Key, kvp.Value.Count, kvp.Value[0].Item1, kvp.Value[0].Item2));
				}
			}
		}

		/// <summary>
		/// Maps a double parameter to a value type using its spec's catalog string. Angle, area,
		/// length and volume leave value null so the caller stores the number. Other specs known to
		/// DefinitionUnitTypes keep their mapped type. Anything else becomes a formatted string in
		/// value.
		/// </summary>
		AttribBase.ValueType ParseDoubleParams(Parameter param, out string value)
		{
			value = null;
			AttribBase.ValueType type;

			ForgeTypeId paramTypeId = CommonUtils.GetSpecTypeId(param.Definition);

			string typeCatalogString = CommonUtils.GetTypeCatalogString(paramTypeId);

			switch (typeCatalogString)
			{
				case "ANGLE":
					type = AttribBase.ValueType.Angle;
					break;
				case "AREA":
					type = AttribBase.ValueType.Area;
					break;
				case "LENGTH":
					type = AttribBase.ValueType.Length;
					break;
				case "VOLUME":
					type = AttribBase.ValueType.Volume;
					break;
				default:
					if (DefinitionUnitTypes.TryGet(typeCatalogString, out type))
					{
						// no unit conversion
					}
					else
					{
						type = AttribBase.ValueType.String;
						// Formatting uses _currentUnits. If formatting throws, the raw internal
						// double is written instead, e.g. "3.5" with no unit.
						try { value = UnitFormatUtils.Format(_currentUnits, paramTypeId, param.AsDouble(), false); }
						catch (Exception) { value = param.AsDouble().ToString(); }

						if (_collectDoubleStringProps)
						{
							AddUnitStats(typeCatalogString, param);
						}
					}
					break;
			}
			return type;
		}

		/// <summary>
		/// A spec known to DefinitionUnitTypes returns with value null, so the caller stores the
		/// raw integer. Int32 is mapped to Int; any other mapped type is logged and kept.
		/// </summary>
		AttribBase.ValueType ParseIntParams(Parameter param, out string value)
		{
			value = null;
			AttribBase.ValueType type;
			string specTypeId = CommonUtils.GetTypeCatalogString(CommonUtils.GetSpecTypeId(param.Definition));

			if (DefinitionUnitTypes.TryGet(specTypeId, out type))
			{
				// no unit conversion
				if (type == AttribBase.ValueType.Int32)
				{
					type = AttribBase.ValueType.Int;
				}
				else
				{
					Log.WriteOnce($"unexpected int type: '{type}'");
				}
			}
			else
			{
				type = AttribBase.ValueType.String;
				// An unknown spec uses Revit's display string. If that string is empty, the type
				// switches to Int and the caller stores the raw integer instead.
				value = param.AsValueString();
				if (String.IsNullOrEmpty(value))
				{
					type = AttribBase.ValueType.Int; // work around for representing booleans in Evvirel
				}
			}
			return type;
		}

		/// <summary>
		/// Lazily builds a static map from a few built-in parameters to native names. Any other
		/// parameter gets a generated name: lcldrevit_parameter_ followed by its enum value.
		/// </summary>
		static string GetNativeName(BuiltInParameter key)
		{
			if (RevitToNavisBip is null)
			{
				RevitToNavisBip = new Dictionary<BuiltInParameter, string>
				{
					#region BuiltIns

					{BuiltInParameter.NAV_CATEGORY_PARAM, "LcRevitPropertyElementCategory"},
					{BuiltInParameter.ID_PARAM, "LcRevitPropertyElementId"},
					{BuiltInParameter.NAV_ELEMENTNAME_PARAM, "LcRevitPropertyElementName"},
					{BuiltInParameter.PHASE_CREATED, "LcRevitData_Parameter"},
					{BuiltInParameter.PHASE_DEMOLISHED, "LcRevitData_Parameter"}

					#endregion
				};
			}
			return RevitToNavisBip.TryGetValue(key, out string name) ? name : $"lcldrevit_parameter_{((int)key)}";
		}




		/// <summary>
		/// Overwrites the category and name fields of the object TempAttrib returns, then returns
		/// it. A null display name falls back to the DisplayName of the internal name.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		AttribBase FillAttib(string category_name, string category_display_name, string key, string keyDisplayName)
		{
			var attrib = TempAttrib;

			attrib.category_name = category_name;
			attrib.category_display_name = category_display_name ?? category_name.DisplayName();

			attrib.name = key;
			attrib.display_name = keyDisplayName ?? key.DisplayName(); // "Value" instead of "LcOaNat64AttributeValue"
			return attrib;
		}

		protected void AddBinaryProperty(int item_id, string category_name, string category_display_name, string key, string keyDisplayName, byte[] bytes_val)
		{
			AttribBase attrib = FillAttib(category_name, category_display_name, key, keyDisplayName);
			attrib.value_type = (int)AttribBase.ValueType.Bytes;
			storage.AddAttribute(item_id, attrib, bytes_val);
		}

		/// <summary>
		/// Chooses the value type and value from the parameter's storage type. Yes/No integers are
		/// stored as Bool, other integers go through ParseIntParams, element ids become names,
		/// doubles go through ParseDoubleParams, and non-empty strings stay strings. Empty strings,
		/// invalid ids and StorageType.None store nothing.
		/// </summary>
		void AddNativeProperty(int itemId, string categoryName, string categoryDisplayName, string key, string keyDisplayName, Parameter param)
		{
			AttribBase attrib = FillAttib(categoryName, categoryDisplayName, key, keyDisplayName);

			switch (param.StorageType)
			{
				case StorageType.Integer:
					{
						if (param.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
						{
							attrib.value_type = (int)AttribBase.ValueType.Bool;
							storage.AddAttribute(itemId, attrib, (long)param.AsInteger());
						}
						else
						{
							attrib.value_type = (int)ParseIntParams(param, out var value);   // There are no more Int types in Evvirel 2024.2
							if (attrib.value_type == (int)AttribBase.ValueType.String)
							{
								storage.AddAttribute(itemId, attrib, value);
							}
							else
							{
								storage.AddAttribute(itemId, attrib, (long)param.AsInteger());
							}
						}
					}
					break;
				case StorageType.ElementId:
					{
						Autodesk.Revit.DB.ElementId id = param.AsElementId();
						if (id != Autodesk.Revit.DB.ElementId.InvalidElementId)
						{
							// Negative ids refer to built-in items rather than document elements,
							// so Revit's display string is stored.
							if (id.IntegerValue < 0)
							{
								attrib.value_type = (int)AttribBase.ValueType.String;
								storage.AddAttribute(itemId, attrib, param.AsValueString());
							}
							else
							{
								Element elem = DocumentStack.GetCurrentDocument().GetElement(param.AsElementId());
								attrib.value_type = (int)AttribBase.ValueType.String;
								// If the element can't be found, the numeric id is stored as text.
								storage.AddAttribute(itemId, attrib, elem != null ? elem.Name : id.IntegerValue.ToString());
							}
						}
					}
					break;
				case StorageType.Double:
					{
						// handle doubles that represent e.g. surface area
						attrib.value_type = (int)ParseDoubleParams(param, out var value);
						if (attrib.value_type == (int)AttribBase.ValueType.String)
						{
							storage.AddAttribute(itemId, attrib, value);
						}
						else if (attrib.value_type == (int)AttribBase.ValueType.Angle)
						{
							// Convert angle from radians to degrees
							storage.AddAttribute(itemId, attrib, param.AsDouble() * 180 / Math.PI);
						}
						else
						{
							storage.AddAttribute(itemId, attrib, param.AsDouble());
						}
						break;
					}
				case StorageType.String:
					{
						var sval = param.AsString();
						if (!string.IsNullOrEmpty(sval))
						{
							attrib.value_type = (int)AttribBase.ValueType.String;
							storage.AddAttribute(itemId, attrib, sval);
						}
					}
					break;
				case StorageType.None:
					break;
			}
		}

		/// <summary>
		/// Writes the phase element's parameters under the phase parameter's label, then adds the
		/// phase id under the same label. If the phase element is missing, that is logged and only
		/// the id is written.
		/// </summary>
		void ExportPhaseInfo(int itemId, BuiltInParameter category, ElementId phaseId)
		{
			string categoryDisplayName = LabelUtils.GetLabelFor(category);
			Element phaseElement = DocumentStack.GetCurrentDocument().GetElement(phaseId);
			if (phaseElement != null)
			{
				string categoryName = GetNativeName(category);
				WriteElementProps(itemId, phaseElement, null, categoryName, categoryDisplayName);
			}
			else
			{
				Log.WriteOnce(3, "phaseElement not found (id={0})", phaseId.ToString());
			}

			_idKey ??= LabelUtils.GetLabelFor(BuiltInParameter.ID_PARAM);
			GetNativeName(BuiltInParameter.ID_PARAM);

			AddNativeProperty(itemId, null, categoryDisplayName, null, _idKey, phaseId.ToString(), AttribBase.ValueType.String);

		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static string GetParamGroupName(Parameter parameter) => GetParamGroupName(parameter.Definition.ParameterGroup);

		/// <summary>
		/// Returns the localized label when the setting asks for it or the group is INVALID.
		/// Otherwise it returns the enum name with its first three characters removed and
		/// underscores turned into spaces, e.g. PG_IDENTITY_DATA becomes "IDENTITY DATA".
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		static string GetParamGroupName(BuiltInParameterGroup parameterGroup)
		{
			string s;
			if (parameterGroup == BuiltInParameterGroup.INVALID || GlobalConfig.SettingsInstance.RevitStoreLocalizedPropGroups)
			{
				s = LabelUtils.GetLabelFor(parameterGroup);
			}
			else
			{
				if (_stringBuilder == null)
				{
					_stringBuilder = new StringBuilder();
				}
				else
				{
					_stringBuilder.Clear();
				}
				_stringBuilder.Append(parameterGroup.ToString()).Remove(0, 3).Replace('_', ' ');
				s = _stringBuilder.ToString();
			}
			return s;
		}





		/// <summary>
		/// One builder per thread, which GetParamGroupName reuses so it doesn't allocate a new
		/// builder on each call.
		/// </summary>
		[ThreadStatic]
		private static StringBuilder _stringBuilder;

		/// <summary>
		/// Only door-category family instances with at least one bound arc and a nonzero height get
		/// the JSON blob. Any error is logged, and the element's other properties are kept.
		/// </summary>
		void WriteDoorAnalitic(int itemId, Element element)
		{
			try
			{
				if (element is FamilyInstance familyInstance)
				{
					if (element.Category != null && element.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Doors)
					{
						var doorAnalitics = new DoorAnalitics(familyInstance);
						if (doorAnalitics.Arcs.Count > 0 && doorAnalitics.DoorHeight != 0)
						{
							var json = JsonSerializer.Serialize(doorAnalitics);
							AddBinaryProperty(itemId, "Door Analitics", null, "Door Analitics", null, Encoding.UTF8.GetBytes(json));
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.WriteError("During getting DoorAnalitics exception occurred. ", e);
			}
		}

		/// <summary>
		/// Writes each parameter of the element. With no categoryName, each parameter goes under
		/// its own group name; otherwise all of them go under categoryDisplayName. A failing
		/// parameter is logged and the loop moves on.
		/// </summary>
		void WriteElementProps(int itemId, Element element, Document doc, string categoryName = null, string categoryDisplayName = null)
		{
			if (doc is null)
				doc = DocumentStack.GetCurrentDocument();

			foreach (Parameter parameter in element.Parameters)
			{
				try
				{
					// Null parameters and those without a value or definition are skipped. The
					// render appearance parameter is skipped because it is a large binary array.
					if (parameter is null || !parameter.HasValue || parameter.Definition is null || parameter.Definition.Name == "Render Appearance Properties") // big binary array for mapping
					{
						continue;
					}

					if (parameter.Definition is InternalDefinition internalDefinition)
					{
						if (internalDefinition.BuiltInParameter == BuiltInParameter.NAV_ELEMENTCOLOR_PARAM)
							continue;

						GetNativeName(internalDefinition.BuiltInParameter);
					}

					string key = parameter.Definition.Name;

					if (String.IsNullOrEmpty(categoryName))
					{
						string prop = GetParamGroupName(parameter);

						string value = null;
						// The workset parameter is stored as the text from GetWorksetByParameter
						// instead of its raw integer.
						if (parameter.Id.IntegerValue == (int)BuiltInParameter.WORKSET_ID_PARAM) // workset
						{
							value = CommonUtils.GetWorksetByParameter(parameter, doc);
							AddNativeProperty(itemId, null, prop, null, key, value, AttribBase.ValueType.String);
						}
						else
						{
							AddNativeProperty(itemId, null, prop, null, key, parameter);
						}
					}
					else
					{
						if (parameter.Id.IntegerValue == (int)BuiltInParameter.WORKSET_ID_PARAM) // workset
						{
							var value = CommonUtils.GetWorksetByParameter(parameter, doc);
							AddNativeProperty(itemId, null, categoryDisplayName, null, key, value, AttribBase.ValueType.String);
						}
						else
						{
							AddNativeProperty(itemId, null, categoryDisplayName, null, key, parameter);
						}
					}


				}
				catch (Exception e)
				{
					Log.WriteOnce("error getting props for param '" + parameter?.Definition?.Name + "'");
					Log.WriteError(nameof(WriteElementProps), e);
				}
			}
		}

		/// <summary>
		/// Adds the update status, checkout status and tooltip names under one group. If any call
		/// throws, the remaining ones are skipped and the error is logged once.
		/// </summary>
		void ExportOwnershipProps(int itemId, Element element)
		{
			try
			{

				string displayGroupName = PellaTia.Resources.ElementWorksharingInfo;


				var modelUpdatesStatus = WorksharingUtils.GetModelUpdatesStatus(element.Document, element.Id);

				AddNativeProperty(itemId, null, displayGroupName, null, PellaTia.Resources.ModelUpdatesStatus, modelUpdatesStatus.ToString(), AttribBase.ValueType.String);

				var checkoutStatus = WorksharingUtils.GetCheckoutStatus(element.Document, element.Id);
				AddNativeProperty(itemId, null, displayGroupName, null, PellaTia.Resources.CheckoutStatus, checkoutStatus.ToString(), AttribBase.ValueType.String);


				var worksharingToolTips = WorksharingUtils.GetWorksharingTooltipInfo(element.Document, element.Id);
				AddNativeProperty(itemId, null, displayGroupName, null, PellaTia.Resources.Creator, worksharingToolTips.Creator, AttribBase.ValueType.String);
				AddNativeProperty(itemId, null, displayGroupName, null, PellaTia.Resources.Owner, worksharingToolTips.Owner, AttribBase.ValueType.String);
				AddNativeProperty(itemId, null, displayGroupName, null, PellaTia.Resources.LastChangedBy, worksharingToolTips.LastChangedBy, AttribBase.ValueType.String);
			}
			catch (Exception e)
			{

				Log.WriteOnce("Export ownership propetry exception: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Runs the ownership export first, outside the try, then the id, name, phases, parameters
		/// and door data with _currentUnits set. An exception stops the remaining steps for this
		/// element but is only logged.
		/// </summary>
		void ExportElementProps(int itemId, Element element, string itemName)
		{
			if (element != null)
			{
				Document doc = DocumentStack.GetCurrentDocument();
				ExportOwnershipProps(itemId, element);

				try
				{
					_currentUnits = CommonUtils.GetUnits(doc);

					ElementId did = element.Id;

					// The localized setting switches both the category label and the key label of
					// the id property between resource strings and fixed constants.
					string categoryDisplayName = GlobalConfig.SettingsInstance.RevitStoreLocalizedPropGroups //
						? PellaTia.Resources.ElementId //
						: Constants.ElementIdDisplayName;

					string keyDisplayName = GlobalConfig.SettingsInstance.RevitStoreLocalizedPropGroups //
						? PellaTia.Resources.LcOaNat64AttributeValue //
						: Constants.ValueDisplayName;

					AddNativeProperty(itemId, null, categoryDisplayName, null, keyDisplayName, did.ToString(),
						AttribBase.ValueType.String);

					var name = String.IsNullOrWhiteSpace(itemName) ? GetItemName(element) : itemName;
					storage.AddAttribute(itemId, EntityAttributes.NwNameAttrib, name);

					// Phases
					if (element.CreatedPhaseId != ElementId.InvalidElementId)
					{
						ExportPhaseInfo(itemId, BuiltInParameter.PHASE_CREATED, element.CreatedPhaseId);
					}
					if (element.DemolishedPhaseId != ElementId.InvalidElementId)
					{
						ExportPhaseInfo(itemId, BuiltInParameter.PHASE_DEMOLISHED, element.DemolishedPhaseId);
					}


					WriteElementProps(itemId, element, doc);
					WriteDoorAnalitic(itemId, element);

				}
				catch (Exception e)
				{
					Log.WriteException("PropComponent.Getting", e);
				}
				finally
				{
					_currentUnits = null;
				}
			}
		}

		/// <summary>
		/// Prefers a type's family name, then a family instance's symbol name, then the element's
		/// own name, and finally nullName when none of these is non-empty.
		/// </summary>
		static string GetItemName(Element element, string nullName = "Unknown")
		{
			if (element is null)
				return nullName;

			// For elemnt types, name getter returns family name
			if (element is ElementType etype && !string.IsNullOrEmpty(etype.FamilyName))
				return etype.FamilyName;

			// // Revit 2021 !!!!!!!!!!!!!!!!!!! фермы не имя, а семейство вместе с типом
			if (element is FamilyInstance fi && fi.Symbol is not null)
				return fi.Symbol.Name;

			if (!string.IsNullOrEmpty(element.Name))
				return element.Name;

			return nullName;
		}
	}
}
