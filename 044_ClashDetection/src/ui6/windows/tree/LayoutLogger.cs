/*
 * A debugging logger for the windows tree. It keeps a stable numeric id and a readable caption for
 * every node it is told about, and uses them in warnings emitted for each layout operation. After
 * most operations that change the tree, it forces a UI layout rebuild and walks the tree, logging
 * an error wherever the structure or sizes break the layout rules. The tree calls the Track
 * methods when nodes are added, removed or change content, so captions stay current.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui6.windows.tree {
    public class LayoutLogger:ILayoutLogger {
        private const string UntrackedNodeCaption="[UNTRACKED]";
        /// <summary>
        /// The key is the node object, and the value is the id and caption captured when the node
        /// was last added or changed.
        /// </summary>
        private readonly Dictionary<WindowsNode,NodeRecord> trackedNodes=new Dictionary<WindowsNode,NodeRecord>();
        /// <summary>
        /// Ids only increase and are never reused, even after a node is removed.
        /// </summary>
        private int newNodeId;
        private readonly WindowsTree tree;

        public LayoutLogger(WindowsTree tree) {
            this.tree=tree;
            // Registers this logger with the tree before seeding records. The root and view3d
            // nodes must be tracked here because they exist before any add notification could
            // arrive.
            tree.SetLogger(this);
            TrackNodeAdded(tree.RootNode);
            TrackNodeAdded(tree.view3dNode);
        }

        public void TrackNodeAdded(WindowsNode node) {
            var record=CreateRecordForNode(node,null);
            // Dictionary.Add throws if the node is already tracked, so each node must be reported
            // as added only once.
            trackedNodes.Add(node,record);
        }

        public void TrackNodeRemoved(WindowsNode node) {
            // After removal, any log line that mentions this node prints the untracked caption.
            trackedNodes.Remove(node);
        }

        public void TrackNodeContentChanged(WindowsNode node) {
            if(trackedNodes.TryGetValue(node,out var oldRecord)) {
                // Keeps the node's old id but rebuilds the caption, so a node whose window or
                // layout changes stays identifiable across log lines.
                trackedNodes[node]=CreateRecordForNode(node,oldRecord.id);
            } else {
                Debug.LogError("[DEBUG_LAYOUT] WindowsNode content changed and was not tracked properly");
                // Recovers by tracking the node with a fresh id, so later logs still show a
                // caption.
                TrackNodeAdded(node);
            }
        }

        public void LogBorderDragDone(WindowsNode borderNode,WindowsNode changeSizeNode,Border changeSizeBorder,float oldSize,float newSize) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] BorderDragDone by border {0} - affected node {1} by border {2} (size: from {3} to {4})",TryGetNodeCaption(borderNode),TryGetNodeCaption(changeSizeNode),changeSizeBorder,oldSize,newSize);
            CheckTreeForErrors();
        }

        public void LogBeginSnapInsertDraggingWindow(WindowsNode oldNode) {
            var oldParent=oldNode.Parent;
            var window=oldNode.Window;
            // The node's Window is dereferenced for its title, so this must only be called for a
            // node that holds a window.
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Begin SnapInsertDraggingWindow - {0} from {1} (size: {2}) in {3}",window.DevTitle,TryGetNodeCaption(oldNode),oldNode.GetEstimateSize(),TryGetNodeCaption(oldParent));
            CheckTreeForErrors();
        }

        public void LogEndSnapInsertDraggingWindow(WindowsNode node,Vector2 size) {
            IPanel3D_UI window=node.Window;
            var parent=node.Parent;
            Debug.LogWarningFormat("[DEBUG_LAYOUT] End SnapInsertDraggingWindow - {0} to {1} (size: {2}) in {3}",window.DevTitle,TryGetNodeCaption(node),size,TryGetNodeCaption(parent));
            CheckTreeForErrors();
        }

        public void LogShowNodeAPI(WindowsNode node,Vector2 size) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] ShowNode API {0} - size {1}",TryGetNodeCaption(node),size);
            CheckTreeForErrors();
        }

        public void LogHideNodeAPI(WindowsNode node,Vector2 size) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] HideNode API {0} - size {1}",TryGetNodeCaption(node),size);
            CheckTreeForErrors();
        }

        public void LogAddNodeAPI(WindowsNode node,Vector2 size) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] AddNode API {0} - size {1}",TryGetNodeCaption(node),size);
            CheckTreeForErrors();
        }

        public void LogExpandNodeAPI(WindowsNode node,Vector2 oldSize,Vector2 newSize) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] ExpandNode API {0} - from {1} to {2}",TryGetNodeCaption(node),oldSize,newSize);
            CheckTreeForErrors();
        }

        public void LogBeginRemoveNodeAPI(WindowsNode node) {
            // This skips the tree check because the tree is checked once the removal finishes, in
            // LogEndRemoveNodeAPI. The Begin methods of the other batched operations follow the
            // same pattern.
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Begin RemoveNode API {0} - size {1}",TryGetNodeCaption(node),node.GetEstimateSize());
        }

        public void LogEndRemoveNodeAPI() {
            Debug.LogWarning("[DEBUG_LAYOUT] End RemoveNode API");
            CheckTreeForErrors();
        }

        public void LogLayoutStorageEvent(string eventName,string data) {
            Debug.LogFormat("[DEBUG_LAYOUT] Layout storage: {0} - data: {1}",eventName,data);
        }

        public void LogBeginHideNodesForAllOpenedWindowsAPI(Vector2 rootSize) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Begin HideNodesForAllOpenedWindows API - root size {0}",rootSize);
        }

        public void LogHideNodesForAllOpenedWindowsSaveWindowSizeAPI(WindowsNode node,Vector2 oldSize,Vector2 preferredSize) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT]     HideNodesForAllOpenedWindows SaveWindowSize API {0} - from {1} to {2}",TryGetNodeCaption(node),oldSize,preferredSize);
        }

        public void LogEndHideNodesForAllOpenedWindowsAPI() {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] End HideNodesForAllOpenedWindows API");
            CheckTreeForErrors();
        }

        public void LogBeginShowAllLastOpenedNodesAPI(Vector2 currentRootSize,Vector2 rootSizeWhenMinimizedAll) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] Begin ShowAllLastOpenedNodes API - root size {0}, saved root size {1}",currentRootSize,rootSizeWhenMinimizedAll);
        }

        public void LogShowNodeForWithoutFreeingSpaceAPI(WindowsNode node,Vector2 size) {
            Debug.LogWarningFormat("[DEBUG_LAYOUT]    ShowNodeForWithoutFreeingSpace API {0} - size {1}",TryGetNodeCaption(node),size);
        }

        public void LogEndShowAllLastOpenedNodesAPI() {
            Debug.LogWarningFormat("[DEBUG_LAYOUT] End ShowAllLastOpenedNodes API");
            CheckTreeForErrors();
        }

        private NodeRecord CreateRecordForNode(WindowsNode node,int? existingId) {
            // Example: the third node ever recorded, holding a horizontal layout group, gets the
            // caption "Node: 2 - Layout: Horizontal".
            var id=existingId??newNodeId++;
            var nodeAdditionalInfo=string.Empty;
            // The first matching kind wins, in this order: window, layout, the 3D view node,
            // border. A node that matches none gets a caption with an empty description.
            if(node.Window!=null) {
                nodeAdditionalInfo=$"Window: {node.Window.DevTitle}";
            } else if(node.Layout!=NodeLayout.None) {
                nodeAdditionalInfo=$"Layout: {node.Layout.ToString()}";
            } else if(node==tree.view3dNode) {
                nodeAdditionalInfo="View 3D";
            } else if(node.IsBorder) {
                nodeAdditionalInfo="Border";
            }
            var caption=$"Node: {id} - {nodeAdditionalInfo}";
            return new NodeRecord() {id=id,caption=caption};
        }

        private string TryGetNodeCaption(WindowsNode node) {
            if(trackedNodes.TryGetValue(node,out var record)) {
                return record.caption;
            }
            return UntrackedNodeCaption;
        }

        private void CheckTreeForErrors() {
            // The rebuild applies pending preferred sizes to the RectTransforms first. Without it,
            // the rect sizes compared below could still hold values from before the operation and
            // report false mismatches.
            LayoutRebuilder.ForceRebuildLayoutImmediate(tree.RootNode.RectTransform);

            CheckNodeForErrorsRecursive(tree.RootNode);
        }

        private void CheckNodeForErrorsRecursive(WindowsNode node) {
            CheckParentForErrors(node);
            // Hidden subtrees are not descended into, and only visible leaf nodes have their sizes
            // compared.
            if(node.Visible) {
                if(node.Children.Count>0) {
                    foreach(var it in node.Children) {
                        CheckNodeForErrorsRecursive(it);
                    }
                } else {
                    CheckNonLayoutNodeForErrors(node);
                }
            } else {
                // A hidden border is always an error, because hiding neighbours is expected to
                // hide their border together with them.
                if(node.IsBorder) {
                    Debug.LogErrorFormat("[DEBUG_LAYOUT] {0} has broken: borders should never be hidden",TryGetNodeCaption(node));
                }
            }
        }

        private void CheckParentForErrors(WindowsNode node) {
            if(node.Parent!=null) {
                // Flags any node whose layout equals its parent's. Two nested groups with the same
                // direction, or a leaf under a parent with no layout, are reported as broken
                // inheritance.
                if(node.Parent.Layout==node.Layout) {
                    Debug.LogErrorFormat("[DEBUG_LAYOUT] {0} has broken: incorrect layout inheritance",TryGetNodeCaption(node));
                }
            }
        }

        private void CheckNonLayoutNodeForErrors(WindowsNode node) {
            if(node==tree.view3dNode) {
                // 3D object can continously change its aspect, so the size
                // isn't checked here, just ignored.
                return;
            }
            var windowSize=node.RectTransform.rect.size;
            // Mathf.Approximately tolerates float rounding, so only real differences between
            // preferred and actual size are logged.
            if(!Mathf.Approximately(node.PreferredWidth,windowSize.x)||!Mathf.Approximately(node.PreferredHeight,windowSize.y)) {
                Debug.LogErrorFormat("[DEBUG_LAYOUT] {0} has broken: preferred - {1}x{2}, actual - {3}x{4}",TryGetNodeCaption(node),node.PreferredWidth,node.PreferredHeight,windowSize.x,windowSize.y);
            }
        }

        private struct NodeRecord {
            public int id;
            public string caption;
        }
    }
}
