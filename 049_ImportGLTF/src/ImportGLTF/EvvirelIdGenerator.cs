/*
 * Builds entity paths for imported glTF nodes and records them in the entity storage. Create
 * always returns the nested GLTF subclass. Its GetPath uses an authoring tool id when one is
 * given, and otherwise appends the name to the path on top of the stack. PushPathItemFor keys each
 * node by its hash code. It stores the node as a Layer when it has no mesh and as Geometry
 * otherwise, then pushes onto both stacks.
 */
using System;
using System.Collections.Generic;
using vim;
using ralveto.db;
using vimexp;

namespace ImportGLTF
{
    public abstract class EvvirelIdGenerator
    {
        /// <summary>
        /// PushPathItemFor pushes onto this stack and the node type stack together, so both grow
        /// one entry per node.
        /// </summary>
        private readonly Stack<EntityPath> _evvirelIdPath = new Stack<vim.EntityPath>();
        private readonly Stack<HierarchyNodeType> _nodeTypePath = new Stack<ralveto.db.HierarchyNodeType>();

        private readonly vimexp.EntityStorage _entityStorage;

        protected EvvirelIdGenerator(EntityStorage entityStorage)
        {
            this._entityStorage = entityStorage;
        }

        public static EvvirelIdGenerator Create(vimexp.EntityStorage entityStorage)
        {
            return new GLTFEvvirelIdGenerator(entityStorage);
        }

        protected abstract EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, string authoringToolId, string sName);

        public void PushPathItemFor(int itemId, GNode gnode)
        {
            // The id text is the node object's hash code in decimal, so a hash of 42 gives the id
            // "42".
            vim.EntityPath evvirelId = EntityPath.CreateFromAuthoringToolId(gnode.GetHashCode().ToString());
            _entityStorage.StoreEvvirelParams(itemId, gnode.mesh == null ? HierarchyNodeType.Layer : HierarchyNodeType.Geometry, null, evvirelId);
            _nodeTypePath.Push(HierarchyNodeType.Geometry);
            _evvirelIdPath.Push(evvirelId);
        }

        public sealed class GLTFEvvirelIdGenerator : EvvirelIdGenerator
        {
            public GLTFEvvirelIdGenerator(vimexp.EntityStorage entityStorage) : base(entityStorage)
            {
            }

            protected override vim.EntityPath GetPath(ralveto.db.HierarchyNodeType nodeType, string authoringToolId, string sName)
            {
                if (authoringToolId == null)
                {
                    return (ParentPath != null) ? ParentPath.AppendName(sName) :  vim.EntityPath.CreateFromName(sName);
                }

                return vim.EntityPath.CreateFromAuthoringToolId(authoringToolId);
            }

            private EntityPath ParentPath
            {
                get
                {
                    // An empty stack yields null, and GetPath then builds a root path from the
                    // name alone instead of appending it to a parent.
                    if (_evvirelIdPath.Count <= 0)
                        return null;
                    return _evvirelIdPath.Peek();
                }
            }
        }
    }
}
