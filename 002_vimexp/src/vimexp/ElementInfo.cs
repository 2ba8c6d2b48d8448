/*
 * Tracks per-element export state while a hierarchy is walked: entity ids, four hierarchy nodes
 * (level, category, family, type) and a stack of open node ids. PushNode records a node as open.
 * SaveHierNodes then closes the four nodes innermost first, popping the stack for each real node
 * and writing the new ones to the Scene. The Flags value chooses what is exported.
 */
using System;
using static ralveto.Utils;
using Math = System.Math;

namespace vimexp
{
    public class ElementInfo
    {
        /// <summary>
        /// Bits combine; All = -1 sets every bit. Aliases share values, so Elements == Elems == 1
        /// and node_instance == None == 0.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None             =    0,
            Elems            =    1,
            Inst             =    2,
            Polymesh         =    4,
            RPC              =   16,
            dbgShowMessageBox =  32,
            AddMirroredProps = 1 << 6, // 64
            SheetUseFirstMatch = 1 << 7, // 128
            CollectDoublePropsStats = 1 << 11,
            All              =   -1,
            // Names and log/debug bits of the Revit plug-in's TreeFlags (037).
            Elements = Elems, Instances = Inst, mesh = Polymesh, LogRpc = RPC, MirrorLinks = AddMirroredProps,
            /// <summary>
            /// Transforms is 8, which fills the gap between Polymesh (4) and RPC (16).
            /// </summary>
            Transforms = 1 << 3, MatManipulations = 1 << 8, Shared = 1 << 9, UseOldUUIDLogic = 1 << 10,
            UnprocessedParams = 1 << 12, UseSheetMatchingLog = 1 << 13,
            // The FBX importer's (025) name for a plain node instance.
            node_instance = None,
        }

        public struct Node
        {
            public int id;
            public int elementId;
            public bool needSave;
            public int? parent_id;

            internal void Save(Scene scene, ElementInfo elementInfo)
            {
                // Pops one entry for any real node without checking which id is on top, so Save
                // calls must mirror the PushNode calls in reverse.
                if (id != -1)
                {
                    elementInfo.nodes_stack.Pop();
                }

                if (needSave)
                {
                    // A null parent is passed as -1. The entity is closed before its node data is
                    // added.
                    scene.DoneEntity(parent_id ?? -1);
                    scene.AddNodeData(elementId, id);
                }
            }

            public override string ToString()
            {
                return $"node:{id} elem:{elementId} new:{needSave}";
            }
        }

        public ElementInfo(Flags info)
        {
            this.info = info;
            // -1 marks an absent node. PushNode skips it and Save does not pop for it.
            this.nodes_level.id = this.nodes_category.id = this.nodes_family.id = this.nodes_type.id = -1;
            nodeInstanceId = -1;
            parentEntityId = -1;
        }

        public int entityId;
        public int nodeInstanceId;
        public int parentEntityId;

        public Flags info { get; }

        // the current element of info
        public int currentEntityId => entityId <= 0 ? parentEntityId : entityId;

        // Hierarchy Node Information
        public Node nodes_level;
        public Node nodes_category;
        public Node nodes_family;
        public Node nodes_type;

        readonly System.Collections.Generic.Stack<int> nodes_stack = new System.Collections.Generic.Stack<int>();

        /// <summary>
        /// Type, family, category, level is the reverse of an outer-to-inner push order, so each
        /// pop removes the id pushed for that node.
        /// </summary>
        public void SaveHierNodes(Scene scene)
        {
            nodes_type.Save(scene, this);
            nodes_family.Save(scene, this);
            nodes_category.Save(scene, this);
            nodes_level.Save(scene, this);
        }

        public void PushNode(Node node)
        {
            if (node.id != -1)
            {
                nodes_stack.Push(node.id);
            }
        }

        /// <summary>
        /// Returns -1 when nothing is open, the same sentinel used for absent nodes.
        /// </summary>
        public int currentNodeId => nodes_stack.Count > 0 ? nodes_stack.Peek() : -1;
    }
}
