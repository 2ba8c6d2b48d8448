/*
 * Builds and records hierarchy identifiers for exported items while a caller walks a tree of
 * groups and model objects. Each push works out a node type, an authoring-tool id and a path for
 * an item, stores them through EntityStorage, and then puts the node type and the path on two
 * parallel stacks so the next item can see its parent. Every PushPathItemFor call must be matched
 * by one PopPathItem so that both stacks stay the same depth. Create returns the Tekla subclass.
 * That subclass takes the authoring-tool id from the model object's GUID in IFC form, and it
 * chains paths under the parent unless there is no parent or a Collection boundary lies between
 * them.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Model;
using ralveto.db;
using vim;
using vim.Vimexp2;
using vimexp;
using Guid = System.Guid;

namespace Evvirel
{
    public abstract class EvvirelIdGenerator
    {
        protected enum ENodeType
        {
            Partition,  // 0
            Layer,      // 1
            Collection, // 2
            Insert,     // 3
            Group,      // 4
            Composite,  // 5
            Geometry,   // 6
        }

        private readonly EntityStorage _entityStorage;
        /// <summary>
        /// Runs in step with _nodeTypePath: the top entry is the path of the innermost item that is
        /// still open, and the next item uses it as its parent.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected abstract String GetAuthoringToolId(HierarchyNodeType nodeType, ModelObject modelObject);

        protected abstract EntityPath GetPath(ModelObject modelObject, HierarchyNodeType nodeType, String authoringToolId);

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new TeklaEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// Only assemblies become Insert nodes; every other model object, including parts, bolts
        /// and reinforcement, is treated as Geometry.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(ModelObject mo)
        {
            if (mo is Assembly)
                return HierarchyNodeType.Insert;


            return HierarchyNodeType.Geometry;
        }

        protected string GetRevitElementId()
        {
            return string.Empty;
        }

        protected string GetNavisworksGuid()
        {
            return string.Empty;
        }

        protected EntityPath GetDefaultPath()
        {
            var parentPath = ParentPath;
            var parentNodeType = ParentNodeType;
            return null;
        }

        /// <summary>
        /// Null when nothing has been pushed, which GetPath takes as the signal to start a fresh
        /// root path.
        /// </summary>
        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;

        /// <summary>
        /// Falls back to Partition on an empty stack, so a top-level item never looks as if it sits
        /// under a Collection.
        /// </summary>
        protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Partition;

        public sealed class TeklaEvvirelIdGenerator : EvvirelIdGenerator
        {
            public TeklaEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
            {
            }

            protected override String GetAuthoringToolId(HierarchyNodeType nodeType, ModelObject modelObject)
            {
                //AuthoringToolID
                Guid guid = modelObject.Identifier.GUID;
                // The object's System.Guid is converted with IfcGuidConversion, so the stored id
                // is the IFC GlobalId string form of the Tekla GUID rather than the usual
                // hyphenated text.
                return IfcGuidConversion.ConvertToIfcGuid(guid).value.ToString(); 
            }

            protected override EntityPath GetPath(ModelObject modelObject, HierarchyNodeType nodeType, String authoringToolId)
            {
                EntityPath parentPath = ParentPath;
                HierarchyNodeType parentNodeType = ParentNodeType;
                EntityPath currentPath;
                // A fresh path starts when there is no parent or when either this node or its
                // parent is a Collection; otherwise the id is appended to the parent. Example:
                // Geometry under a Group "Walls" yields Walls followed by its id, while Geometry
                // directly under a Collection yields its id alone.
                if (parentPath == null || nodeType == HierarchyNodeType.Collection || parentNodeType == HierarchyNodeType.Collection)
                {
                    // A null id falls back to a name-based path, so the path is never built from a
                    // null string.
                    currentPath = authoringToolId != null
                         ? EntityPath.CreateFromAuthoringToolId(authoringToolId)
                         : CreateEntityPathFromName(modelObject);
                }
                else
                    currentPath = authoringToolId != null
                    ? parentPath.AppendAuthoringToolId(authoringToolId)
                    : parentPath.AppendName("ModelObject");
                return currentPath;
            }

            public EntityPath CreateEntityPathFromName(ModelObject modelObject)
            {
                return EntityPath.CreateFromName("ModelObject");
            }
        }

        /// <summary>
        /// Group nodes always start a fresh name-only path (not appended to the parent) and are
        /// stored with no authoring-tool id. Type.ToString gives the full type name, for example
        /// "Tekla.Structures.Model.Beam".
        /// </summary>
        public void PushPathItemFor(int itemId, Type systemType)
        {
            HierarchyNodeType nodeType = HierarchyNodeType.Group;
            var entityPath = EntityPath.CreateFromName(systemType.ToString());
            _entityStorage.StoreEvvirelParams(itemId: itemId, nodeType: nodeType,
                    authoringToolId: null, path: entityPath);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(entityPath);
        }

        /// <summary>
        /// Same as the Type overload, but the group is named by the caller's string.
        /// </summary>
        public void PushPathItemFor(int itemId, string group_name)
        {
            HierarchyNodeType nodeType = HierarchyNodeType.Group;
            var entityPath = EntityPath.CreateFromName(group_name);
            _entityStorage.StoreEvvirelParams(itemId: itemId, nodeType: nodeType,
                    authoringToolId: null, path: entityPath);
            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(entityPath);
        }

        /// <summary>
        /// The order matters: GetPath reads the stack tops as the parent, so the path is built and
        /// stored before this item is pushed, and children pushed later see this item as their
        /// parent.
        /// </summary>
        public void PushPathItemFor(int itemId, ModelObject modelObject)
        {
            HierarchyNodeType nodeType = GetNavisworksNodeType(modelObject);
            String authoringToolId = GetAuthoringToolId(nodeType, modelObject);
            EntityPath path = GetPath(modelObject, nodeType, authoringToolId);

            _entityStorage.StoreEvvirelParams(itemId: itemId, nodeType: nodeType,
                    authoringToolId: authoringToolId, path: path);

            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Pops both stacks together; popping more times than items were pushed makes Stack.Pop
        /// throw InvalidOperationException.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

    }
}
