/*
 * Builds identifier paths for the items of a model hierarchy while a caller walks it depth first.
 * For each item, the caller passes its attributes to OnAttribute. The subclass chosen by Create
 * turns those attributes into ID and name fields. PushPathItemFor then gets the item's path from
 * GetPath, stores it with the IDs, clears the fields and pushes the path and node type. Each push
 * needs a matching PopPathItem once the item's children are done, so the top of the two stacks
 * always describes the current parent.
 */
using Autodesk.Navisworks.Api;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using ralveto.db;
using vim;
using vimexp;
using Evvirel.Navisworks;

namespace Evvirel
{
	public abstract class EvvirelIdGenerator
	{
		private readonly EntityStorage _entityStorage;

		/// <summary>
		/// NWC and DGN share one generator, and any other source type uses the default.
		/// alternativeEvvirelIdForIfc matters only for IFC.
		/// </summary>
		public static EvvirelIdGenerator Create(SceneType modelSourceType, EntityStorage entityStorage, bool alternativeEvvirelIdForIfc)
		{
			switch (modelSourceType)
			{
				case SceneType.REVIT:
					return new RevitEvvirelIdGenerator(entityStorage);
				case SceneType.AUTOCAD:
					return new AutoCadEvvirelIdGenerator(entityStorage);
				case SceneType.IFC:
					if (!alternativeEvvirelIdForIfc)
						return new IFCEvvirelIdGenerator(entityStorage);
					else
						return new IfcImporterStyleEvvirelIdGenerator(entityStorage);
				case SceneType.DWF:
					return new DWFEvvirelIdGenerator(entityStorage);
				case SceneType.NWC:
				case SceneType.DGN:
					return new DGNNWCEvvirelIdGenerator(entityStorage);
				case SceneType.MDL_DGN:
					return new MDL_DGN_EvvirelIdGenerator(entityStorage);
				case SceneType.AVEVA:
					return new AVEVAEvvirelIdGenerator(entityStorage);
				default:
					return new DefaultEvvirelIdGenerator(entityStorage);
			}
		}

		/// <summary>
		/// The checks run in a fixed order and the first match wins, so an item with geometry
		/// counts as Geometry even if it is also an insert or a collection. An item that matches
		/// none of the checks is a Folder.
		/// </summary>
		public static HierarchyNodeType GetNavisworksNodeType(ModelItem modelItem)
		{
			if (modelItem.HasGeometry)
				return HierarchyNodeType.Geometry;
			if (modelItem.IsComposite)
				return HierarchyNodeType.Composite;
			if (modelItem.IsInsert)
				return HierarchyNodeType.Instance;
			if (modelItem.IsCollection)
				return HierarchyNodeType.Group;
			if (modelItem.IsLayer)
				return HierarchyNodeType.Layer;
			if (modelItem.HasModel)
				return HierarchyNodeType.Model;

			return HierarchyNodeType.Folder;
		}

		/// <summary>
		/// Some overrides read ParentNodeType, so an item must be resolved before it is pushed,
		/// while the top of the stack is still its parent.
		/// </summary>
		public virtual HierarchyNodeType ResolveNodeType(ModelItem modelItem)
		{
			return GetNavisworksNodeType(modelItem);
		}

		protected abstract string AuthoringToolId { get; }
		protected abstract string IfcGuid { get; }

		private EntityPath ParentPath
		{
			get
			{
				if (_evvirelIdPath.Count > 0)
				{
					return _evvirelIdPath.Peek();
				}
				return null;
			}
		}

		/// <summary>
		/// With an empty stack, a root item is treated as sitting under a Model.
		/// </summary>
		protected HierarchyNodeType ParentNodeType =>
			_nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Model;

		protected string RevitElementIdProp { get; private set; }
		protected string DgnElementIdProp { get; private set; }
		protected string NWItemGuidProp { get; private set; }
		/// <summary>
		/// Falls back to the type value when no name was captured.
		/// </summary>
		protected string Name => _name ?? _type;

		/// <summary>
		/// Both stacks are pushed and popped together, so entries at the same depth belong to the
		/// same item.
		/// </summary>
		private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
		private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

		protected EvvirelIdGenerator(EntityStorage entityStorage)
		{
			_entityStorage = entityStorage;
		}

		protected abstract EntityPath GetPath(HierarchyNodeType nodeType, HierarchyNodeType parentNodeType);

		public abstract void OnAttribute<T>(AttribBase attrib, T value);

		private void ClearDefaultAttributes()
		{
			RevitElementIdProp = null;
			NWItemGuidProp = null;
			DgnElementIdProp = null;
			_name = null;
			_type = null;
		}

		protected abstract void ClearAttributes();

		private string _name;
		private string _type;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void OnDefaultAttribute<T>(AttribBase attrib, T value)
		{
			// Each ID field keeps the first matching attribute of the item. Every match returns,
			// so one attribute fills at most one field.
			if (RevitElementIdProp == null &&
			    PropertyUtils.IsRevitElementIdProperty(attrib.category_name, attrib.name))
			{
				RevitElementIdProp = value.ToString();
				return;
			}

			if (DgnElementIdProp == null &&
				PropertyUtils.IsDgnElementGuidProperty(attrib.category_name, attrib.name))
			{
				DgnElementIdProp = value.ToString();
				return;
			}

			if (NWItemGuidProp == null &&
			    PropertyUtils.IsNwItemGuidProperty(attrib.category_name, attrib.name))
			{
				NWItemGuidProp = value.ToString();
				return;
			}

			// Once a name is stored, type attributes are ignored too. A type is kept only if it
			// arrives before any name.
			if (string.IsNullOrEmpty(_name))
			{
				if (PropertyUtils.IsNameProperty(attrib.category_name, attrib.name))
				{
					_name = value.ToString();
					return;
				}

				if (string.IsNullOrEmpty(_type) &&
				    PropertyUtils.IsTypeProperty(attrib.category_name, attrib.name))
				{
					_type = value.ToString();
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected EntityPath CreatePath()
		{
			// An item with an authoring tool ID gets a path made of that ID alone. An item without
			// one gets a path made of its name alone.
			return AuthoringToolId == null ? EntityPath.CreateFromName(Name) : EntityPath.CreateFromAuthoringToolId(AuthoringToolId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected EntityPath AppendPath()
		{
			// A root item has no parent path to extend, so it starts a new one, just as CreatePath
			// does.
			if (_evvirelIdPath.Count == 0)
			{
				return CreatePath();
			}
			
			var currentPath = _evvirelIdPath.Peek();
			return AuthoringToolId == null ? currentPath.AppendName(Name) : 
				currentPath.AppendAuthoringToolId(AuthoringToolId);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private EntityPath AppendPath(string pathItem, bool isATID)
		{
			if (_evvirelIdPath.Count == 0)
			{
				return isATID ? EntityPath.CreateFromAuthoringToolId(pathItem) : EntityPath.CreateFromName(pathItem);
			}

			var currentPath = _evvirelIdPath.Peek();
			return isATID ? currentPath.AppendAuthoringToolId(pathItem) : currentPath.AppendName(pathItem);
		}

		public void PushPathItemFor(int itemId, HierarchyNodeType nodeType)
		{
			// GetPath reads the fields gathered since the previous push. That is why the fields
			// are cleared only after the path and IDs have been stored.
			var entityPath = GetPath(nodeType, ParentNodeType);
			_entityStorage.StoreEvvirelParams(itemId, nodeType, AuthoringToolId, IfcGuid,
				entityPath, 0, false);

			ClearAttributes();
			ClearDefaultAttributes();

			_nodeTypePath.Push(nodeType);
			_evvirelIdPath.Push(entityPath);
		}
		
		/// <summary>
		/// Pushes a path item that is already known. It stores only the path, and it leaves the
		/// collected attributes as they are.
		/// </summary>
		public void PushPathItem(int itemId, HierarchyNodeType nodeType, string pathItem, bool isATID)
		{
			var entityPath = AppendPath(pathItem, isATID);
			_entityStorage.StorePathAndEvvirelId(itemId, entityPath);
			_nodeTypePath.Push(nodeType);
			_evvirelIdPath.Push(entityPath);
		}
		
		/// <summary>
		/// Each pop must match an earlier push, because Stack.Pop throws InvalidOperationException
		/// on an empty stack.
		/// </summary>
		public void PopPathItem()
		{
			_nodeTypePath.Pop();
			_evvirelIdPath.Pop();
		}

		/// <summary>
		/// Returns the last element of the current path, plus whether it was added as an ATID,
		/// which matches the arguments PushPathItem takes.
		/// </summary>
		public (string pathItem, bool isATID) PeekPathItem()
		{
			var entityPath = _evvirelIdPath.Peek();
			return (entityPath.path[entityPath.path.Count - 1],
					entityPath.IsAuthoringToolIdPathItem(entityPath.path.Count - 1));
		}
	}
}
