// Written from its callers: the window-layout tree's event log (LayoutLogger).
global using ILayoutLogger = ui6.windows.tree.ILayoutLogger;
using UnityEngine;

namespace ui6.windows.tree
{
    public interface ILayoutLogger
    {
        void TrackNodeAdded(WindowsNode node);
        void TrackNodeRemoved(WindowsNode node);
        void TrackNodeContentChanged(WindowsNode node);
        void LogBorderDragDone(WindowsNode borderNode,WindowsNode changeSizeNode,Border changeSizeBorder,float oldSize,float newSize);
        void LogBeginSnapInsertDraggingWindow(WindowsNode oldNode);
        void LogEndSnapInsertDraggingWindow(WindowsNode node,Vector2 size);
        void LogShowNodeAPI(WindowsNode node,Vector2 size);
        void LogHideNodeAPI(WindowsNode node,Vector2 size);
        void LogAddNodeAPI(WindowsNode node,Vector2 size);
        void LogExpandNodeAPI(WindowsNode node,Vector2 oldSize,Vector2 newSize);
        void LogBeginRemoveNodeAPI(WindowsNode node);
        void LogEndRemoveNodeAPI();
        void LogLayoutStorageEvent(string eventName,string data);
        void LogBeginHideNodesForAllOpenedWindowsAPI(Vector2 rootSize);
        void LogHideNodesForAllOpenedWindowsSaveWindowSizeAPI(WindowsNode node,Vector2 oldSize,Vector2 preferredSize);
        void LogEndHideNodesForAllOpenedWindowsAPI();
        void LogBeginShowAllLastOpenedNodesAPI(Vector2 currentRootSize,Vector2 rootSizeWhenMinimizedAll);
        void LogShowNodeForWithoutFreeingSpaceAPI(WindowsNode node,Vector2 size);
        void LogEndShowAllLastOpenedNodesAPI();
    }
}
