/*
 * Shared types for scene screens: a context struct carrying the 3D panels, scene screen and
 * toolbar connection, a panel child interface with visibility, parent, hide, minimize, open and
 * close notification, and a mode interface with per-frame Tick and toolbar, walk and navigation
 * permissions.
 */
using System;

using input2;
using UnityEngine;
using ui5;



namespace ui.screens
{
    using clashes;
    using documents.v2.filtering;
    using ui6;

    public struct Context
    {
        public Panels3D panels3d;

        public SceneIssueTrackerScreen sceneScreen;
        public BottomToolbar.Connection toolbarConnection;
    }

    public interface IPanelChild
    {
        bool Visible { get; set; }
        /// <summary>
        /// Parent panel transform
        /// </summary>
        Transform Parent { get; set; }

        void Hide();
        void Minimize();
        void Open();

        event Action Closed;

        /// <summary>
        /// FireClosed lets outside code raise Closed, since C# only lets an event be invoked from
        /// inside its declaring type.
        /// </summary>
        void FireClosed();
    }

    public interface IMode : IConsumer
    {
        bool IsVisible { get; }
        IGetEventedProperty<RectOffsetStruct> cameraConnection { get; }
        IGetEventedProperty<bool> Allows3dToolbar { get; }
        IGetEventedProperty<bool> Allows3dWalk { get; }
        bool IsAllowsNavigation();
        IClicks3DConnection clicks3DHandler { get; }

        void FinishInit();
        void Close();
        void Tick();
        /// <summary>
        /// Takes the ScreensEnum value a screen state change goes to.
        /// </summary>
        bool IgnoresStateShageTo(application.logic.ScreensEnum to);
    }
}
