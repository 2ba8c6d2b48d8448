/*
 * Builds IFC entities through IfcEngine SDAI calls for objects handed in by a caller, in two
 * paths. Hierarchy objects become elements that own an IfcRelAggregates, whose RelatedObjects
 * aggregate is kept in Parents so that later children can be appended to it. Mesh objects become
 * elements with one mapped shape representation per mesh. Both paths attach the element to its
 * recorded parent when that parent was created earlier, else to the level or the building, and
 * then run ParseProperties. ParseProperties groups the properties into property sets by category,
 * names the element and links each set back to it.
 */
using amazon.lib;
using ExportToIFC.Common;
using ExportToIFC.IFC.Buildings;
using ExportToIFC.IFC.Defs;
using ExportToIFC.IFC.TypeDeducing;
using ExportToIFC.IfcEngine;
using ExportToIFC.Evvirel.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ralveto;
using ralveto.db;
using ralveto.ProjectExtensions.Fragments;
using static ralveto.Project.Props5;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Hierarchy;
using ralveto.ProjectExtensions.Meshes;
using ralveto.Utility;

using static IfcEngine.Engine;

namespace ExportToIFC.IFC.Factories;

/// <summary>
/// Derived classes pick the concrete object, mesh and fragment types and supply the building, the
/// shared Parents map and the per-mesh geometry.
/// </summary>
public abstract class BaseIfcElementFactory<TObject, TMesh, TFragment> : IIfcElementFactory
	where TObject : IObject<TMesh>
	where TMesh : IMesh<TFragment> where TFragment : Fragment
{
	protected abstract IIfcBuilding Building { get; }
	/// <summary>
	/// Keyed by the hierarchy object's Item.id and filled by CreateParentObject. A child finds its
	/// parent's aggregate only if the parent was added here before the child is created.
	/// </summary>
	protected abstract Dictionary<int, CompositeObject> Parents { get; }

	/// <summary>
	/// The returned handle becomes the MappedRepresentation of an IfcRepresentationMap, so each
	/// mesh's fragments are built once in the given subcontext and placed through a mapping
	/// transform.
	/// </summary>
	protected abstract nint CreateShapeRepresentationInstance(nint ifcGeometricRepresentationContext,
		IReadOnlyList<TFragment> fragments);

	/// <summary>
	/// Dictionary key used in ParseProperty for properties with an empty category, so that they
	/// share one default property set.
	/// </summary>
	private const string NoGroupKey = "_nogroup_";
	private readonly IfcContext _context;

	protected BaseIfcElementFactory(IfcContext context) => _context = context;

	/// <summary>
	/// A null result means CreateElement threw and logged, so nothing is attached, recorded or
	/// given properties.
	/// </summary>
	public void CreateParentObject(IObject hierarchyObject, BaseIfcTypeDeducer typeDeducer, IfcLevelDef? levelDef)
	{
		var ifcInstance = CreateElement(hierarchyObject, typeDeducer);
		if (ifcInstance == null) return;

		// Both the id lookup and the comparison with the stored BaseObject must hold. An entry
		// recorded under the same id for a different object therefore sends the element to the
		// level or building instead.
		if (hierarchyObject.Parent != null &&
		    Parents.TryGetValue(hierarchyObject.Parent.Item.id, out var parentObject) &&
		    hierarchyObject.Parent == parentObject.BaseObject)
		{
			sdaiAppend(parentObject.Composition, sdaiINSTANCE, ifcInstance.Handle);
		}
		else
		{
			// With no level definition the element goes to the building's element aggregate.
			sdaiAppend(levelDef?.RelatedElements ?? Building.ElementsHandler, sdaiINSTANCE, ifcInstance.Handle);
		}

		// Recorded after attaching, so its own children can find it. A repeated id replaces the
		// earlier entry and the last one wins.
		Parents[hierarchyObject.Item.id] = ifcInstance;

		ParseProperties(hierarchyObject.Properties.ToList(), ifcInstance.Handle);
	}

	public void CreateGeometryObject(IObject meshObject, BaseIfcTypeDeducer typeDeducer, IfcLevelDef? levelDef, double scale)
	{
		// Objects that are not of the factory's mesh object type are silently ignored.
		if (meshObject is not TObject tObject) return;
		var ifcInstance = CreateElement(tObject, typeDeducer, scale);
		// A zero handle means CreateElement failed and logged the exception.
		if (ifcInstance == 0) return;

		// Placed like a parent object: under its exported parent, else the level or building.
		if (meshObject.Parent != null &&
		    Parents.TryGetValue(meshObject.Parent.Item.id, out var parentObject) &&
		    meshObject.Parent == parentObject.BaseObject)
			sdaiAppend(parentObject.Composition, sdaiINSTANCE, ifcInstance);
		else
			sdaiAppend(levelDef?.RelatedElements ?? Building.ElementsHandler, sdaiINSTANCE, ifcInstance);

		ParseProperties(meshObject.Properties.ToList(), ifcInstance);
	}

	/// <summary>
	/// Filters, groups and writes the properties, then sets Name and GlobalId on the element. Both
	/// public create methods call it last, after the element is attached.
	/// </summary>
	public void ParseProperties(IReadOnlyCollection<AttribValue> properties, nint element)
	{
		var propertyGroups = new Dictionary<string, GroupDef>();
		foreach (var prop in properties)
		{
			//! this filters out redundant or excessive props
			if ((prop.Attrib.category_display_name == "Item" &&
			     prop.Attrib.display_name is "Type" or "Layer" or "Source File") ||
			    (prop.Attrib.category_display_name == "Evvirel" && prop.Attrib.display_name == "Evvirel Id") ||
			    (prop.Attrib.category_display_name == "Evvirel" &&
			     prop.Attrib.display_name == "Evvirel Node Type") ||
			    (prop.Attrib.category_display_name == "Location" && prop.Attrib.display_name is "Building Storey"
				    or "Building" or "Site" or "Project") ||
			    !_context.IfcExportSettings.ExportHierarchy && prop.Attrib.category_display_name == "Evvirel" &&
			    prop.Attrib.display_name == "Evvirel Node Type" ||
			    !_context.IfcExportSettings.KeepGlobalId &&
			    (prop.Attrib.category_display_name == "Evvirel" && prop.Attrib.display_name == "Authoring Tool Id" ||
			     (prop.Attrib.category_display_name == "Item" && prop.Attrib.display_name == "GUID"))) continue;
			ParseProperty(prop, ref propertyGroups);
		}

		// With KeepGlobalId on, the stored GUID property is reused when it has a non-empty value,
		// else a fresh compressed GUID is built. With it off, the GUID property was already
		// filtered out above and a fresh one is always used.
		string elementGuid;
		if (_context.IfcExportSettings.KeepGlobalId)
		{
			var globalIdStr = properties.GetIfcGuidProperty()?.Value?.ToString();
			elementGuid = string.IsNullOrEmpty(globalIdStr)
				? CompressedGuidFactory.Build()
				: globalIdStr;
		}
		else
		{
			elementGuid = CompressedGuidFactory.Build();
		}

		// When no name property is found the element is named "P1" and its default set
		// "IfcPropertySet".
		if (!TryGetObjectName(properties, out var objectName, out var propertySetName))
		{
			objectName = "P1";
			propertySetName = "IfcPropertySet";
		}

		// Only the set for properties without a category gets its name here. Category sets were
		// named after their category in ParseProperty. Example: an object named "Door" gets a
		// default set named "_Door".
		if (propertyGroups.TryGetValue(NoGroupKey, out var defaultGroup))
		{
			sdaiPutAttrBN(defaultGroup.GroupInstance, "Name", sdaiUNICODE, Encoding.Unicode.GetBytes(propertySetName));
		}

		sdaiPutAttrBN(element, "Name", sdaiUNICODE, Encoding.Unicode.GetBytes(objectName));
		sdaiPutAttrBN(element, "GlobalId", sdaiUNICODE, Encoding.Unicode.GetBytes(elementGuid));

		// Each property set gets its own IfcRelDefinesByProperties with this element as its single
		// related object.
		foreach (var group in propertyGroups)
		{
			var relPropDefInstance = Building.FileFactory.CreateInstance("IfcRelDefinesByProperties");
			sdaiPutAttrBN(relPropDefInstance, "GlobalId", sdaiUNICODE,
				Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
			sdaiAppend(sdaiCreateAggrBN(relPropDefInstance, "RelatedObjects"), sdaiINSTANCE, element);
			sdaiPutAttrBN(relPropDefInstance, "RelatingPropertyDefinition", sdaiINSTANCE, group.Value.GroupInstance);
		}
	}

	/// <summary>
	/// A subcontext of 0 makes a new Body/Model subcontext for this element alone. With toZero set,
	/// PlacementRelTo is a null handle rather than the building placement.
	/// </summary>
	protected nint CreateElement(TObject tObject, BaseIfcTypeDeducer typeDeducer, double scale, nint subcontext = 0,
		bool toZero = false)
	{
		try
		{
			var ifcObjectType = typeDeducer.GetIfcObjectType(_context.IfcType, tObject);
			var ifcInstance = Building.FileFactory.CreateInstance(ifcObjectType);
			if (subcontext == 0)
			{
				subcontext = Building.FileFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
				sdaiPutAttrBN(subcontext, "ContextIdentifier", sdaiSTRING, "Body");
				sdaiPutAttrBN(subcontext, "ContextType", sdaiSTRING, "Model");
				sdaiPutAttrBN(subcontext, "ParentContext", sdaiINSTANCE, Building.GeometricRepresentationContext);
				sdaiPutAttrBN(subcontext, "TargetView", sdaiENUM, MODEL_VIEW);
			}

			sdaiPutAttrBN(ifcInstance, "OwnerHistory", sdaiINSTANCE, Building.OwnerHistory);

			var placementTo = !toZero ? Building.PlacementHandler : IntPtr.Zero;
			// One origin placement serves both as the element's relative placement and as the
			// MappingOrigin of every representation map below.
			var placement = Building.FileFactory.CreateAxis2Placement3DInstance(0, 0, 0);
			var axisInstance = Building.FileFactory.CreateInstance("IFCLOCALPLACEMENT");
			sdaiPutAttrBN(axisInstance, "PlacementRelTo", sdaiINSTANCE, placementTo);
			sdaiPutAttrBN(axisInstance, "RelativePlacement", sdaiINSTANCE, placement);
			sdaiPutAttrBN(ifcInstance, "ObjectPlacement", sdaiINSTANCE, axisInstance);

			// The product definition shape's representations aggregate collects one
			// IfcShapeRepresentation per mesh. An object with no meshes keeps it empty.
			var definitionShape =
				Building.FileFactory.CreateProductDefinitionShape(out var shapeRepresentationsAggregate);
			sdaiPutAttrBN(ifcInstance, "Representation", sdaiINSTANCE, definitionShape);

			foreach (var mesh in tObject.Meshes)
			{
				var shapeRepresentation =
					CreateShapeRepresentationInstance(subcontext, mesh.Fragments);

				var rmap = Building.FileFactory.CreateInstance("IfcRepresentationMap",
					instance =>
					{
						sdaiPutAttrBN(instance, "MappingOrigin", sdaiINSTANCE, placement);
						sdaiPutAttrBN(instance, "MappedRepresentation", sdaiINSTANCE, shapeRepresentation);
					});
				var item = Building.FileFactory.CreateInstance("IfcMappedItem", instance =>
				{
					// The mesh's own transform, with model scale and export scale, becomes the
					// mapped item's target, so the shared representation map stays at the origin.
					var targetTransform = CreateObjectTransform(tObject.ModelScale, mesh.Transform, scale);
					sdaiPutAttrBN(instance, "MappingTarget", sdaiINSTANCE, targetTransform);
					sdaiPutAttrBN(instance, "MappingSource", sdaiINSTANCE, rmap);
				});

				var ifcShapeRepresentation =
					Building.FileFactory.CreateInstance("IfcShapeRepresentation",
						instance =>
						{
							sdaiPutAttrBN(instance, "ContextOfItems", sdaiINSTANCE, subcontext);
							sdaiPutAttrBN(instance, "RepresentationType", sdaiSTRING, "MappedRepresentation");
							sdaiPutAttrBN(instance, "RepresentationIdentifier", sdaiSTRING, "Body");
						});

				sdaiAppend(sdaiCreateAggrBN(ifcShapeRepresentation, "Items"), sdaiINSTANCE, item);
				sdaiAppend(shapeRepresentationsAggregate, sdaiINSTANCE, ifcShapeRepresentation);
			}

			return ifcInstance;
		}
		catch (Exception e)
		{
			// Any failure during creation is logged and reported as 0, which CreateGeometryObject
			// treats as nothing to attach.
			Log.WriteException("Exception in CreateElement while exporting RegularObject", e);
			return 0;
		}
	}

	/// <summary>
	/// Creates the element with a placement but no shape representation. It also creates the
	/// IfcRelAggregates whose RelatedObjects aggregate, empty at first, receives the children later
	/// appended by both create methods.
	/// </summary>
	private CompositeObject? CreateElement(IObject hierarchyObject, BaseIfcTypeDeducer typeDeducer,
		nint subcontext = 0)
	{
		try
		{
			var ifcObjectType = typeDeducer.GetIfcObjectType(_context.IfcType, hierarchyObject);
			var ifcInstance = Building.FileFactory.CreateInstance(ifcObjectType);
			if (subcontext == 0)
			{
				subcontext = Building.FileFactory.CreateInstance("IFCGEOMETRICREPRESENTATIONSUBCONTEXT");
				sdaiPutAttrBN(subcontext, "ContextIdentifier", sdaiSTRING, "Body");
				sdaiPutAttrBN(subcontext, "ContextType", sdaiSTRING, "Model");
				sdaiPutAttrBN(subcontext, "ParentContext", sdaiINSTANCE, Building.GeometricRepresentationContext);
				sdaiPutAttrBN(subcontext, "TargetView", sdaiENUM, MODEL_VIEW);
			}

			var placement = Building.FileFactory.CreateAxis2Placement3DInstance(0, 0, 0);
			var axisInstance = Building.FileFactory.CreateInstance("IFCLOCALPLACEMENT");
			sdaiPutAttrBN(axisInstance, "PlacementRelTo", sdaiINSTANCE, Building.PlacementHandler);
			sdaiPutAttrBN(axisInstance, "RelativePlacement", sdaiINSTANCE, placement);
			sdaiPutAttrBN(ifcInstance, "ObjectPlacement", sdaiINSTANCE, axisInstance);

			var aggregatesAggr = Building.FileFactory.CreateInstance("IFCRELAGGREGATES",
				instance =>
				{
					sdaiPutAttrBN(instance, "GlobalId", sdaiUNICODE,
						Encoding.Unicode.GetBytes(CompressedGuidFactory.Build()));
					sdaiPutAttrBN(instance, "RelatingObject", sdaiINSTANCE, ifcInstance);
				});
			var composition = sdaiCreateAggrBN(aggregatesAggr, "RelatedObjects");

			// CompositeObject bundles the source object, the IFC instance and the aggregate handle
			// that Parents stores.
			return new CompositeObject(hierarchyObject, ifcInstance, composition);
		}
		catch (Exception e)
		{
			Log.WriteException("Exception in CreateElement while exporting HierarchyObject", e);
		}

		return null;
	}

	/// <summary>
	/// Columns 1–3 of the matrix's upper 3×3 become Axis1–Axis3, and each column's length times the
	/// model scale becomes Scale, Scale2 and Scale3. The fourth column is the translation.
	/// </summary>
	private nint CreateObjectTransform(ModelScale modelScale, Matrix4 transform, double scale) =>
		Building.FileFactory.CreateInstance("IfcCartesianTransformationOperator3DnonUniform",
			instance =>
			{
				var axis1 = Building.FileFactory.CreateDirectionInstance(transform._11, transform._21, transform._31);
				var axis2 = Building.FileFactory.CreateDirectionInstance(transform._12, transform._22, transform._32);
				var axis3 = Building.FileFactory.CreateDirectionInstance(transform._13, transform._23, transform._33);

				sdaiPutAttrBN(instance, "Axis1", sdaiINSTANCE, axis1);
				sdaiPutAttrBN(instance, "Axis2", sdaiINSTANCE, axis2);
				sdaiPutAttrBN(instance, "Axis3", sdaiINSTANCE, axis3);

				var squareX = GeometryHelper.SquareLength(transform._11, transform._21, transform._31);
				var squareY = GeometryHelper.SquareLength(transform._12, transform._22, transform._32);
				var squareZ = GeometryHelper.SquareLength(transform._13, transform._23, transform._33);

				var scaleX = Math.Sqrt(squareX) * modelScale.X;
				var scaleY = Math.Sqrt(squareY) * modelScale.Y;
				var scaleZ = Math.Sqrt(squareZ) * modelScale.Z;

				sdaiPutAttrBN(instance, "Scale", sdaiREAL, ref scaleX);
				sdaiPutAttrBN(instance, "Scale2", sdaiREAL, ref scaleY);
				sdaiPutAttrBN(instance, "Scale3", sdaiREAL, ref scaleZ);

				// Only the translation uses the export scale. Example: _14 = 10, scale 0.3048 and
				// modelScale.X 1 give an origin X of 3.048.
				var localOrigin = Building.FileFactory.CreateCartesianPointInstance(
					transform._14 * scale * modelScale.X,
					transform._24 * scale * modelScale.Y,
					transform._34 * scale * modelScale.Z);
				sdaiPutAttrBN(instance, "LocalOrigin", sdaiINSTANCE, localOrigin);
			});

	/// <summary>
	/// Drops skipped properties and non-finite doubles, writes the value as an
	/// IfcPropertySingleValue and files it into the set for its category. The set is created on the
	/// category's first property and reused after that.
	/// </summary>
	private void ParseProperty(AttribValue property, ref Dictionary<string, GroupDef> propertyGroups)
	{
		if (PropertyIsSkipped(property)) return;

		// NaN or infinite doubles are logged through WriteOnce and get no property instance at
		// all.
		if (property.Attrib.IsDouble && (double.IsNaN(property.Value.Double) || double.IsInfinity(property.Value.Double)))
		{
			Log.WriteOnce($"Property {property.Attrib.category_display_name} > {property.Attrib.display_name} contains invalid value");
			return;
		}

		var propertyInstance = Building.FileFactory.CreateInstance("IfcPropertySingleValue");
		sdaiPutAttrBN(propertyInstance, "Name", sdaiUNICODE, Encoding.Unicode.GetBytes(property.Attrib.display_name));
		ProcessProperty(property, propertyInstance);

		// An empty or null category goes to the lazily made default group, which ParseProperties
		// names afterwards.
		if (string.IsNullOrEmpty(property.Attrib.category_display_name))
		{
			if (!propertyGroups.ContainsKey(NoGroupKey))
			{
				var defaultPropertyGroup = GetDefaultPropertyGroup();
				propertyGroups.Add(NoGroupKey, defaultPropertyGroup);
			}

			sdaiAppend(propertyGroups[NoGroupKey].PropsSet, sdaiINSTANCE, propertyInstance);
			return;
		}

		if (propertyGroups.TryGetValue(property.Attrib.category_display_name, out var propsSet))
		{
			sdaiAppend(propsSet.PropsSet, sdaiINSTANCE, propertyInstance);
			return;
		}

		// The first property of a new category creates an IfcPropertySet named after that
		// category, adds the property and registers the set so that later properties of the
		// category only append.
		var propertySet = Building.FileFactory.CreateInstance("IfcPropertySet");
		sdaiPutAttrBN(propertySet, "OwnerHistory", sdaiINSTANCE, Building.OwnerHistory);
		sdaiPutAttrBN(propertySet, "Name", sdaiUNICODE,
			Encoding.Unicode.GetBytes(property.Attrib.category_display_name));
		sdaiPutAttrBN(propertySet, "GlobalId", sdaiUNICODE, CompressedGuidFactory.New());
		var aggregationProps = sdaiCreateAggrBN(propertySet, "HasProperties");
		sdaiAppend(aggregationProps, sdaiINSTANCE, propertyInstance);
		propertyGroups.Add(property.Attrib.category_display_name, new GroupDef(propertySet, aggregationProps));
	}

	/// <summary>
	/// Checks if a property should be skipped from processing.
	/// </summary>
	private static bool PropertyIsSkipped(AttribValue property)
	{
		// The same attribute is the first choice of TryGetObjectName, so its value reaches the
		// element's Name and not a property set.
		return
			property.Attrib.name == "evvirel_name" &&
			property.Attrib.category_name == "evvirel";
	}

	/// <summary>
	/// Sets NominalValue as a typed ADB chosen by value type. None, identifier and display strings,
	/// points and reference ids leave the property with a name only.
	/// </summary>
	private void ProcessProperty(AttribValue property, nint propertyInstance)
	{
		switch (property.Value.Type)
		{
			case AttribBase.ValueType.None:
				break;
			case AttribBase.ValueType.Int64:
				var integerData = property.Value.Long;
				var integerDataAdb = sdaiCreateADB(sdaiINTEGER, ref integerData);
				sdaiPutADBTypePath(integerDataAdb, 1, "IFCINTEGER");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, integerDataAdb);
				break;
			case AttribBase.ValueType.Double:
				var realData = property.Value.Double;
				var realDataAdb = sdaiCreateADB(sdaiREAL, ref realData);
				sdaiPutADBTypePath(realDataAdb, 1, "IFCREAL");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, realDataAdb);
				break;
			case AttribBase.ValueType.Bool:
				// Booleans are read from the Long value: 0 writes "F", anything else "T".
				var boolVal = property.Value.Long == 0 ? "F" : "T";
				var boolAdb = sdaiCreateADB(sdaiLOGICAL, boolVal);
				sdaiPutADBTypePath(boolAdb, 1, "IFCLOGICAL");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, boolAdb);
				break;
			case AttribBase.ValueType.IdentifierString:
				break;
			case AttribBase.ValueType.DisplayString:
				break;
			case AttribBase.ValueType.DateTime:
				// IFC4 writes local time in sortable ISO form. Ticks the DateTime constructor
				// rejects are logged and written as an empty string.
				if (_context.IfcType == vim.ArgsExportIFC.IFCType.IFC4)
				{
					string timestamp;
					try
					{
						timestamp = new DateTime(property.Value.Long).ToLocalTime().ToString(
							"s"); // Ticks -> 'yyyy-MM-ddTHH:mm:ss'
					}
					catch (Exception e)
					{
						Log.WriteError($"Unable to parse timestamp ({property.Value.Long}) into DateTime", e);
						timestamp = string.Empty;
					}

					var stringDataAdb = sdaiCreateADB(sdaiSTRING, timestamp);
					sdaiPutADBTypePath(stringDataAdb, 1, "IFCDATETIME");
					sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB,
						stringDataAdb);
				}
				else
				{
					// Non-IFC4 schemas store time as seconds since 1970-01-01 in local DateTime
					// terms; a value equal to that epoch writes 0.
					var timestamp = (property.Value.Long - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond;
					// Example: a value one day after the epoch is 864000000000 ticks, divided by
					// 10000000 ticks per second gives 86400.
					var timestampDataAdb = sdaiCreateADB(sdaiINTEGER, ref timestamp);
					sdaiPutADBTypePath(timestampDataAdb, 1, "IFCTIMESTAMP");
					sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB,
						timestampDataAdb);
				}

				break;
			case AttribBase.ValueType.DoubleLength:
				// Converts feet to metres. Example: 10 becomes 3.048.
				var lenData = property.Value.Double * 0.3048;
				var lenDataAdb = sdaiCreateADB(sdaiREAL, ref lenData);
				sdaiPutADBTypePath(lenDataAdb, 1, "IFCLENGTHMEASURE");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, lenDataAdb);
				break;
			case AttribBase.ValueType.DoubleAngle:
				var degData = property.Value.Double;
				var deg2dataAdb = sdaiCreateADB(sdaiREAL, ref degData);
				sdaiPutADBTypePath(deg2dataAdb, 1, "IFCPLANEANGLEMEASURE");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, deg2dataAdb);
				// Angles are written unchanged and tagged with the building's degrees unit.
				sdaiPutAttrBN(propertyInstance, "Unit", sdaiINSTANCE, Building.DegreesUnit);
				break;
			case AttribBase.ValueType.DoubleArea:
				// Squared factor 0.09290304. Example: 100 becomes 9.290304.
				var areaData = property.Value.Double * Math.Pow(0.3048, 2);
				var areaDataAdb = sdaiCreateADB(sdaiREAL, ref areaData);
				sdaiPutADBTypePath(areaDataAdb, 1, "IFCAREAMEASURE");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, areaDataAdb);
				break;
			case AttribBase.ValueType.DoubleVolume:
				// Cubed factor, about 0.0283168. Example: 1000 becomes about 28.3168.
				var volumeData = property.Value.Double * Math.Pow(0.3048, 3);
				var volumeDataAdb = sdaiCreateADB(sdaiREAL, ref volumeData);
				sdaiPutADBTypePath(volumeDataAdb, 1, "IFCVOLUMEMEASURE");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, volumeDataAdb);
				break;
			case AttribBase.ValueType.Point2D:
				break;
			case AttribBase.ValueType.Point3D:
				break;
			case AttribBase.ValueType.ReferenceId:
				break;
			case AttribBase.ValueType.SceneNode:
			// Scene nodes and binary blobs are stored as text wrapped in base64(). Example: bytes
			// 1, 2, 3 become "base64(AQID)", with the description "Binary data".
			case AttribBase.ValueType.Binary:
				var bytes = property.Value.Blob;
				var base64String = Convert.ToBase64String(bytes, 0, bytes.Length);

				var stringData = $"base64({base64String})";
				var byteDataAdb = sdaiCreateADB(sdaiUNICODE, Encoding.Unicode.GetBytes(stringData));
				sdaiPutADBTypePath(byteDataAdb, 1, "IFCTEXT");

				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, byteDataAdb);
				sdaiPutAttrBN(propertyInstance, "Description", sdaiUNICODE, Encoding.Unicode.GetBytes("Binary data"));
				break;
			default:
				// Any other type is written as its string form, or an empty string when the value
				// or its object is null.
				var strData = property.Value?.AsObject?.ToString() ?? string.Empty;
				var strDataAdb = sdaiCreateADB(sdaiUNICODE, Encoding.Unicode.GetBytes(strData));
				sdaiPutADBTypePath(strDataAdb, 1, "IFCTEXT");
				sdaiPutAttrBN(propertyInstance, "NominalValue", sdaiADB, strDataAdb);
				break;
		}
	}

	/// <summary>
	/// A name attribute in the named category with a non-null value wins first. Failing that, the
	/// first property matching any accepted name or display name is used. The set name is the
	/// object name with a leading underscore.
	/// </summary>
	private static bool TryGetObjectName(IReadOnlyCollection<AttribValue> properties,
		out string? objectName, out string? propertySetName)
	{
		var prop = properties.FirstOrDefault(p =>
				p.Attrib.name == "evvirel_name" && p.Attrib.category_name == "evvirel" && p.Value?.AsObject != null) ??
		           properties.FirstOrDefault(p =>
			           (p.Attrib.name is "LcOaSceneBaseUserName" or "evvirel_name" or "Name" ||
			            p.Attrib.display_name == "Name") && p.Value?.AsObject != null);

		if (prop?.Value?.AsObject == null)
		{
			objectName = default;
			propertySetName = default;
			return false;
		}

		objectName = prop.Value.AsObject.ToString();
		propertySetName = $"_{objectName}";
		return true;
	}

	/// <summary>
	/// No Name is set here. ParseProperties names this set after all properties are grouped.
	/// </summary>
	private GroupDef GetDefaultPropertyGroup()
	{
		var propertySet = Building.FileFactory.CreateInstance("IfcPropertySet");
		sdaiPutAttrBN(propertySet, "OwnerHistory", sdaiINSTANCE, Building.OwnerHistory);
		sdaiPutAttrBN(propertySet, "GlobalId", sdaiUNICODE, CompressedGuidFactory.New());
		sdaiPutAttrBN(propertySet, "Description", sdaiSTRING, "Property Set");
		var aggregationProps = sdaiCreateAggrBN(propertySet, "HasProperties");
		return new GroupDef(propertySet, aggregationProps);
	}
}
