/*
 * Two holders with read-only properties. CompositeObject pairs an object with two native handles.
 * HierarchyObject is a hierarchy node recording its node type, item, parent and attribute values,
 * so nodes can be followed upward through Parent.
 */
using System;
using System.Collections.Generic;
using ralveto.db;
using static ralveto.Project.Props5;

namespace ralveto.ProjectExtensions.Hierarchy
{
    public class CompositeObject
    {
        public CompositeObject(IObject baseObject, IntPtr handle, IntPtr composition)
        {
            BaseObject = baseObject;
            Handle = handle;
            Composition = composition;
        }

        public IObject BaseObject { get; }
        public IntPtr Handle { get; }
        public IntPtr Composition { get; }
    }

    public class HierarchyObject : IObject
    {
        public HierarchyObject(HierarchyNodeType nodeType, Hierarhy item, IObject parent, IReadOnlyList<AttribValue> properties)
        {
            NodeType = nodeType;
            Item = item;
            Parent = parent;
            Properties = properties;
        }
        
        public HierarchyNodeType NodeType { get; }
        public Hierarhy Item { get; }
        public IObject Parent { get; }
        public IReadOnlyList<AttribValue> Properties { get; }
    }
}
