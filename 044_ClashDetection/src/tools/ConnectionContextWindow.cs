/*
 * Shows a context window at the cursor whose buttons either store a Navigation3dConnexionMode in
 * the current settings or call InputSpaceWare.ShowPropertyDialog, hiding the window afterwards.
 * DynamicResourcesController listens for SpaceWareEvent and toggles the window through the
 * singleton Instance when bit 30 of the button mask is set. Showing is allowed only while
 * InputSpaceWare.Exist holds. Repaint, run on showing, on moving and whenever the mode changes in
 * settings, sets each mode button's toggle state to match the stored mode while the window is
 * visible.
 */
using System;
using aux;
using iGUI;
using settings;
using UnityEngine;

namespace tools
{
    /// <summary>
    /// The window is the iGUIElement on this object; every visibility and position change goes
    /// through it.
    /// </summary>
    [RequireComponent(typeof(iGUIElement))]
    public class ConnectionContextWindow : MonoBehaviour
    {
        //-------------------------------------------------------------

        public sealed class DynamicResourcesController
        {
            /// <summary>
            /// Bit 30 of the event's button mask is the only one tested; each event with it set
            /// flips the window between shown and hidden.
            /// </summary>
            private const int MenuButtonMask = 1 << 30;

            public DynamicResourcesController()
            {
                // The handler stays subscribed until the finalizer runs.
                Events.Subscribe<SpaceWareEvent>(OnSpaceWareEvent);
            }

            ~DynamicResourcesController()
            {
                Events.Unsubscribe<SpaceWareEvent>(OnSpaceWareEvent);
            }

            //-------------------------------------------------------------

            private void OnSpaceWareEvent(SpaceWareEvent ev)
            {
                bool consumed = (ev.buttons & MenuButtonMask) != 0;
                if (consumed == false)
                {
                    return;
                }

                ConnectionContextWindow.Instance.Visible = !ConnectionContextWindow.Instance.Visible;
            }
        }

        public iGUIToggleButtonExtented objectMode1;
        public iGUIToggleButtonExtented objectMode2;
        public iGUIToggleButtonExtented cameraMode1;
        public iGUIToggleButtonExtented cameraMode2;
        public iGUIToggleButtonExtented targetMode1;
        public iGUIToggleButtonExtented targetMode2;
        public iGUIToggleButtonExtented helicopterMode1;
        public iGUIToggleButtonExtented helicopterMode2;
        public iGUIToggleButtonExtented properties1;
        private iGUIElement holder;

        //-------------------------------------------------------------

        public bool Visible { get { return holder.enabled; } set { value &= InputSpaceWare.Exist; if (value)
        {
            // CursorPosition reads Event.current, which is only set during GUI event processing;
            // outside it the position comes from the input system instead.
            Position = CursorPosition;
        } if (Visible == value)
        {
            // Reached when the state already matches; when showing, the window has still been
            // moved to the cursor above, so a repeated show re-anchors an open window. Because of
            // the mask with InputSpaceWare.Exist, a request to show while that is false acts as a
            // hide. CursorPosition flips Input.mousePosition's bottom-up y, e.g. y 100 on a
            // 1080-pixel screen becomes 980.
            return;
        } holder.setEnabled(value); Repaint(); } }
        /// <summary>
        /// Position reads the centre of the element's unscaled absolute rect; an equal value skips
        /// both setPosition and Repaint.
        /// </summary>
        public Vector2 Position { get { return holder.getAbsoluteRectNonScaled().center; } set { if (Position == value)
        {
            return;
        } holder.setPosition(value); Repaint(); } }
        /// <summary>
        /// Resolved through Singleton, so the event controller can reach the window without holding
        /// a reference.
        /// </summary>
        public static ConnectionContextWindow Instance { get { return Singleton<ConnectionContextWindow>.Instance; } }

        //-------------------------------------------------------------

        void Awake()
        {
            // Each mode has two buttons wired identically, and any unassigned button is skipped;
            // every click stores the mode in the current settings and then hides the window.
            holder = GetComponent<iGUIElement>();
            if (objectMode1 != null)
            {
                objectMode1.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Object;
                    Visible = false;
                };
            }
            if(objectMode2 != null)
            {
                objectMode2.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Object;
                    Visible = false;
                };
            }
            if(cameraMode1 != null)
            {
                cameraMode1.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Camera;
                    Visible = false;
                };
            }
            if(cameraMode2 != null)
            {
                cameraMode2.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Camera;
                    Visible = false;
                };
            }
            if(targetMode1 != null)
            {
                targetMode1.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Target;
                    Visible = false;
                };
            }
            if(targetMode2 != null)
            {
                targetMode2.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Target;
                    Visible = false;
                };
            }
            if(helicopterMode1 != null)
            {
                helicopterMode1.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
                    Visible = false;
                };
            }
            if(helicopterMode2 != null)
            {
                helicopterMode2.clickCallback += (element) =>
                {
                    Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
                    Visible = false;
                };
            }
            if(properties1 != null)
            {
                properties1.clickCallback += (element) =>
                {
                    // properties1 opens the property dialog instead of changing the mode, then
                    // hides the window as well.
                    InputSpaceWare.ShowPropertyDialog();
                    Visible = false;
                };
            }
        }

        //-------------------------------------------------------------

        void Start()
        {
            // Any later change of the mode in settings calls Repaint, whatever triggered it.
            Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionModeChanged += Repaint;
        }

        //-------------------------------------------------------------

        private Vector2 CursorPosition { get { return UnityEngine.Event.current != null ? UnityEngine.Event.current.mousePosition : new Vector2(UnityEngine.Input.mousePosition.x, UnityEngine.Screen.height - UnityEngine.Input.mousePosition.y); } }

        //-------------------------------------------------------------

        private void Repaint()
        {
            // Reads the mode from settings so that the parameterless overload can serve as the
            // change-event handler.
            Repaint(Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode);
        }

        private void Repaint(Navigation3dConnexionModeEnum mode)
        {
            // A hidden window is not updated; showing calls Repaint again, so the states are set
            // when it opens.
            if(Visible == false)
            {
                return;
            }
            if (objectMode1 != null)
            {
                // Each button gets state 1 when its mode is the current one and 0 otherwise, e.g.
                // Camera sets both camera buttons to 1 and the other six mode buttons to 0.
                objectMode1.CurrentState = mode == Navigation3dConnexionModeEnum.Object ? 1 : 0;
            }
            if (objectMode2 != null)
            {
                objectMode2.CurrentState = mode == Navigation3dConnexionModeEnum.Object ? 1 : 0;
            }
            if(targetMode1 != null)
            {
                targetMode1.CurrentState = mode == Navigation3dConnexionModeEnum.Target ? 1 : 0;
            }
            if(targetMode2 != null)
            {
                targetMode2.CurrentState = mode == Navigation3dConnexionModeEnum.Target ? 1 : 0;
            }
            if(cameraMode1 != null)
            {
                cameraMode1.CurrentState = mode == Navigation3dConnexionModeEnum.Camera ? 1 : 0;
            }
            if(cameraMode2 != null)
            {
                cameraMode2.CurrentState = mode == Navigation3dConnexionModeEnum.Camera ? 1 : 0;
            }
            if(helicopterMode1 != null)
            {
                helicopterMode1.CurrentState = mode == Navigation3dConnexionModeEnum.Helicopter ? 1 : 0;
            }
            if(helicopterMode2 != null)
            {
                helicopterMode2.CurrentState = mode == Navigation3dConnexionModeEnum.Helicopter ? 1 : 0;
            }
        }
    }
}
