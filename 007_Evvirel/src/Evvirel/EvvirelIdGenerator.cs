/*
 * For each exported entity id, stores its node kind, authoring id and path in EntityStorage, and
 * pushes the same kind and path onto two parallel stacks. The overloads cover a level handle, a
 * placeholder, a DGN element with an optional ancestor path, and a level known only by name.
 * Create always returns the Bentley subclass.
 */
using System.Collections.Generic;

using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

using vim;
using vimexp;

using HierarchyNodeType = ralveto.db.HierarchyNodeType;

namespace Evvirel
{
    public abstract class EvvirelIdGenerator
    {
        private readonly EntityStorage _entityStorage;
        /// <summary>
        /// Every push method pushes onto both stacks, so the two always have the same depth.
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

        public void PushPathItemFor(int itemId, LevelHandle level)
        {
            // The level id string is both the stored id and the path; the name fallback applies
            // only if ToString returns null.
            HierarchyNodeType kind = HierarchyNodeType.In_Model_DocumentSet;
            string id = level.LevelId.ToString();
            EntityPath path = id != null ? EntityPath.CreateFromAuthoringToolId(id) : EntityPath.CreateFromName("Level");
            _entityStorage.StoreEvvirelParams(itemId, kind, id, path);
            _nodeTypePath.Push(kind);
            _evvirelIdPath.Push(path);
        }

        public void PushFakePathItemFor(int itemId)
        {
            HierarchyNodeType kind = HierarchyNodeType.Element;
            // The placeholder entity uses the fixed id "TempId".
            string id = "TempId";
            EntityPath path = EntityPath.CreateFromAuthoringToolId(id);
            _entityStorage.StoreEvvirelParams(itemId, kind, id, path);
            _nodeTypePath.Push(kind);
            _evvirelIdPath.Push(path);
        }

        public void PushPathItemFor(int itemId, Element element,
                                        List<string> objectHierarchyPath)
        {
            // Cells and parametric cells are stored with the Unknown kind; all other elements use
            // Element.
            HierarchyNodeType kind =
                (element is ParametricCellElement ||
                element is CellHeaderElement)
                    ? HierarchyNodeType.Unknown : HierarchyNodeType.Element;
            string id = element.ElementId.ToString();
            EntityPath path = null;
            // With an ancestor path, the element id is appended to it, so ancestors a and b plus
            // id 7 give a path of ids a, b, 7; without one, the path is the id alone.
            if (objectHierarchyPath != null)
            {
                path = EntityPath.CreateFromAuthoringToolIdPath(objectHierarchyPath);
                path = path.AppendAuthoringToolId(id);
            }
            else
            {
                path = EntityPath.CreateFromAuthoringToolId(id);
            }
            _entityStorage.StoreEvvirelParams(itemId, kind, id, path);
            _nodeTypePath.Push(kind);
            _evvirelIdPath.Push(path);
        }

        /// <summary>
        /// Stores a null id; the path is built from the name alone.
        /// </summary>
        public void PushPathItemFor(int itemId, string level_name)
        {
            HierarchyNodeType kind = HierarchyNodeType.In_Model_DocumentSet;
            string id = null;
            EntityPath path = EntityPath.CreateFromName(level_name);
            _entityStorage.StoreEvvirelParams(itemId, kind, id, path);
            _nodeTypePath.Push(kind);
            _evvirelIdPath.Push(path);
        }
    }

    /// <summary>
    /// Adds nothing to the base class; it is the concrete type that Create returns.
    /// </summary>
    public sealed class BentleyEvvirelIdGenerator : EvvirelIdGenerator
    {
        public BentleyEvvirelIdGenerator(EntityStorage entityStorage) : base(entityStorage)
        {
        }
    }
}
