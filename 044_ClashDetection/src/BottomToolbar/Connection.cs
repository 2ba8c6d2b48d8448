/*
 * Holds what the bottom toolbar shows: the 3D and 2D view blocks, optional index data and a
 * visibility flag. It also carries two events, which the owner raises through
 * HandleCreateViewpoint and CallChange. ViewBlock3D is a plain set of visibility flags for the 3D
 * toolbar controls.
 */
using System;

namespace BottomToolbar
{
    public sealed class Connection : IConnection
    {
        public ViewBlock3D view3D { get; set; }
        public ViewBlock2D view2D { get; set; }

        public embedded_viewer.IndexData? xofy { get; set; }

        public event Action OnChange;
        public event Action OnCreateViewpoint;
        /// <summary>
        /// Starts true, so a new connection is visible until it is turned off.
        /// </summary>
        public bool visible { get; set; } = true;

        public void HandleCreateViewpoint()
        {
            OnCreateViewpoint?.Invoke();
        }

        public void CallChange()
        {
            OnChange?.Invoke();
        }
    }

    /// <summary>
    /// Because this is a struct, calling SetSceneButtonsVisible on the value read from the view3D
    /// property changes only a copy, so assign the struct back to keep the flags.
    /// </summary>
    public struct ViewBlock3D
    {
        public bool visible;
        public bool viewpointVisible;

        public bool undoRedoVisible;
        public bool walkVisible;
        public bool gyroscopeVisible;

        public bool unhideAndIsolateBlock;
        public bool toggleSection;
        public bool toggle3dSheet;
        public bool showTestFit;

        public bool showIssueBubblesToggle3D;
        public bool showGridsIn3D;

        public bool cameraButtonsVisible;
        public bool homeVisible;
        public bool lastAppearanceVisible;

        /// <summary>
        /// Turns on eight flags. visible, viewpointVisible, walkVisible, gyroscopeVisible,
        /// showIssueBubblesToggle3D and cameraButtonsVisible keep whatever values they had.
        /// </summary>
        public void SetSceneButtonsVisible()
        {
            unhideAndIsolateBlock = true;
            toggleSection = true;
            toggle3dSheet = true;
            showGridsIn3D = true;
            undoRedoVisible = true;
            homeVisible = true;
            lastAppearanceVisible = true;
            showTestFit = true;
        }
    }
}
