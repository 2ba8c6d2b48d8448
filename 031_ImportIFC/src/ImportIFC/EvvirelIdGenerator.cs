/*
 * Builds hierarchy paths for imported items while a caller walks the model tree depth first,
 * storing each node's path and hierarchy type in the entity storage. The caller pushes a node with
 * one of the PushPathItemFor overloads before visiting its children and calls PopPathItem
 * afterwards, so the top of the path stack is the enclosing node. Create returns the IFC subclass,
 * whose GetPath decides how a path is formed.
 */
using System.Collections.Generic;
using ralveto.db;
using vim;
using vimexp;

namespace ImportIFC
{
	public abstract class EvvirelIdGenerator
	{
		private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
		private readonly Stack<HierarchyNodeType?> _nodeTypePath = new Stack<HierarchyNodeType?>();
		private readonly EntityStorage _entityStorage;

		protected EvvirelIdGenerator(EntityStorage entityStorage)
		{
			_entityStorage = entityStorage;
		}

		/// <summary>
		/// Null at the root, which makes GetPath start a new path instead of appending to one.
		/// </summary>
		protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

		public static EvvirelIdGenerator Create(EntityStorage entityStorage)
		{
			return new IfcEvvirelIdGenerator(entityStorage);
		}

		public void PushPathItemFor(int itemId, string globalId, string ifcType, string name, bool geometryExists, bool childrenExist, bool reImport)
		{
			var nodeType = GetNavisworksNodeType(ifcType, geometryExists, childrenExist);

			// The path is computed before the push so that ParentPath still refers to the
			// enclosing node, not this one.
			var path = GetPath(globalId, name);
			_entityStorage.StoreEvvirelParams(itemId, nodeType, globalId, path, true);

			_evvirelIdPath.Push(path);
			_nodeTypePath.Push(nodeType);
		}

		public void PushPathItemFor(int itemId, string sName)
		{
			var path = GetPath(null, sName);
			_entityStorage.StoreEvvirelParams(itemId, HierarchyNodeType.Group, null, path, false);

			_nodeTypePath.Push(HierarchyNodeType.Group);
			_evvirelIdPath.Push(path);
		}

		public void PopPathItem()
		{
			if (_nodeTypePath.Count > 0)
				_nodeTypePath.Pop();
			if (_evvirelIdPath.Count > 0)
				_evvirelIdPath.Pop();
		}

		protected abstract EntityPath GetPath(string authoringToolId, string sName);

		/// <summary>
		/// IFC spatial types get fixed kinds. Other types are classified by content: an element
		/// with geometry but no children becomes Geometry, one with both becomes Composite, and one
		/// with neither becomes Group.
		/// </summary>
		private static HierarchyNodeType GetNavisworksNodeType(string ifcType, bool geometryExists, bool childrenExists)
		{
			switch (ifcType)
			{
				case "IfcProject":
					return HierarchyNodeType.Layer;
				case "IfcSite" when geometryExists && childrenExists:
					return HierarchyNodeType.Group;
				case "IfcSite" when geometryExists:
					return HierarchyNodeType.Composite;
				case "IfcSite":
					return HierarchyNodeType.Group;
				case "IfcBuilding":
					return HierarchyNodeType.Group;
				case "IfcBuildingStorey":
					return HierarchyNodeType.Collection;
				case "IfcSpace":
					return HierarchyNodeType.Composite;
				case "IfcElementAssembly":
					return HierarchyNodeType.Composite;
				default:
				{
					if (geometryExists && childrenExists)
						return HierarchyNodeType.Composite;
					if (geometryExists)
						return HierarchyNodeType.Geometry;
					return HierarchyNodeType.Group;
				}
			}
		}
	}

	public sealed class IfcEvvirelIdGenerator : EvvirelIdGenerator
	{
		public IfcEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
		{
		}

		protected override EntityPath GetPath(string authoringToolId, string sName)
		{
			// A node with a global id gets a path from that id alone; a node without one appends
			// its name to the parent path.
			return authoringToolId == null
				? ParentPath != null ? ParentPath.AppendName(sName) : EntityPath.CreateFromName(sName)
				: EntityPath.CreateFromAuthoringToolId(authoringToolId);
		}
	}
}
