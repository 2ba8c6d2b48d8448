/*
 * Records hierarchy identity for each exported entity. Each push stores, under the given item id,
 * a node type, an authoring-tool id and an entity path into the shared entity storage. It then
 * pushes the type and the path onto two parallel stacks. Scene nodes are stored as features keyed
 * by their object hash code, and named levels as levels keyed only by name. Create returns the
 * subclass, which adds no behaviour of its own.
 */
using System.Collections.Generic;
using FbxWrapper;
using vim;
using ralveto.db;
using vimexp;

namespace ImportFBX
{
    public abstract class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;

        /// <summary>
        /// Grows in step with _nodeTypePath, because both push methods push one item onto each
        /// stack.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<HierarchyNodeType>();

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            _entityStorage = entityStorage;
        }
        
        public static EvvirelIdGenerator Create(EntityStorage entityStorage)
        {
            return new BentleyEvvirelIdGenerator(entityStorage);
        }

        public void PushPathItemFor(int itemId, SceneNode modelItem)
        {
            var nodeType = HierarchyNodeType.Feature;
            // The authoring id is the node object's hash code written as decimal text, for example
            // "46104728", so it depends on object identity rather than node content.
            var authToolId = modelItem.GetHashCode().ToString();

            EntityPath myPath;
            if (authToolId != null)
            {
                myPath = EntityPath.CreateFromAuthoringToolId(authToolId);
            }
            else
            {
                myPath = EntityPath.CreateFromName("FBXMesh");
            }

            // The final argument is false for both node kinds.
            _entityStorage.StoreEvvirelParams(itemId,
                nodeType,
                authToolId,
                myPath,
                false);

            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(myPath);
        }

        /// <summary>
        /// Levels carry no authoring-tool id, so only the supplied name identifies them in the
        /// stored path.
        /// </summary>
        public void PushPathItemFor(int itemId, string level_name)
        {
            var nodeType = HierarchyNodeType.Level;
            string authToolId = null;
            var myPath = EntityPath.CreateFromName(level_name);


            _entityStorage.StoreEvvirelParams(itemId,
                nodeType,
                authToolId,
                myPath,
                false);

            _nodeTypePath.Push(nodeType);
            _evvirelIdPath.Push(myPath);
        }
    }

    public sealed class BentleyEvvirelIdGenerator : EvvirelIdGenerator
    {
        public BentleyEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
        {
        }
    }
}
