/*
 * Contracts for 3D panel windows: each window exposes its tree node, rect transforms, size limits
 * and id and raises expand and close events, and a windows tree API adds, shows, hides, removes
 * and expands the nodes for those windows.
 */
using System;
using UnityEngine;

namespace ui6.windows
{
    using tree;
    
    public interface IPanel3D_UI
    {
        event Action OnExpand;
        event Action OnClose;

        WindowsNode Node { get; set; }

        RectTransform RectTransform { get; }
        RectTransform DragableArea { get; }

        Vector2 MinimumSize { get; }
        Vector2 PreferredSize { get; }
        
        string DevTitle { get; }
        WindowId Id { get; }
        
        void HandleNodeSizeChanged(Vector2 nodeEstimateSize);

        void ShowAffectedByDrag(bool willBeCollapsedByDrag);
    }

    /// <summary>
    /// Explicit values from 0 to 12; NONE is 0, the default of an unset WindowId.
    /// </summary>
    public enum WindowId
    {
        NONE = 0,
        AppearanceProfiler = 1,
        ObjectsTree = 2,
        Properties = 3,
        FindItems = 4,
        SearchSets = 5,
        SelectionInspector = 6,
        Viewpoints = 7,
        Rooms = 8,
        AppearanceTemplate = 9,
        ClashDetection = 10,
        CameraShare = 11,
        Split = 12
    }

    /// <summary>
    /// Ordered from NOT_INITIALIZED, 0, to VISIBLE_ACTIVE, 3, and NOT_INITIALIZED is the default of
    /// an unset field.
    /// </summary>
    public enum WindowState
    {
        NOT_INITIALIZED = 0,
        CLOSED = 1,
        VISIBLE_DEACTIVATED = 2,
        VISIBLE_ACTIVE = 3
    }

    public interface IWindowsTreeAPI
    {
        void AddNodeFor(IPanel3D_UI window);
        void ShowNodeFor(IPanel3D_UI window);
        void HideNodeFor(IPanel3D_UI window);
        void RemoveNode(WindowsNode node);

        void ExpandNode(WindowsNode node, Vector2 preferredSize);
        void HideNodesForAllOpenedWindows();
        void ShowAllLastOpenedNodes();
    }
}
