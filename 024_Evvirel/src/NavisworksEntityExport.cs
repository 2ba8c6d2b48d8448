/*
 * Converts Navisworks model items into entity attributes in an EntityStorage. StartEntity opens an
 * entity and either copies the properties of an earlier instance with the same instance hash or
 * runs ExportEntityProperties. That method reads every category not in the skip list, feeds each
 * value to material and room detection and to the id generator, and merges values that share a
 * display category and display name. StoreProperties then writes each merged value with a numeric
 * type code. Each StartEntity needs a matching DoneEntity, which pops the material and path-item
 * state pushed for that entity, and _properties is per-entity scratch state cleared after every
 * export.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop.ComApi;
using PellaTia;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
	public sealed class NavisworksEntityExport : EntityExport
	{
		/// <summary>
		/// Maps a model item's InstanceHashCode to the entity that first exported it and the id
		/// generator path item pushed for it, so later instances with the same hash copy properties
		/// instead of re-reading them; cleared whenever a BODY node starts.
		/// </summary>
		private readonly Dictionary<int, EntityPropertiesCacheItem> _entityIdByHashcode = new Dictionary<int, EntityPropertiesCacheItem>();
		private readonly EvvirelIdGenerator _evvirelIdGenerator;
		internal readonly MaterialStorage _materialStorage;

		/// <summary>
		/// Type values that mark an item as a room when they appear in the internal type attribute.
		/// </summary>
		private static readonly List<string> RoomsNwTypeValues = new List<string>
		{
			"IFCSPACE",
			Resources.NwTypeAttribRooms,
			Resources.NwTypeAttribSpaces
		};

		/// <summary>
		/// Category and internal name pairs that are neither stored nor fed to the id generator,
		/// though they still reach material and room detection.
		/// </summary>
		private readonly (string, string)[] _ignoredAttributes = 
		{
			("LcOaNode", "LcOaNodeHidden"),
			("LcOaNode", "LcOaNodeRequired"),
		};

		private readonly bool _isCadLinksExport;
		/// <summary>
		/// Per-entity merge buffer keyed by display category and display name; MergeProperties
		/// fills it, StoreProperties drains it, and the finally block of ExportEntityProperties
		/// clears it.
		/// </summary>
		private readonly Dictionary<(string, string), Property> _properties = new Dictionary<(string, string), Property>();

		/// <summary>
		/// Cache entry pairing the source entity index with the path item and ATID flag peeked from
		/// the id generator.
		/// </summary>
		private struct EntityPropertiesCacheItem
		{
			public string PathItem;
			public int EntityIdx;
			public bool IsPathItemATID;
		}
		/// <summary>
		/// Used by Create: it leaves the id generator and material storage null, so id and material
		/// processing are skipped, and it does not set _angularUnits.
		/// </summary>
		private NavisworksEntityExport(
			EntityStorage storage,
			bool isCadLinksExport = false) : base(storage)
		{
			_isCadLinksExport = isCadLinksExport;
		}

		public NavisworksEntityExport(
			EntityStorage storage, 
			SceneType modelSourceType,
			bool createMaterialStorage,
			bool alternativeEvvirelIdForIfc,
			NwUnitInfo unitInfo) : base(storage)
		{
			// Without storage no id generator is created, so every node resolves to ITEM and
			// instance caching never runs.
			if (storage != null)
			{
				_evvirelIdGenerator = EvvirelIdGenerator.Create(modelSourceType, storage, alternativeEvvirelIdForIfc);
				storage.EnableAttributeValuesCopier();
				storage.NeedGenerateCommonProperties = false;
				storage.SetUnitInfo(unitInfo);
			}

			if (createMaterialStorage)
				_materialStorage = new MaterialStorage();

			_isCadLinksExport = false;

			// A missing unit info falls back to degrees, so DoubleAngle values are stored
			// unconverted.
			_angularUnits = unitInfo?.AngularUnits ?? nwEAngularUnits.eAngularUnits_DEGREES;
		}

		public static NavisworksEntityExport Create(EntityStorage storage, bool isCadLinksExport = false)
		{
			return new NavisworksEntityExport(storage, isCadLinksExport);
		}

		void StoreAttribute(int itemId, AttribBase att, long value) => storage.AddAttribute(itemId, att, value);
		void StoreAttribute(int itemId, AttribBase att, double value) => storage.AddAttribute(itemId, att, value);
		void StoreAttribute(int itemId, AttribBase att, string value) => storage.AddAttribute(itemId, att, value);

		/// <summary>
		/// Compares internal category and name only, ignoring display names.
		/// </summary>
		bool AttribsEqualByInternalNames(AttribBase left, AttribBase right) => left.category_name == right.category_name && left.name == right.name;

		/// <summary>
		/// Flags rooms from a raw string value and writes through AddAttributeInWorkThread rather
		/// than StoreAttribute.
		/// </summary>
		void DetectRoom(int itemId, AttribBase att, string value)
		{
			if (AttribsEqualByInternalNames(att, EntityAttributes.NwTypeAttrib) && RoomsNwTypeValues.Contains(value))
				storage.AddAttributeInWorkThread(itemId, EntityAttributes.EvvirelRoomFlagAttrib, 1L);
		}

		/// <summary>
		/// Runs on every property, including ignored ones, and writes flag 1 when the internal type
		/// attribute holds one of the room type values.
		/// </summary>
		void DetectRoom(int itemId, Property property)
		{
			if (AttribsEqualByInternalNames(property.Attrib, EntityAttributes.NwTypeAttrib) && RoomsNwTypeValues.Contains(property.ActualValue.String))
				StoreAttribute(itemId, EntityAttributes.EvvirelRoomFlagAttrib, 1L);
		}

		/// <summary>
		/// Writes one merged property with a value_type code chosen from its data type; point
		/// values and unlisted types are not stored, and DisplayString and NamedConstant share code
		/// 5.
		/// </summary>
		void StoreProperty(int item_id, Property property)
		{
			var att = property.Attrib;
			// Internal names are kept only for LcOaNode attributes; all others are stored by
			// display names alone.
			if (att.category_name != "LcOaNode")
			{
				att.name = null;
				att.category_name = null;
			}

			switch (property.Value.DataType)
			{
			case VariantDataType.Point3D:
			case VariantDataType.Point2D:
				break;
			case VariantDataType.Int32:
				att.value_type = 1;
				StoreAttribute(item_id, att, property.ActualValue.Number.Long);
				break;
			case VariantDataType.Boolean:
				// Booleans arrive as 0 or 1 from Convert.ToInt64 in GetActualValue.
				att.value_type = 3;
				StoreAttribute(item_id, att, property.ActualValue.Number.Long);
				break;
			case VariantDataType.DateTime:
				// DateTime arrives as its Ticks.
				att.value_type = 6;
				StoreAttribute(item_id, att, property.ActualValue.Number.Long);
				break;
			case VariantDataType.Double:
				att.value_type = 2;
				StoreAttribute(item_id, att, property.ActualValue.Number.Double);
				break;
			case VariantDataType.DoubleLength:
				att.value_type = 7;
				StoreAttribute(item_id, att, property.ActualValue.Number.Double);
				break;
			case VariantDataType.DoubleAngle:
				att.value_type = 8;
				double angleValue = property.ActualValue.Number.Double;
				// Angles are stored in degrees: with radian units, π/2 becomes π/2 × 180/π = 90.
				if (_angularUnits == nwEAngularUnits.eAngularUnits_RADIANS)
				{
					angleValue *= 180.0 / Math.PI;
				}
				StoreAttribute(item_id, att, angleValue);
				break;
			case VariantDataType.DoubleArea:
				att.value_type = 9;
				StoreAttribute(item_id, att, property.ActualValue.Number.Double);
				break;
			case VariantDataType.DoubleVolume:
				att.value_type = 10;
				StoreAttribute(item_id, att, property.ActualValue.Number.Double);
				break;
			case VariantDataType.IdentifierString:
				att.value_type = 4;
				StoreAttribute(item_id, att, property.ActualValue.String);
				break;
			case VariantDataType.DisplayString:
				att.value_type = 5;
				StoreAttribute(item_id, att, property.ActualValue.String);
				break;
			case VariantDataType.NamedConstant:
				att.value_type = 5;
				StoreAttribute(item_id, att, property.ActualValue.String);
				break;
			}
		}

		/// <summary>
		/// Only Int32 and string values reach the id generator; other types are ignored.
		/// </summary>
		void ProcessByEvvirelIdGenerator(Property property)
		{
			if (_evvirelIdGenerator == null)
			{
				return;
			}

			switch (property.Value.DataType)
			{
				case VariantDataType.Int32:
					_evvirelIdGenerator.OnAttribute(property.Attrib, property.ActualValue.Number.Long);
					break;

				case VariantDataType.DisplayString:
				case VariantDataType.IdentifierString:
					_evvirelIdGenerator.OnAttribute(property.Attrib, property.ActualValue.String);
					break;
			}
		}

		/// <summary>
		/// Passes Int32, Boolean, Double and string values to the material storage, which learns
		/// the current category through UpdateLastCategoryName.
		/// </summary>
		void ProcessMaterialAttributes(Property property)
		{
			if (_materialStorage == null)
				return;

			switch (property.Value.DataType)
			{
			case VariantDataType.Int32:
			case VariantDataType.Boolean:
				_materialStorage.OnAttribute(property.Attrib, property.ActualValue.Number.Long);
				break;

			case VariantDataType.Double:
				_materialStorage.OnAttribute(property.Attrib, property.ActualValue.Number.Double);
				break;

			case VariantDataType.DisplayString:
			case VariantDataType.IdentifierString:
				_materialStorage.OnAttribute(property.Attrib, property.ActualValue.String);
				break;
			}
		}

		/// <summary>
		/// When properties are switched off, the entity gets only a name (DisplayName, or
		/// ClassDisplayName when that is empty) and a fixed type marker.
		/// </summary>
		void ExportNoPropertiesAttribute(int item_id, ModelItem modelItem)
		{
			string att_name = string.IsNullOrEmpty(modelItem.DisplayName) ? modelItem.ClassDisplayName : modelItem.DisplayName;
		    StoreAttribute(item_id, EntityAttributes.NwNameAttrib, att_name);
		    StoreAttribute(item_id, EntityAttributes.NwTypeAttrib, "Exported with no props");
		}

		bool IsAttributeValidForExport(AttribBase att)
		{
			foreach (var (category, name) in _ignoredAttributes)
				if (att.category_name == category && att.name == name)
					return false;
			// CAD link exports drop the internal type attribute.
			if (_isCadLinksExport && AttribsEqualByInternalNames(att, EntityAttributes.NwTypeAttrib))
				return false;

			return true;
		}

		/// <summary>
		/// Keeps one property per display category and name. A later property replaces the held one
		/// only when its data type has a strictly higher merge priority: with a DisplayString (4)
		/// held, a Double (8) replaces it, while a second DisplayString is ignored. AssignFrom
		/// copies into the held instance, so the dictionary entry needs no rewrite.
		/// </summary>
		void MergeProperties(Property property)
		{
			var attrib = property.Attrib;
			if (_properties.TryGetValue((attrib.category_display_name, attrib.display_name), out var other))
			{
				if (other.OtherHasMorePriority(property))
					other.AssignFrom(property);
			}
			else
			{
				_properties[(attrib.category_display_name, attrib.display_name)] = property;
			}
		}

		void StoreProperties(int item_id)
		{
			foreach (var property in _properties.Values)
				StoreProperty(item_id, property);
		}

		/// <summary>
		/// Material and room detection run before the export filter, so ignored attributes still
		/// contribute; only exportable properties reach the id generator and the merge buffer.
		/// </summary>
		void HandleSingleProperty(int entityId, Property property)
		{
			ProcessMaterialAttributes(property);
			DetectRoom(entityId, property);

			if (!IsAttributeValidForExport(property.Attrib))
				return;

			ProcessByEvvirelIdGenerator(property);

			MergeProperties(property);
		}

		private readonly nwEAngularUnits _angularUnits;

		/// <summary>
		/// Reads all categories of the item into the merge buffer and then stores the merged
		/// result; exceptions are logged, not rethrown.
		/// </summary>
		public void ExportEntityProperties(int entityId, ModelItem modelItem)
		{
			long t0 = ExportStats.TimeStamp;
			try
			{
				if (!ExportHandler.ExportSettings.NoProps)
				{
					PropertyCategoryCollection propertyCategories = modelItem.PropertyCategories;
					// Returning here still runs the finally block, so timing and buffer cleanup
					// still happen.
					if (propertyCategories == null)
					{
						return;
					}
					foreach (PropertyCategory propertyCategory in propertyCategories)
					{
						string category_name = propertyCategory.Name;
						// Properties in skipped categories never reach material, room or id
						// processing.
						if (_skipCategories.Contains(category_name))
						{
							continue;
						}
						_materialStorage?.UpdateLastCategoryName(category_name);
						DataPropertyCollection properties = propertyCategory.Properties;
						if (properties == null)
						{
							continue;
						}
						string display_name = propertyCategory.DisplayName;

						foreach (DataProperty dp in properties)
						{
							var att = new AttribBase
							{
								category_name = category_name,
								category_display_name = display_name,
								name = dp.Name,
								display_name = dp.DisplayName,
							};
							VariantData value = dp.Value;
							// Properties with no value are dropped before any processing.
							if (value == null)
							{
								continue;
							}
							var property = new Property() {Attrib = att, Value = value};
							HandleSingleProperty(entityId, property);
						}
					}
					StoreProperties(entityId);
				}
				else
				{
					ExportNoPropertiesAttribute(entityId, modelItem);
				}
			}
			catch (Exception e)
			{
				Log.WriteError("ExportEntityAttributes", e);
			}
			finally
			{
				// Timing is recorded only when a non-zero timestamp was taken.
				if (t0 != 0)
					ExportStats.UpdateTiming(ExportStats.Subject.Props, t0);
				// Clearing here, even after an exception or early return, keeps one entity's
				// properties from merging into the next.
				_properties.Clear();
			}
		}

		public void StoreLevels(string gridSystemName, LevelDefCollection levels)
		{
			storage.AddLevelsGrids(gridSystemName, levels, null);
		}

		/// <summary>
		/// Called on each BODY node so that instance reuse never crosses bodies; it also clears the
		/// storage's attribute value copier cache.
		/// </summary>
		private void DropInstancesCache()
		{
			_entityIdByHashcode.Clear();
			storage.DropAttributeValuesCopierCache();
		}

		/// <summary>
		/// On a hash hit, copies the cached entity's properties and pushes the cached path item, so
		/// the id generator path stays balanced with the pop in DoneEntity.
		/// </summary>
		private bool TryCopyInstanceProperties(int item_id, HierarchyNodeType nodeType, int hashCode)
		{
			if (_entityIdByHashcode.TryGetValue(hashCode, out EntityPropertiesCacheItem cacheItem))
			{
				storage.CopyEntityProperties(item_id, cacheItem.EntityIdx);
				_evvirelIdGenerator?.PushPathItem(item_id, nodeType, cacheItem.PathItem, cacheItem.IsPathItemATID);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads the path item just pushed for this entity; without a generator the entry holds a
		/// null path item and false.
		/// </summary>
		private void AddInstanceToCache(int item_id, int hashCode)
		{
			var (pathItem, isPathItemATID) = _evvirelIdGenerator?.PeekPathItem() ?? default;
			_entityIdByHashcode[hashCode] = new EntityPropertiesCacheItem
			{
				EntityIdx = item_id, PathItem = pathItem, IsPathItemATID = isPathItemATID
			};
		}

		/// <summary>
		/// Returns the new entity id, and the caller must call DoneEntity for it. Nodes ranked
		/// above ITEM whose instance hash was seen since the last BODY node reuse the earlier
		/// entity's properties and skip ExportEntityProperties.
		/// </summary>
		public int StartEntity(ModelItem modelItem)
		{
			int item_id = StartEntity();
			_materialStorage?.StartEntity();

			int hashCode = modelItem.InstanceHashCode;
			// Without an id generator the node is treated as a plain item.
			var nodeType = _evvirelIdGenerator?.ResolveNodeType(modelItem) ?? HierarchyNodeType.ITEM;
			// A BODY node starts a fresh instance cache; the node itself is exported normally and
			// is not cached.
			if (nodeType == HierarchyNodeType.BODY)
			{
				DropInstancesCache();
			}
			else if (nodeType > HierarchyNodeType.ITEM)
			{
				if (TryCopyInstanceProperties(item_id, nodeType, hashCode))
				{
					return item_id;
				}
			}

			ExportEntityProperties(item_id, modelItem);

			_evvirelIdGenerator?.PushPathItemFor(item_id, nodeType);
			// Only nodes ranked above ITEM are cached, and only after their path item is pushed,
			// so AddInstanceToCache can peek it.
			if (nodeType > HierarchyNodeType.ITEM)
			{
				AddInstanceToCache(item_id, hashCode);
			}

			return item_id;
		}

		/// <summary>
		/// Pops in the reverse order of the pushes made by StartEntity.
		/// </summary>
		public void DoneEntity()
		{
			base.DoneEntity();
			_materialStorage?.PopEntity();
			_evvirelIdGenerator?.PopPathItem();
		}

		/// <summary>
		/// Model-level extras are written only for items that have a model, with the date stored as
		/// Ticks.
		/// </summary>
		public void ExportModelProperties(int entityId, ModelItem modelItem, NavisworksModelState? modelState, DateTime? modelFileModifDate)
		{
			ExportEntityProperties(entityId, modelItem);
			if (!modelItem.HasModel)
				return;

			if (modelFileModifDate != null)
				storage.AddAttribute(entityId, EntityAttributes.EvvirelModelModifiedDate, modelFileModifDate.Value.Ticks);
			if (modelState != null)
			{
				storage.AddAttribute(entityId, EntityAttributes.EvvirelModelState, NavisworksModelState.GetBlob(modelState.Value));
			}
		}

		/// <summary>
		/// Categories whose properties are never read.
		/// </summary>
		static readonly HashSet<string> _skipCategories = new HashSet<string>
		{
			"LcOdpTimeLinerProperty",
			"LcOaExTrans",
			"LcOaExTransRot",
			"LcOaExTransform",
			"LcOpGeometryProperty"
		};

		class Property
		{
			/// <summary>
			/// Merge rank for each VariantDataType, indexed by the enum's integer value; the array
			/// length is the count of enum members, so every value must stay below it, and unlisted
			/// members rank 0.
			/// </summary>
			private static readonly int[] DataTypePriorityForMerge;

			static Property()
			{
				DataTypePriorityForMerge = new int[Enum.GetValues(typeof(VariantDataType)).Length];
				DataTypePriorityForMerge[(int)VariantDataType.None] = 0;
				DataTypePriorityForMerge[(int)VariantDataType.Point2D] = 1;
				DataTypePriorityForMerge[(int)VariantDataType.Point3D] = 1;
				DataTypePriorityForMerge[(int)VariantDataType.NamedConstant] = 2;
				DataTypePriorityForMerge[(int)VariantDataType.IdentifierString] = 3;
				DataTypePriorityForMerge[(int)VariantDataType.DisplayString] = 4;
				DataTypePriorityForMerge[(int)VariantDataType.Boolean] = 5;
				DataTypePriorityForMerge[(int)VariantDataType.DateTime] = 6;
				DataTypePriorityForMerge[(int)VariantDataType.Int32] = 7;
				DataTypePriorityForMerge[(int)VariantDataType.Double] = 8;
				DataTypePriorityForMerge[(int)VariantDataType.DoubleAngle] = 9;
				DataTypePriorityForMerge[(int)VariantDataType.DoubleArea] = 9;
				DataTypePriorityForMerge[(int)VariantDataType.DoubleLength] = 9;
				DataTypePriorityForMerge[(int)VariantDataType.DoubleVolume] = 9;
			}
			public AttribBase Attrib;
			public VariantData Value;
			private ActualisedValue? _actualValue = null;

			public struct ActualisedValue
			{
				public DoubleLongUnion Number;
				public string String;
			}
			/// <summary>
			/// Converted once on first read and cached; AssignFrom carries the cache over.
			/// </summary>
			public ActualisedValue ActualValue
			{
				get
				{
					if (!_actualValue.HasValue)
					{
						_actualValue = GetActualValue(Value);
					}
					return _actualValue.Value;
				}
			}

			/// <summary>
			/// Integers, booleans and dates fill Number.Long, measured doubles fill Number.Double
			/// and strings fill String; other types give an empty value.
			/// </summary>
			static ActualisedValue GetActualValue(VariantData value)
			{
				VariantDataType dataType = value.DataType;
				switch (dataType)
				{
				case VariantDataType.Int32:
					return new ActualisedValue { Number = new DoubleLongUnion { Long = (long)value.ToInt32() } };
				case VariantDataType.Boolean:
					return new ActualisedValue { Number = new DoubleLongUnion { Long = (long)Convert.ToInt64(value.ToBoolean()) }};
				case VariantDataType.DateTime:
					return new ActualisedValue { Number = new DoubleLongUnion { Long = value.ToDateTime().Ticks } };
				case VariantDataType.Double:
					return new ActualisedValue { Number = new DoubleLongUnion { Double = value.ToDouble() } };
				case VariantDataType.DoubleLength:
					return new ActualisedValue { Number = new DoubleLongUnion { Double = value.ToDoubleLength() } };
				case VariantDataType.DoubleAngle:
					return new ActualisedValue { Number = new DoubleLongUnion { Double = value.ToDoubleAngle() } };
				case VariantDataType.DoubleArea:
					return new ActualisedValue { Number = new DoubleLongUnion { Double = value.ToDoubleArea() } };
				case VariantDataType.DoubleVolume:
					return new ActualisedValue { Number = new DoubleLongUnion { Double = value.ToDoubleVolume() } };
				case VariantDataType.DisplayString:
					return new ActualisedValue { String = value.ToDisplayString() };
				case VariantDataType.IdentifierString:
					return new ActualisedValue { String = value.ToIdentifierString() };
				case VariantDataType.NamedConstant:
					return new ActualisedValue { String = value.ToNamedConstant().DisplayName };
				default:
					return default;
				}
			}
			/// <summary>
			/// True when the argument's data type ranks strictly higher than this one's, so ties
			/// keep the existing property.
			/// </summary>
			public bool OtherHasMorePriority(Property other)
			{
				var otherValue = other.Value;
				if (DataTypePriorityForMerge[(int)(this.Value.DataType)]
				    < DataTypePriorityForMerge[(int)(otherValue.DataType)])
				{
					return true;
				}
				return false;
			}

			public void AssignFrom(Property property)
			{
				Attrib = property.Attrib;
				Value = property.Value;
				_actualValue = property._actualValue;
			}
		}
	}
}
