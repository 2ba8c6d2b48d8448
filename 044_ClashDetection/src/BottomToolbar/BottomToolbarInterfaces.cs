/*
 * Describes what a bottom toolbar reads from its source: a visibility flag, 3D and 2D view flag
 * blocks and an optional index. OnChange signals that these values should be read again.
 */
using System;

namespace BottomToolbar
{
    public interface IConnection
    {
        event Action OnChange;
        bool visible { get; }
        ViewBlock3D view3D { get; }
        ViewBlock2D view2D { get; }
        embedded_viewer.IndexData? xofy { get; }
        void HandleCreateViewpoint();
    }

    /// <summary>
    /// A plain struct of booleans, all false by default, one per 2D control or toggle.
    /// </summary>
    public struct ViewBlock2D
    {
        public bool showIssueBubblesToggle2D;
        public bool showIssueIdsToggleIT;
        public bool showIssueIdsToggle2D;
        public bool showOtherMarkupsIT_Toggle;
        public bool pyre2dModeToggle3Way;
        public bool markups3WayToggleVisible;
        public bool halftone2dToggleVisible;
        public bool resetClusterCanBeVisible;
        public bool clusterRadiusVisible;
        public bool markupsTransparencySliderVisible;
    }
}
