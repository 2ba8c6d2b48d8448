/*
 * Rebuilds a parent/child hierarchy over a flat list of search sets and then gives every set a
 * fresh GUID. RefreshAndSort wraps each set in a Node and attaches each node to the node whose
 * GUID matches its ParentGUID. Sets whose parent is not found are moved under topLevelParent. The
 * sets are written back into the same list in depth-first order, parents before children. GUID
 * renewal also rewrites ParentGUIDs and set references inside search expressions, so links point
 * at the renamed sets, and the node list is cleared at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace SSet{

    /// <summary>
    /// Sort converted sets (from previous file format version) to hierarchy (there is no hierarchy in version 3)
    /// </summary>
    public class EvvirelSetSorter
    {
        private readonly List<Node> _nodes = new ();
        
        public void RefreshAndSort(List<MarkerSearchSet> sets, Guid topLevelParent)
        {
            InitNodesFromSets(sets);

            var allNodes = _nodes.SelectMany(GetEnumerationOfSelfAndChilds).ToArray();
            
            // ToDictionary throws if two sets share a GUID.
            var guidToNode = allNodes.ToDictionary(x => x.set.GUID, x => x);
            
            BuildHierarchy(guidToNode, topLevelParent);
            // Enumerated again because BuildHierarchy moved children out of the top-level list;
            // this parent-first order is what gets written back.
            allNodes = _nodes.SelectMany(GetEnumerationOfSelfAndChilds).ToArray();

            RefreshGUIDS(allNodes);

            sets.Clear();
            sets.AddRange(allNodes.Select(node => node.set));
            
            _nodes.Clear();
        }

        /// <summary>
        /// Works in two passes. First, each node gets a new GUID, its children's ParentGUID follows
        /// it, and the old-to-new map is filled. Second, each expression token that references a
        /// set by an old GUID is rewritten. References to GUIDs outside this list stay unchanged.
        /// </summary>
        private static void RefreshGUIDS (Node[] allNodes)
        {
            var oldToNew = new Dictionary<Guid, Guid>(allNodes.Length);
            
            foreach (var node in allNodes)
            {
                var oldGUID = node.set.GUID;
                
                node.RefreshGuid();
                
                oldToNew.Add(oldGUID, node.set.GUID);
            }
            
            foreach (var node in allNodes)
            {
                var proto = node.set.proto_set;
                
                if (proto?.expression == null)
                {
                    continue;
                }

                foreach (vim.SearchProto.Set.Token token in proto.expression)
                {
                    if (token.condition?.set_cond?.set_ref == null)
                    {
                        continue;
                    }

                    if (oldToNew.TryGetValue(token.condition.set_cond.set_ref.GUID, out var newGuid))
                    {
                        token.condition.set_cond.set_ref.guid = newGuid.ToString();
                        token.condition.set_cond.set_ref.update_GUID();
                    }
                }
            }
        }

        /// <summary>
        /// A node whose parent is in the map is removed from the top level and attached to that
        /// parent, and i is decremented so the next node is not skipped. Nodes whose parent is not
        /// found stay at top level and get topLevelParent as ParentGUID.
        /// </summary>
        private void BuildHierarchy(Dictionary<Guid, Node> guidToNodeMap, Guid topLevelParent)
        {
            for (var i = 0; i < _nodes.Count; i++)
            {
                var node = _nodes[i];
                if (guidToNodeMap.TryGetValue(node.set.ParentGUID, out var parent))
                {
                    _nodes.RemoveAt(i);
                    i--;
                    parent.childs.Add(node);
                }
                else
                {
                    //Set empty or broken parentGUID to topLevel
                    node.set.ParentGUID = topLevelParent;
                }
            }
        }

        private static IEnumerable<Node> GetEnumerationOfSelfAndChilds(Node node)
        {
            yield return node;

            foreach (var child in node.childs)
            {
                var en = GetEnumerationOfSelfAndChilds(child);
                foreach (var e in en)
                {
                    yield return e;
                }
            }
        }
        
        private void InitNodesFromSets(List<MarkerSearchSet> list)
        {
            _nodes.Clear();
            if (_nodes.Capacity < list.Count)
            {
                _nodes.Capacity = list.Count;
            }
            
            foreach (var set in list)
            {
                _nodes.Add(new Node(set));
            }
        }

        private class Node
        {
            public MarkerSearchSet set;
            public List<Node> childs;

            public Node(MarkerSearchSet set)
            {
                this.set = set;
                childs = new List<Node>();
            }

            /// <summary>
            /// Parent links are by GUID, so each child's ParentGUID must follow the parent's new
            /// GUID here.
            /// </summary>
            public void RefreshGuid()
            {
                Marker.api.SearchSets.AssignNewGuid(set);

                foreach (var child in childs)
                {
                    child.set.ParentGUID = set.GUID;
                }
            }
        }
    }
}
