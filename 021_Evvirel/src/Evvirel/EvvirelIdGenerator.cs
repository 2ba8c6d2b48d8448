/*
 * Builds a path for each node while a caller walks a node hierarchy, and records each node's
 * identifier data in an EntityStorage for later export. The caller calls PushPathItemFor when it
 * enters a node and PopPathItem when it leaves, so the two stacks always mirror the current branch
 * and the calls must pair up. On each push, the concrete generator gets an authoring-tool id from
 * the entity and builds a path from that id and the current parent. It stores both under the item
 * id, then makes that path the new parent. Create always returns the nested sealed generator.
 */
using System;
using System.Collections.Generic;
using DorviLin;
using ralveto.db;
using vim;
using vimexp;

namespace Evvirel
{
	public abstract class EvvirelIdGenerator
	{
		/// <summary>
		/// Set once in the constructor; it receives one StoreEvvirelParams call for every pushed
		/// node.
		/// </summary>
		private readonly EntityStorage _entityStorage;
		protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, object entity);
		protected abstract EntityPath GetPath(object entity, HierarchyNodeType nodeType, string authoringToolId);

		#region Properties

		/// <summary>
		/// a path to the last element we saw in the hierarchy
		/// </summary>
		private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();

		/// <summary>
		/// the node type of the last element we saw in the hierarchy
		/// </summary>
		private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

		/// <param name="entityStorage">for storing params for further export</param>
		protected EvvirelIdGenerator(EntityStorage entityStorage)
		{
			_entityStorage = entityStorage;
		}
		#endregion

		#region Public methods:
		/// <param name="entityStorage">for storing params for further export</param>
		public static EvvirelIdGenerator Create(EntityStorage entityStorage)
		{
			return new ArchiCadEvvirelIdGenerator(entityStorage);
		}

		/// <summary>
		/// Null while nothing has been pushed, which GetPath treats as a root that starts a fresh
		/// path.
		/// </summary>
		protected EntityPath ParentPath
		{
			get
			{
				return _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;
			}
		}


		/// <summary>
		/// Gives Group when the stack is empty, so a root node is never treated as the child of a
		/// Partition.
		/// </summary>
		protected HierarchyNodeType ParentNodeType
		{
			get
			{
				return _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Group;
			}
		}

		public void PushPathItemFor(int itemId, object entity, HierarchyNodeType nodeType)
		{
			var authoringToolId = GetAuthoringToolId(nodeType, entity);
			// GetPath runs before the push below, so ParentPath and ParentNodeType still describe
			// the enclosing node and not this one.
			EntityPath path = GetPath(entity, nodeType, authoringToolId);

			_entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);

			_nodeTypePath.Push(nodeType);
			_evvirelIdPath.Push(path);
		}

		/// <summary>
		/// Pops both stacks together to keep them aligned; popping more often than pushing throws
		/// InvalidOperationException from Stack.Pop.
		/// </summary>
		public void PopPathItem()
		{
			_nodeTypePath.Pop();
			_evvirelIdPath.Pop();
		}
		#endregion

		#region Nested Types:

		protected enum ENodeType
		{
			Partition = 0,
			Layer,
			Collection,
			Insert,
			Group,
			Composite,
			Geometry
		}

		public sealed class ArchiCadEvvirelIdGenerator : EvvirelIdGenerator
		{
			#region Constructing:

			public ArchiCadEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
			{
			}
			#endregion
			/// <summary>
			/// Returns null for a string entity and for a property array without an Id key, and an
			/// empty string for any other entity. A property array alternates key and value
			/// strings. A key written as "&lt;Group&gt;Name" splits on the angle brackets into
			/// three parts, and only its last part is compared; any other key is compared whole.
			/// Example: ["&lt;G&gt;Name","A","Id","42"] returns "42".
			/// </summary>
			protected override string GetAuthoringToolId(HierarchyNodeType nodeType, object entity)
			{
				if (entity is string)
				{
					return null;
				}
				if (entity is Array)
				{
					Array props = entity as Array;

					// Runs to Length / 2, so an odd trailing element is ignored.
					for (int prop = 0; prop < props.Length / 2; prop++)
					{
						string[] out_keys = ((string)props.GetValue(prop * 2)).Split(new char[] { '<', '>' });

						string keyId = out_keys.Length == 3 ? out_keys[2] : ((string)props.GetValue(prop * 2));
						string val = (string)props.GetValue(prop * 2 + 1);

						if (keyId == "Id")
						{
							return val;
						}
					}
					return null;

				}
				
				return String.Empty;
			}
			protected override EntityPath GetPath(object entity, HierarchyNodeType nodeType, string authoringToolId)
			{
				EntityPath newPath;
				EntityPath parent = ParentPath;
				HierarchyNodeType parentType = ParentNodeType;

				// Geometry and Layer nodes, children of a Partition, and roots start a new path,
				// while every other node extends its parent's path. A null id falls back to the
				// name "Entity".
				if (nodeType == HierarchyNodeType.Geometry || nodeType == HierarchyNodeType.Layer
					|| parentType == HierarchyNodeType.Partition || parent == null)
				{
					newPath = authoringToolId != null ? EntityPath.CreateFromAuthoringToolId(authoringToolId) : EntityPath.CreateFromName("Entity");
				}
				else
				{
					newPath = authoringToolId != null ? parent.AppendAuthoringToolId(authoringToolId) : parent.AppendName("Entity");
				}
				return newPath;
			}
		}
		#endregion
	}
}
