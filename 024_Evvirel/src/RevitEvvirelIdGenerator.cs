/*
 * Source-specific ID generators, chosen by the base factory according to model type. Each one
 * decides which attribute supplies an item's authoring tool ID. Through GetPath, each also decides
 * whether an item's path starts afresh or extends its parent's. Revit and IFC restart paths at
 * certain depths, the IFC importer style restarts at every item that has an ID, and the others
 * always extend the parent path. Matching static helpers read the same ID from a property
 * collection and map one node type to another.
 */
using Autodesk.Navisworks.Api;
using ralveto.db;
using vimexp;
using vim;
using Evvirel.Navisworks;

namespace Evvirel
{
	public sealed class RevitEvvirelIdGenerator : EvvirelIdGenerator
	{
		public RevitEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			OnDefaultAttribute(attrib, value);
		}

		public override HierarchyNodeType ResolveNodeType(ModelItem modelItem)
		{
			// With an empty stack the parent counts as Model, so an instance at the root also
			// becomes a Group.
			var nodeType = GetNavisworksNodeType(modelItem);
			// Instances beneath a model must be groups
			return ParentNodeType == HierarchyNodeType.Model && nodeType == HierarchyNodeType.Instance ? 
				HierarchyNodeType.Group : nodeType;
		}

		protected override void ClearAttributes()
		{
		}

		/// <summary>
		/// The Revit element ID supplies the path item, and the item GUID is stored as the IFC
		/// GUID.
		/// </summary>
		protected override string AuthoringToolId => RevitElementIdProp;
		protected override string IfcGuid => NWItemGuidProp;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			// A path restarts under a Model, and it also restarts for any non-Group node whose
			// parent is ordered at or before Group. Groups under such parents, and nodes under
			// later parents, extend the parent path. So a Geometry child of a Group gets a path
			// made of its own ID alone.
			return parentNodeType == HierarchyNodeType.Model || 
					(parentNodeType <= HierarchyNodeType.Group && nodeType != HierarchyNodeType.Group)
					   ? CreatePath()
					   : AppendPath();
		}

		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			return PropertyUtils.GetRevitElementId(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			// Every node type except Group maps to Group, and Group maps to Model.
			return nodeType != HierarchyNodeType.Group
					   ? HierarchyNodeType.Group
					   : HierarchyNodeType.Model;
		}
	}

	public sealed class AutoCadEvvirelIdGenerator : EvvirelIdGenerator
	{
		public AutoCadEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		protected override void ClearAttributes()
		{
			// Resetting for each item keeps one item's handle from carrying over to the next.
			AutocadEntityIdProp = null;
		}

		private string AutocadEntityIdProp { get; set; }

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			// Once the handle is found, every later attribute of the item is skipped, default ones
			// included. Name or GUID values that arrive after the handle are therefore not
			// recorded.
			if (AutocadEntityIdProp != null)
				return;

			if (attrib.category_name == PropertyCategoryNames.AutoCadEntityHandle &&
			    attrib.name == DataPropertyNames.AutoCadEntityHandleValue)
			{
				AutocadEntityIdProp = value.ToString();
				return;
			}

			OnDefaultAttribute(attrib, value);
		}

		/// <summary>
		/// Falls back to the item GUID when the entity has no handle.
		/// </summary>
		protected override string AuthoringToolId => AutocadEntityIdProp ?? NWItemGuidProp;
		protected override string IfcGuid => NWItemGuidProp;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			return AppendPath();
		}

		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			return PropertyUtils.GetAutoCadEntityId(pc) ?? PropertyUtils.GetNwItemGuid(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			return HierarchyNodeType.Model;
		}
	}

	public sealed class IFCEvvirelIdGenerator : EvvirelIdGenerator
	{
		public IFCEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			// Keeps the IFC GUID whose ID type ranks highest so far. A later GUID replaces it only
			// if its type ranks higher by enum value, so on equal ranks the first one stays.
			if (PropertyUtils.IsIfcGuidProperty(attrib.category_display_name, attrib.display_name, out var ifcIdType) &&
				(int)ifcIdType > (int)CurrentIfcIdType)
			{
				IfcIdProp = value.ToString();
				CurrentIfcIdType = ifcIdType;
				return;
			}

			// After an IFC ID is found, default attributes stop being gathered. Name and the Revit
			// ID then hold only values from attributes that came earlier.
			if (IfcIdProp == null)
			{
				OnDefaultAttribute(attrib, value);
			}
		}

		protected override void ClearAttributes()
		{
			IfcIdProp = null;
			CurrentIfcIdType = PropertyUtils.IfcIdType.None;
		}

		private string IfcIdProp { get; set; }
		private PropertyUtils.IfcIdType CurrentIfcIdType { get; set; }

		/// <summary>
		/// Falls back to the Revit element ID. Because IfcGuid is null, no separate IFC GUID is
		/// stored.
		/// </summary>
		protected override string AuthoringToolId => IfcIdProp ?? RevitElementIdProp;
		protected override string IfcGuid => null;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			// Layer nodes, and nodes whose parent is ordered at or before Layer, start a new path.
			// Other nodes extend their parent's path.
			return nodeType == HierarchyNodeType.Layer || (parentNodeType <= HierarchyNodeType.Layer)
					   ? CreatePath()
					   : AppendPath();
		}

		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			return PropertyUtils.GetIfcGuid(pc) ?? PropertyUtils.GetRevitElementId(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			// Types ordered before Group map to Group, and all others map to Layer.
			return nodeType < HierarchyNodeType.Group
					   ? HierarchyNodeType.Group
					   : HierarchyNodeType.Layer;
		}
	}

	public sealed class IfcImporterStyleEvvirelIdGenerator : EvvirelIdGenerator
	{
		public IfcImporterStyleEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			// Collects IDs exactly as the IFC generator above does; only the way paths are built
			// differs.
			if (PropertyUtils.IsIfcGuidProperty(attrib.category_display_name, attrib.display_name, out var ifcIdType) &&
				(int)ifcIdType > (int)CurrentIfcIdType)
			{
				IfcIdProp = value.ToString();
				CurrentIfcIdType = ifcIdType;
				return;
			}

			if (IfcIdProp == null)
			{
				OnDefaultAttribute(attrib, value);
			}
		}

		protected override void ClearAttributes()
		{
			IfcIdProp = null;
			CurrentIfcIdType = PropertyUtils.IfcIdType.None;
		}

		private string IfcIdProp { get; set; }
		private PropertyUtils.IfcIdType CurrentIfcIdType { get; set; }

		protected override string AuthoringToolId => IfcIdProp ?? RevitElementIdProp;
		protected override string IfcGuid => null;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			// An item with an ID always gets a one-element path made of that ID, whatever its
			// depth. An item without an ID appends its name to the parent path, or starts a path
			// with its name at the root.
			return AuthoringToolId == null ? AppendPath() : EntityPath.CreateFromAuthoringToolId(AuthoringToolId);
		}
	}

	public sealed class DWFEvvirelIdGenerator : EvvirelIdGenerator
	{
		public DWFEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			OnDefaultAttribute(attrib, value);
		}

		protected override void ClearAttributes()
		{
		}

		/// <summary>
		/// The item GUID is the only ID used, so items without one are keyed by name.
		/// </summary>
		protected override string AuthoringToolId => NWItemGuidProp;
		protected override string IfcGuid => null;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			// Every item extends its parent's path, so the path grows by one element for each
			// pushed level.
			return AppendPath();
		}

		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			return PropertyUtils.GetNwItemGuid(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			return HierarchyNodeType.Model;
		}
	}
	
	public sealed class DGNNWCEvvirelIdGenerator : EvvirelIdGenerator
	{
		public DGNNWCEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		/// <summary>
		/// Uses the shared resolver, so folders with non-geometry children become Groups.
		/// </summary>
		public override HierarchyNodeType ResolveNodeType(ModelItem modelItem)
		{
			return LayerBeneathGroupNodeTypeResolver.Instance.ResolveNodeType(modelItem);
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			OnDefaultAttribute(attrib, value);
		}

		protected override void ClearAttributes()
		{
		}

		protected override string AuthoringToolId => NWItemGuidProp;
		protected override string IfcGuid => null;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			return AppendPath();
		}
		
		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			return PropertyUtils.GetNwItemGuid(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			return HierarchyNodeType.Model;
		}
	}
	
	public sealed class MDL_DGN_EvvirelIdGenerator : EvvirelIdGenerator
	{
		public MDL_DGN_EvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override HierarchyNodeType ResolveNodeType(ModelItem modelItem)
		{
			return LayerBeneathGroupNodeTypeResolver.Instance.ResolveNodeType(modelItem);
		}
		
		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			OnDefaultAttribute(attrib, value);
		}

		protected override void ClearAttributes()
		{
		}

		/// <summary>
		/// The DGN element GUID attribute serves as the ID.
		/// </summary>
		protected override string AuthoringToolId => DgnElementIdProp;
		protected override string IfcGuid => null;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			return AppendPath();
		}
		
		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			return PropertyUtils.Get_MDL_DGN_ItemGuid(pc);
		}
		
		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			return HierarchyNodeType.Model;
		}
	}
	
	public sealed class AVEVAEvvirelIdGenerator : EvvirelIdGenerator
	{
		public AVEVAEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override HierarchyNodeType ResolveNodeType(ModelItem modelItem)
		{
			return LayerBeneathGroupNodeTypeResolver.Instance.ResolveNodeType(modelItem);
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			OnDefaultAttribute(attrib, value);
		}

		protected override void ClearAttributes()
		{
		}

		/// <summary>
		/// The item name, or its type when no name was found, serves as the authoring tool ID, so
		/// paths are made of names marked as IDs.
		/// </summary>
		protected override string AuthoringToolId => Name;
		protected override string IfcGuid => null;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			return AppendPath();
		}

		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			// Reads the item GUID from a property collection, whereas the instance ID above comes
			// from the name.
			return PropertyUtils.GetNwItemGuid(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			return HierarchyNodeType.Model;
		}
	}
	
	public sealed class DefaultEvvirelIdGenerator : EvvirelIdGenerator
	{
		public DefaultEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		public override void OnAttribute<T>(AttribBase attrib, T value)
		{
			OnDefaultAttribute(attrib, value);
		}

		protected override void ClearAttributes()
		{
		}

		/// <summary>
		/// Uses the Revit element ID first and the item GUID otherwise. The GUID is also stored as
		/// the IFC GUID.
		/// </summary>
		protected override string AuthoringToolId => RevitElementIdProp ?? NWItemGuidProp;
		protected override string IfcGuid => NWItemGuidProp;

		protected override EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType)
		{
			return AppendPath();
		}
		
		public static string GetAuthoringToolId(PropertyCategoryCollection pc)
		{
			// Uses the same order of preference as AuthoringToolId, but reads from a property
			// collection.
			return PropertyUtils.GetRevitElementId(pc) ?? PropertyUtils.GetNwItemGuid(pc);
		}

		public static HierarchyNodeType GetNodeTypeToStopAt(HierarchyNodeType nodeType)
		{
			return HierarchyNodeType.Model;
		}
	}
}
