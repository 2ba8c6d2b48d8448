/*
 * Builds hierarchical entity paths while a caller walks an entity tree depth-first. Each
 * PushPathItemFor call derives a path for one item, records it with the item's node type and
 * authoring-tool id in the EntityStorage, and pushes path and type onto two parallel stacks.
 * PopPathItem must be called once per push, in reverse order, so that ParentPath and
 * ParentNodeType always describe the current parent. Create returns the SketchUp variant.
 */
using System.Collections.Generic;
using vimexp;

namespace Beldelin
{
    public abstract class EvvirelIdGenerator
    {
        /// <summary>
        /// SketchUp variant: the authoring-tool id is the string form of entityID, and paths
        /// restart at every group boundary instead of nesting under the parent.
        /// </summary>
        public sealed class SketchUpEvvirelIdGenerator : EvvirelIdGenerator
        {
            public SketchUpEvvirelIdGenerator(vimexp.EntityStorage entityStorage) : base(entityStorage)
            {
            }

            protected override string GetAuthoringToolId(ralveto.db.HierarchyNodeType nodeType, SKP_H skp)
            {
                return skp.entityID.ToString();
            }

            /// <summary>
            /// With parent path P and id "42", a non-group child of a non-group parent gets P+"42".
            /// A Group node, a child of a Group, or any item at root level (empty stack) gets a
            /// path built from "42" alone, so groups start a new path chain. A null id falls back
            /// to the fixed name "Entity", either alone or appended to P.
            /// </summary>
            protected override vim.EntityPath GetPath(SKP_H skp, ralveto.db.HierarchyNodeType nodeType, string authoringToolId)
            {
                // generate unique based on just parent path and guid
                var parentPath = ParentPath;
                var parentNodeType = ParentNodeType;
                if (parentPath == null || nodeType == ralveto.db.HierarchyNodeType.Group || parentNodeType == ralveto.db.HierarchyNodeType.Group)
                    return authoringToolId != null ? vim.EntityPath.CreateFromAuthoringToolId(authoringToolId) : vim.EntityPath.CreateFromName("Entity");

                if (authoringToolId == null)
                    return parentPath.AppendName("Entity");
                return parentPath.AppendAuthoringToolId(authoringToolId);
            }
        }

        /// <summary>
        /// Receives one StoreEvvirelParams call per pushed item.
        /// </summary>
        private readonly EntityStorage _entityStorage;

        /// <summary>
        /// Kept in step with _nodeTypePath: both stacks are pushed and popped together, so their
        /// tops always belong to the same parent item.
        /// </summary>
        private readonly Stack<vim.EntityPath> _evvirelIdPath = new Stack<vim.EntityPath>();
        private readonly Stack<ralveto.db.HierarchyNodeType> _nodeTypePath = new Stack<ralveto.db.HierarchyNodeType>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage) => new SketchUpEvvirelIdGenerator(entityStorage);

        /// <summary>
        /// Gets authoring tool id value for the entity
        /// </summary>
        protected abstract string GetAuthoringToolId(ralveto.db.HierarchyNodeType nodeType, SKP_H skp);

        /// <summary>
        /// Gets entire path that consist of unique folder names
        /// </summary>
        protected abstract vim.EntityPath GetPath(SKP_H skp, ralveto.db.HierarchyNodeType nodeType, string authoringToolId);

        /// <summary>
        /// If you need to override default path generation logic in your plugin, use <see cref="GetDefaultPath(SKP_H, vib.db.HierarchyNodeType, string)"/>
        /// </summary>
        protected vim.EntityPath GetDefaultPath(SKP_H entity, ralveto.db.HierarchyNodeType nodeType, string authoringToolId)
        {
            var parentPath = ParentPath;
            vim.EntityPath entityPath = null;
            if (parentPath == null)
            {
                entityPath = authoringToolId != null
                    ? vim.EntityPath.CreateFromAuthoringToolId(authoringToolId)
                    : vim.EntityPath.CreateFromName(entity.name);
            }
            else
            {
                entityPath = authoringToolId != null
                    ? parentPath.AppendAuthoringToolId(authoringToolId)
                    : parentPath.AppendName("Entity");
            }
            return entityPath;
        }

        /// <summary>
        /// Null while the stack is empty, meaning the next item is at root level.
        /// </summary>
        protected vim.EntityPath ParentPath => _evvirelIdPath.Count > 0 
            ? _evvirelIdPath.Peek() 
            : null;

        /// <summary>
        /// With an empty stack this reports ViewReality, so a root item never looks like a child of
        /// a Group.
        /// </summary>
        protected ralveto.db.HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0
            ? _nodeTypePath.Peek() 
            : ralveto.db.HierarchyNodeType.ViewReality;

        /// <summary>
        /// The path is computed before the item is pushed, so GetPath sees the item's parent, not
        /// the item itself.
        /// </summary>
        public void PushPathItemFor(int itemId, SKP_H skp)
        {
            var nodeType = skp.type;

            string authoringToolId = skp.entityID.ToString();

            vim.EntityPath entityPath = GetPath(skp, nodeType, authoringToolId);
            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, entityPath);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(entityPath);
        }

        /// <summary>
        /// Pops both stacks. It must match an earlier PushPathItemFor, or the stacks go out of step
        /// with the tree walk.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }
    }
}
