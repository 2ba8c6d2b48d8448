/*
 * Keeps one toggle button and a minimized flag in step. A click hides all open windows or restores
 * the last opened ones through the tree API, then raises OnNeedUpdateWindowsVisibility. The
 * layout-init, window-closed and window-open handlers set the flag from outside events. The
 * button's SetState is wired to the flag, so the button follows every change of Value.
 */
using aux;
using System;
using ui6.windows.tree;
using UnityEngine;

namespace ui6.windows
{
    public class MaximizeMinimizeButtonLogic
    {
        private readonly  ui6.ToggleButton6 maximizeMinimizeButton;
        private readonly IWindowsTreeAPI treeAPI;
        private readonly EventedProperty<bool> isPanelsMinimized;

        public event Action OnNeedUpdateWindowsVisibility;

        public MaximizeMinimizeButtonLogic(IWindowsTreeAPI treeAPI, ui6.ToggleButton6 maximizeMinimizeButton)
        {
            isPanelsMinimized = new EventedProperty<bool>(false);

            this.treeAPI = treeAPI;
            this.maximizeMinimizeButton = maximizeMinimizeButton;
            this.maximizeMinimizeButton.OnClick.AddListener(MaxMin_ClickHandler);

            TypeHelperShared.SetHandlerAndCall<bool>(
                this.isPanelsMinimized, 
                    this.maximizeMinimizeButton.SetState);
        }

        private  void MaxMin_ClickHandler()
        {
            // The else branch restores the windows; the branch below hides them. Both branches
            // re-enable the button.
            if (this.isPanelsMinimized.Value)
            {
                this.treeAPI.ShowAllLastOpenedNodes();
                this.isPanelsMinimized.Value = false;
                this.maximizeMinimizeButton.SetInteractable(true);
            }
            else if (!this.isPanelsMinimized.Value)
            {
                this.treeAPI.HideNodesForAllOpenedWindows();
                this.isPanelsMinimized.Value = true;
                this.maximizeMinimizeButton.SetInteractable(true);
            }

            // The event is raised after either branch, once the tree and flag have changed.
            this.OnNeedUpdateWindowsVisibility?.Invoke();
        }

        public  void MaxMin_LayoutInitedHandler(bool anyWindowsVisible)
        {
            // With no visible windows at layout init the state is minimized and the button is
            // disabled. It becomes interactable again only through the close or open handlers.
            isPanelsMinimized.Value = !anyWindowsVisible;
            if (isPanelsMinimized.Value)
            {
                this.maximizeMinimizeButton.SetInteractable(false);
            }
            
        }

        public  void MaxMin_WindowClosedHandler(bool anyWindowsVisible)
        {
            // The state changes only when the last visible window closes; while any window stays
            // visible, it is left as it is.
            if (!anyWindowsVisible)
            {
                this.isPanelsMinimized.Value = true;
                this.maximizeMinimizeButton.SetInteractable(true);
            }

        }

        public  void MaxMin_WindowOpenHandler()
        {
            // Opening any window ends the minimized state and re-enables the button.
            isPanelsMinimized.Value = false;
            this.maximizeMinimizeButton.SetInteractable(true);
        }
    }
}
