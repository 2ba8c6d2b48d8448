/*
 * Assigns each imported element a hierarchy node type and an entity path, records both in the
 * entity storage, and keeps stacks that mirror the current nesting of elements. Callers push an
 * item when entering an element and pop it when leaving, so every PushPathItemFor needs a matching
 * PopPathItem. The top of the stacks is the parent of the next element. The nested 12d generator,
 * which Create returns, builds a path from the authoring tool id when one is given, and otherwise
 * from the name under the parent's path.
 */
using System;
using System.Collections.Generic;
using vim;
using ralveto.db;
using vimexp;

namespace Import12d {
	public abstract class EvvirelIdGenerator {
		private readonly EntityStorage _entityStorage;
		/// <summary>
		/// Kept parallel to _nodeTypePath: both are pushed and popped together, so their tops
		/// always belong to the same element.
		/// </summary>
		private readonly Stack<vim.EntityPath> _evvirelIdPath = new Stack<EntityPath>();
		private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

		/// <summary>
		/// Evvirel's path for the element.
		/// </summary>
		protected abstract EntityPath GetPath(HierarchyNodeType nodeType, string authoringToolId, string name);

		/// <summary>
		/// NodeType of the parent element.
		/// </summary>
		protected HierarchyNodeType ParentNodeType {
			get {
				// A top-level element, with nothing pushed, gets Collection as its parent type.
				return _nodeTypePath.Count <= 0 ? HierarchyNodeType.Collection : _nodeTypePath.Peek();
			}
		}

		protected EvvirelIdGenerator(EntityStorage entityStorage) {
			_entityStorage = entityStorage;
		}

		public void PushPathItemFor(int itemId, string authoringToolId, XML12d_ElementType element_type, string name) {
			// Element types not listed below, such as StringDrainage, keep Group.
			var nodeType = HierarchyNodeType.Group;
			switch (element_type) {
				case XML12d_ElementType.Model:
					nodeType = HierarchyNodeType.Group; break;
				case XML12d_ElementType.Primitive:
					nodeType = HierarchyNodeType.Composite; break;
				case XML12d_ElementType.StringSuper:
					nodeType = HierarchyNodeType.Composite; break;
				case XML12d_ElementType.Geometry:
					nodeType = HierarchyNodeType.Geometry; break;
			}

			var p = GetPath(nodeType, authoringToolId, name);
			_entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, p, false);

			_nodeTypePath.Push(nodeType);
			_evvirelIdPath.Push(p);
		}

		public void PopPathItem() {
			_nodeTypePath.Pop();
			_evvirelIdPath.Pop();
		}

		public static EvvirelIdGenerator Create(EntityStorage entityStorage) {
			return new EvvirelIdGenerator12d(entityStorage);
		}


		public sealed class EvvirelIdGenerator12d : EvvirelIdGenerator {
			/// <summary>
			/// Evvirel's path of the parent element.
			/// </summary>
			private EntityPath ParentPath {
				get {
					return _evvirelIdPath.Count <= 0 ? null : _evvirelIdPath.Peek();
				}
			}

			public EvvirelIdGenerator12d(EntityStorage entityStorage) : base(entityStorage) {
			}

			protected override EntityPath GetPath(HierarchyNodeType nodeType, string authoringToolId, string sName) {
				if (authoringToolId != null) {
					return vim.EntityPath.CreateFromAuthoringToolId(authoringToolId);
				}

				return ParentPath != null ? ParentPath.AppendName(sName) : vim.EntityPath.CreateFromName(sName);
			}
		}
	}
}
