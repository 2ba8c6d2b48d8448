/*
 * Tracks the current position in a nested drawing hierarchy with two stacks kept in step, one of
 * entity paths and one of node types. Each PushPathItemFor overload works out a node type, an
 * authoring-tool id and a path, records them in the entity storage under the caller's item id, and
 * then pushes them so that items visited next can build their paths from this one. Callers must
 * pair every push with one PopPathItem in nesting order. Create returns the AutoCAD subclass,
 * which uses the entity handle as the id and decides when a path extends its parent and when it
 * starts afresh.
 */
namespace Evvirel
{
    using System.Collections.Generic;

    using Autodesk.AutoCAD.DatabaseServices;
    using ralveto.db;
    using vim;
    using vimexp;

    public abstract class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;

        /// <summary>
        /// Both stacks are pushed and popped together, so their tops always describe the same
        /// parent item.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new AutoCadEvvirelIdGenerator(entityStorage);
        }

        /// <summary>
        /// Block references become Insert nodes and every other entity becomes a Geometry node.
        /// </summary>
        protected HierarchyNodeType GetNavisworksNodeType(Entity entity)
        {
            if (entity is BlockReference)
                return HierarchyNodeType.Insert;

            return HierarchyNodeType.Geometry;
        }

        protected string GetRevitElementId(Entity entity)
        {
            return string.Empty;
        }

        protected string GetNavisworksGuid(Entity entity)
        {
            return string.Empty;
        }

        /// <summary>
        /// With no parent the path is built from the id, or from the entity's name when the id is
        /// null; under a parent it appends the id, or the fixed name "Entity", to the parent's
        /// path.
        /// </summary>
        protected EntityPath GetDefaultPath(Entity entity, ENodeType nodeType, string authoringToolId)
        {
            var parentEvvirelId = ParentPath;
            var parentNodeType = ParentNodeType;

            EntityPath result;
            if (parentEvvirelId == null)
            {
                result = authoringToolId != null ? EntityPath.CreateFromAuthoringToolId(authoringToolId) : Utils.CreateEntityPathFromName(entity);
            }
            else
            {
                result = authoringToolId != null ? parentEvvirelId.AppendAuthoringToolId(authoringToolId) : parentEvvirelId.AppendName("Entity");
            }

            return result;
        }

        /// <summary>
        /// Null at top level, which is what makes the path builders start a new path instead of
        /// appending.
        /// </summary>
        protected EntityPath ParentPath => _evvirelIdPath.Count > 0 ? _evvirelIdPath.Peek() : null;
        /// <summary>
        /// When nothing has been pushed the parent is reported as a Layer.
        /// </summary>
        protected HierarchyNodeType ParentNodeType => _nodeTypePath.Count > 0 ? _nodeTypePath.Peek() : HierarchyNodeType.Layer;

        protected enum ENodeType
        {
            Partition,
            Layer,
            Collection,
            Insert,
            Group,
            Composite,
            Geometry,
        }

        /// <summary>
        /// The path is computed before this item is pushed, so GetPath sees the enclosing item as
        /// its parent, not the item itself.
        /// </summary>
        public void PushPathItemFor(int itemId, Entity entity)
        {
            var nodeType = GetNavisworksNodeType(entity);
            var authoringToolId = GetAuthoringToolId(nodeType, entity);
            var path = GetPath(entity, nodeType, authoringToolId);

            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);

            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// A layer is pushed as a Collection keyed by its handle string, so in the AutoCAD subclass
        /// the entities directly inside it start their own paths instead of extending the layer's.
        /// </summary>
        public void PushPathItemFor(int itemId, LayerTableRecord layer)
        {
            var nodeType = HierarchyNodeType.Collection;
            var authoringToolId = layer.Id.Handle.ToString();
            var path = authoringToolId != null ? EntityPath.CreateFromAuthoringToolId(authoringToolId) : Utils.CreateEntityPathFromName(layer);

            _entityStorage.StoreEvvirelParams(itemId, nodeType, authoringToolId, path);

            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// A layer known only by name is stored with a null authoring-tool id and a path built from
        /// the name.
        /// </summary>
        public void PushPathItemFor(int itemId, string layer_name)
        {
            var nodeType = HierarchyNodeType.Collection;
            var path = Utils.CreateEntityPathFromName(layer_name);

            _entityStorage.StoreEvvirelParams(itemId, nodeType, null, path);

            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Stack.Pop throws InvalidOperationException if called more times than items were pushed.
        /// </summary>
        public void PopPathItem()
        {
            _nodeTypePath.Pop();
            _evvirelIdPath.Pop();
        }

        protected abstract string GetAuthoringToolId(HierarchyNodeType nodeType, Entity entity);
        protected abstract EntityPath GetPath(Entity entity, HierarchyNodeType nodeType, string authoringToolId);

        public sealed class AutoCadEvvirelIdGenerator : EvvirelIdGenerator
        {
            public AutoCadEvvirelIdGenerator(EntityStorage entityStorage)
                : base(entityStorage)
            {
            }

            protected override string GetAuthoringToolId(HierarchyNodeType nodeType, Entity entity)
            {
                return entity.Id.Handle.ToString();
            }

            protected override EntityPath GetPath(Entity entity, HierarchyNodeType nodeType, string authoringToolId)
            {
                var parentEvvirelId = ParentPath;
                var parentNodeType = ParentNodeType;
                EntityPath path;

                // A new path starts at top level, for a Collection node, or under a Collection
                // parent. For example, an entity directly under a layer gets a path from its own
                // handle, while an entity nested in a block reference gets the block's path with
                // its handle appended.
                if (parentEvvirelId == null || nodeType == HierarchyNodeType.Collection || parentNodeType == HierarchyNodeType.Collection)
                {
                    path = authoringToolId != null ? EntityPath.CreateFromAuthoringToolId(authoringToolId) : Utils.CreateEntityPathFromName(entity);
                }
                else
                {
                    path = authoringToolId != null ? parentEvvirelId.AppendAuthoringToolId(authoringToolId) : parentEvvirelId.AppendName("Entity");
                }

                return path;
            }
        }
    }
}
