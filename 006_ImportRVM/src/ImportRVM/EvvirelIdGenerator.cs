/*
 * Builds a hierarchical path for each entity as entities are opened and closed, and stores each
 * entity's node type and path in the entity storage. PushPathItemFor maps the action to a node
 * type and asks the subclass for an authoring-tool id. It appends that id to the path on top of
 * the stack, or starts a root path, then stores and pushes the result. PopPathItem drops the top
 * of both stacks, so every push needs exactly one pop in nested order. The RVM subclass reads
 * static state from Scene and RVMEntityExport, so that state must be set before a push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vimexp;
using ralveto.db;

namespace ImportRVM
{
	public abstract class EvvirelIdGenerator
	{
        public sealed class RVMEvvirelIdGenerator : EvvirelIdGenerator
        {
            public RVMEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
            {

            }

            /// <summary>
            /// For a group action, the keys of the scene group stack are concatenated oldest first,
            /// because Reverse on a Stack yields bottom to top. The current group name is then
            /// appended, with "/" added in front when it lacks one. For example, keys "/A" and "/B"
            /// with current name "C" give "/A/B/C". For any other action, only the name is used.
            /// </summary>
            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, ActionType actionType)
            {
                var attribute = "";

                if(actionType == ActionType.biginGroup)
                {
                    foreach (var group in Scene.group_stack.Reverse())
                        attribute += group.Key;
                }

                if (!RVMEntityExport.current_group_name.StartsWith("/"))
                    return attribute + "/" + RVMEntityExport.current_group_name;

                return attribute + RVMEntityExport.current_group_name;
            }
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new RVMEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// Null when no entity is open, which makes the next path a root.
        /// </summary>
        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

        readonly EntityStorage _entityStorage;

        readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        /// <summary>
        /// Model and group actions become groups and objects become composites; every other action,
        /// including geometry and beginFile, becomes geometry.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(ActionType actionType)
        {
            switch(actionType)
            {
                case ActionType.beginModel: return HierarchyNodeType.Group;
                case ActionType.biginGroup: return HierarchyNodeType.Group;
                case ActionType.CObject: return HierarchyNodeType.Composite;
                default:return HierarchyNodeType.Geometry;
            }
        }

        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, ActionType actionType);

        /// <summary>
        /// With no parent, the path is rooted at the id, or at the fixed name "Entity" when the id
        /// is null. Otherwise the id, or failing that the node name, is appended to the parent
        /// path.
        /// </summary>
        protected EntityPath GetDefaultPath(string node_name, HierarchyNodeType nodeType, string authoringToolId)
        {
            var parentPath = ParentPath;
            EntityPath path;
            if (parentPath == null)
                path = authoringToolId != null ? EntityPath.CreateFromAuthoringToolId(authoringToolId) : EntityPath.CreateFromName("Entity");
            else
                path = authoringToolId != null ? parentPath.AppendAuthoringToolId(authoringToolId) : parentPath.AppendName(node_name);

            return path;
        }


        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        /// <summary>
        /// Stores the path for itemId first, then pushes it so that entities opened later become
        /// its children.
        /// </summary>
        public void PushPathItemFor(int itemId, ActionType actionType)
        {
            var nodeType = GetNavisworksNodeType(actionType);
            string authTool = GetAuthoringToolId(nodeType, actionType);
            var path = GetDefaultPath(RVMEntityExport.current_group_name, nodeType, authTool);

            _entityStorage.StoreEvvirelParams(itemId, nodeType, null, path);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }
    }
}
