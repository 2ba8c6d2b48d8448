/*
 * Builds a path identifier for each exported Inventor component occurrence or surface body and
 * records it in the entity storage under the caller's item id. Two parallel stacks hold the path
 * and node type of the enclosing items. Callers must pair every PushPathItemFor with a PopPathItem
 * as they walk into and out of the hierarchy. The nested Inventor generator either starts a new
 * path or appends to the parent path on top of the stack, depending on whether a parent exists and
 * which node types are involved.
 */
using System;
using System.Collections.Generic;
using vim;
using vimexp;
using ralveto.db;

namespace Evvirel
{
    public abstract class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;

        /// <summary>
        /// The top of this stack is the path of the innermost entered item. It is kept in step with
        /// _nodeTypePath because both are pushed and popped together.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        /// <summary>
        /// Returns the nested Inventor generator as the concrete implementation.
        /// </summary>
        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new InventorEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// Ignores the occurrence and classifies every occurrence as an Insert node. Because this
        /// method is not virtual, the occurrence overload of GetPath never sees Collection as its
        /// own node type.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(Inventor.ComponentOccurrence entity)
        {
            return HierarchyNodeType.Insert;
        }

        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, Inventor.ComponentOccurrence entity);

        protected abstract EntityPath GetPath(Inventor.ComponentOccurrence entity, HierarchyNodeType nodeType, string authoringToolId);

        protected abstract EntityPath GetPath(Inventor.SurfaceBody sbody, HierarchyNodeType nodeType, string authoringToolId);

        /// <summary>
        /// Null before anything is pushed. GetPath treats null as a root and starts a new path
        /// instead of appending.
        /// </summary>
        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;
        /// <summary>
        /// Falls back to Layer on an empty stack, so a missing parent never counts as a Collection
        /// parent.
        /// </summary>
        protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Layer;

        public void PushPathItemFor(int itemId, Inventor.ComponentOccurrence co)
        {
            var nodeType = GetNavisworksNodeType(co);
            var authoringToolId = GetAuthoringToolId(nodeType, co);
            var evvirelId = GetPath(co, nodeType, authoringToolId);
            // Storing happens before the pushes, so GetPath above saw the enclosing item as the
            // parent. If StoreEvvirelParams throws, nothing is caught here and both stacks stay
            // unchanged.
            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, evvirelId, ignoreIfAlreadyStored: false);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(evvirelId);
        }

        public void PushPathItemFor(int itemId, Inventor.SurfaceBody sbody)
        {
            var nodeType = HierarchyNodeType.Geometry;
            var evvirelId = GetPath(sbody, nodeType, null);
            // Unlike the occurrence overload, a storage failure is swallowed here. The stacks are
            // still pushed, so the caller's later PopPathItem stays balanced.
            try {
                _entityStorage.StoreEvvirelParams(itemId, nodeType, null, evvirelId, ignoreIfAlreadyStored: false);
            }
            catch (Exception) {
                // already stored - do nothing
            }
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(evvirelId);
        }

        /// <summary>
        /// Removes the innermost item from both stacks. Without a matching push, Stack.Pop throws
        /// on the empty stack.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        public sealed class InventorEvvirelIdGenerator : EvvirelIdGenerator
        {
            public InventorEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
            { }

            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, Inventor.ComponentOccurrence co)
            {
                try {
                    // Reads the occurrence's reference key and turns it into a string with the
                    // active document's key manager. Any failure is logged and yields an empty
                    // string, which is not null, so GetPath still takes the authoring-tool-id
                    // branch rather than the name branch.
                    byte[] key=new byte[2];
                    co.GetReferenceKey(ref key, 0);
                    return ((Inventor.Document)Export.m_appSite.Application.ActiveDocument).ReferenceKeyManager.KeyToString(ref key);
                }
                catch (Exception ex) {
                    amazon.lib.Log.Write("During GetAuthoringToolId exception ocurred: ", ex.ToString());
                }
                return string.Empty;
            }

            protected override EntityPath GetPath(Inventor.ComponentOccurrence component, HierarchyNodeType nodeType, string authoringToolId)
            {
                var parentPath = ParentPath;
                var parentType = ParentNodeType;
                // A new path starts when there is no parent, or when this node or its parent is a
                // Collection; otherwise the id is appended to the parent path. For example, an
                // occurrence nested in another gets the parent path plus its own id, while a
                // top-level one gets a path from its id alone. With a null id, a root uses the
                // occurrence name and a child appends the fixed name Entity.
                return parentPath == null || nodeType == HierarchyNodeType.Collection
                    || parentType == HierarchyNodeType.Collection
                    ? (authoringToolId != null
                        ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                        : EntityPath.CreateFromName(component.Name))
                    : (authoringToolId != null
                        ? parentPath.AppendAuthoringToolId(authoringToolId)
                        : parentPath.AppendName("Entity"));
            }

            protected override EntityPath GetPath(Inventor.SurfaceBody sbody, HierarchyNodeType nodeType, string authoringToolId)
            {
                var parentPath = ParentPath;
                var parentType = ParentNodeType;
                // Uses the same branching as the occurrence overload, but a null id names the path
                // after the body's Type value. PushPathItemFor passes null, so a body under an
                // occurrence becomes the parent path plus that type name.
                return parentPath == null || nodeType == HierarchyNodeType.Collection
                    || parentType == HierarchyNodeType.Collection
                    ? (authoringToolId != null
                        ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                        : EntityPath.CreateFromName(sbody.Type.ToString()))
                    : (authoringToolId != null
                        ? parentPath.AppendAuthoringToolId(authoringToolId)
                        : parentPath.AppendName(sbody.Type.ToString()));
            }
        }

        protected enum ENodeType
        {
            Partition,
            Layer,
            Collection,
            Insert,
            Group,
            Composite,
            Geometry
        };
    }
}
