/*
 * Handles 3D viewport clicks. A single click waits 200 ms under a cancellation token and then goes
 * to Clicks3DHelper. A second click in that window, or disposal, cancels it, so a double click
 * does not also fire the single-click action. Only one click can be pending, and further clicks
 * during the wait are dropped. Right clicks build a context menu whose selection entries depend on
 * the tree model, while VR clicks and hovers go straight to the helper.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using aux;
using input2;
using static SceneBuilder;
using ui6;
using ui6.windows;
using UnityEngine;
using ralveto;

#nullable enable

namespace issueTracker
{
    public sealed class Adjust3dClickConnection : IClicks3DConnection, IDisposable
    {
        private readonly ITreeModel treeModel;

        public Adjust3dClickConnection(ITreeModel treeModel)
        {
            this.treeModel = treeModel;
        }

        bool IClicks3DConnection.Allows3DTooltip()
        {
            return true;
        }
        
        bool IClicks3DConnection.AllowsTeleport()
        {
            return true;
        }

        void IClicks3DConnection.HandleClick(Vector2 positionUI)
        {
            ClickHandlerAsync(positionUI).HandleExceptions();
        }

        void IClicks3DConnection.HandleSecondClick(Vector2 positionUI)
        {
            CancelClickOperation();
        }
        
        void IClicks3DConnection.HandleContextMenu(Vector2 positionUI)
        {
            ContextMenuHelper.ClickAndShowContextMenu(positionUI, Get3DMenuActions);
        }

        void IClicks3DConnection.HandleClickVR(Ray ray)
        {
            Clicks3DHelper.ClickVR(ray);
        }

        void IClicks3DConnection.HandleHoverVR(Ray ray)
        {
            Clicks3DHelper.HoverVR(ray);
        }
        
        void IClicks3DConnection.HandleSecondClickVR(Ray ray)
        {
        }

        void IDisposable.Dispose()
        {
           CancelClickOperation();
        }

        /// <summary>
        /// Non-null while a click is pending; it also serves as the busy flag checked before
        /// starting a new one.
        /// </summary>
        private System.Threading.CancellationTokenSource? clickHandlerTokenSource;

        private void ReleaseClickHandlerToken()
        {
            clickHandlerTokenSource?.Dispose();
            clickHandlerTokenSource = null;
        }

        private async Task ClickHandlerAsync(Vector2 positionUI)
        {
            // A click during the wait is ignored instead of restarting the delay.
            if (clickHandlerTokenSource != null) 
            {
                return;
            }
            
            clickHandlerTokenSource = new System.Threading.CancellationTokenSource();
            await ClickHandlerAsync(positionUI, clickHandlerTokenSource.Token);
            ReleaseClickHandlerToken();
        }
        
        /// <summary>
        /// Catching TaskCanceledException lets a cancelled click end quietly, so the caller goes on
        /// to release the token.
        /// </summary>
        private static async Task ClickHandlerAsync(Vector2 positionUI, System.Threading.CancellationToken token)
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(200, token);
                Clicks3DHelper.Click(positionUI);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
            }
        }

        private void CancelClickOperation()
        {
            // Cancel comes before dispose so the pending Task.Delay throws and
            // Clicks3DHelper.Click is skipped.
            clickHandlerTokenSource?.Cancel();
            ReleaseClickHandlerToken();
        }
        
        private List<ContextMenu_3D.DropdownActon> Get3DMenuActions(Hit3D hit)
        {
            // Capacity 16 covers the at most eight entries added below.
            var buttons = new List<ContextMenu_3D.DropdownActon>(16);

            // A null treeModel makes the lifted comparison false, leaving a menu with only
            // Unhide_Objects_In_View.
            bool isSelected = ((ISceneProps)treeModel)?.CountSelected > 0;
            int index = 0;

            if (isSelected)
            {
                // No hotkey hint is shown on tablets.
                string keyStr = RuntimePropertiesShared.IsTablet.Value ? string.Empty : Input2.GetHideUnhideHotKeyString();
                buttons.Add(ContextMenuHelper.CreateContextMenuVisualOperation(index, VisualOperationEnum.Selection_Hide, keyStr));
                buttons.Add(ContextMenuHelper.CreateContextMenuVisualOperation(index, VisualOperationEnum.Selection_Show));
                buttons.Add(ContextMenuHelper.CreateContextMenuVisualOperation(index, VisualOperationEnum.Selection_ShowAndIsolate));
            }

            // index changes per group: hide and show items get 0, focus gets 5, and the link,
            // unhide and unselect items get 10.
            index = 5;

            if (isSelected)
            {
                buttons.Add(new ContextMenu_3D.DropdownActon(UserText.FocusOnObjects, ContextMenuHelper.ContextMenu_FocusOnCurrentSelection, index));
            }

            index = 10;

            if (isSelected)
            {
                buttons.Add(new ContextMenu_3D.DropdownActon(UserText.UnloadLinks, ContextMenuHelper.ContextMenu_UnloadLinksByCurrentSelection, index));
                buttons.Add(new ContextMenu_3D.DropdownActon(UserText.UnloadOtherLinks, ContextMenuHelper.ContextMenu_UnloadAllLinksExceptCurrentSelection, index));
            }

            buttons.Add(ContextMenuHelper.CreateContextMenuVisualOperation(index, VisualOperationEnum.Unhide_Objects_In_View));

            if (isSelected)
            {
                buttons.Add(new ContextMenu_3D.DropdownActon(UserText.UnselectAll, ContextMenuHelper.ContextMenu_UnselectAll, index));
            }

            return buttons;
        }
    }
}
