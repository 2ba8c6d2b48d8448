/*
 * Runs the mode used while a scene screenshot is taken for an issue: it shows its panel, disables
 * the container of other items, and reports the outcome through OnTake, with the pin-visibility
 * choice, or through OnCancel. All gesture methods returning bool report gesturesConsumed and all
 * Override...Clicked methods report overrideModesClick, both always true as no code here assigns
 * them. Close hides the panel and bubble, re-enables the container and unhooks the buttons.
 */
using System;
using System.Collections.Generic;
using issue;
using markup;

using iGUI;
using UnityEngine;
using aux;

namespace markup.create
{
    public class TakeSceneScreenshotForIssueMode : IMarkupMode
    {
        TakeSceneScreenshotForIssue ui;
        BubbleWithData bubbleWithData;
        /// <summary>
        /// Starts from the constructor argument, flips on each checkbox click, and is passed to
        /// OnTake.
        /// </summary>
        bool pinVisible;
        iGUIContainer otherItemsConteiner;

        /// <summary>
        /// Undo and redo are reported as available through a shared always-true property.
        /// </summary>
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.TRUE_PROP;
        public event Action<bool> OnTake;
        public event Action OnCancel;

        public bool IsAttachmentOrPhotoTakeAvaliable => false;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => false;
        public bool IsAllowsPinChange => false;
        public bool IsAllowsHalftone => false;
        bool gesturesConsumed = true;
        bool overrideModesClick = true;

        public TakeSceneScreenshotForIssueMode(IContext context, iGUIContainer otherItemsConteiner, TakeSceneScreenshotForIssue ui, bool pinVisible, BubbleWithData bubbleWithData = null)
        {
            this.ui = ui;
            this.bubbleWithData = bubbleWithData;
            this.otherItemsConteiner = otherItemsConteiner;
            this.pinVisible = pinVisible;
            // The pin-visibility checkbox is enabled only when a bubble was given.
            ui.visibleOnScreenshotContainer.setEnabled(bubbleWithData != null);
            Subscribe();

            // The current layer is refreshed with null before the panel is shown.
            context.RefreshCurrentLayer(null);
            ui.Visible = true;

            otherItemsConteiner.setEnabled(false);

            RefreshPinVisibility();
        }

        public void Activate()
        {
            
        }

        void RefreshPinVisibility()
        {
            // The checkbox shows 1 when the pin is visible and 0 when not.
            ui.visibleOnScreenshot.CurrentState = pinVisible ? 1 : 0;
            if(bubbleWithData != null)
            {
                // The bubble is shown or hidden to match, and its animation is turned off on each
                // refresh.
                bubbleWithData.SetVisible(pinVisible);
                bubbleWithData.SetAnimationState(false);
            }
        }

        public void Close()
        {
            // The bubble is hidden whatever pinVisible was.
            bubbleWithData?.SetVisible(false);
            ui.Visible = false;

            otherItemsConteiner.setEnabled(true);

            Unsubscribe();
        }

        private void Subscribe()
        {
            // Unhooking first keeps a repeated Subscribe from attaching each handler twice;
            // removing a handler that was not attached does nothing.
            Unsubscribe();

            ui.cancelButton.clickCallback += CancelButton_clickCallback;
            ui.takeScreenshotButton.clickCallback += TakeScreenshotButton_clickCallback;
            ui.visibleOnScreenshot.clickCallback += HandleVisibleOnScreenshotClick;
        }

        private void Unsubscribe()
        {
            ui.cancelButton.clickCallback -= CancelButton_clickCallback;
            ui.takeScreenshotButton.clickCallback -= TakeScreenshotButton_clickCallback;
            ui.visibleOnScreenshot.clickCallback -= HandleVisibleOnScreenshotClick;
        }

        private void HandleVisibleOnScreenshotClick()
        {
            pinVisible = !pinVisible;
            RefreshPinVisibility();
        }

        private void TakeScreenshotButton_clickCallback()
        {
            OnTake?.Invoke(pinVisible);
        }

        private void CancelButton_clickCallback()
        {
            OnCancel?.Invoke();
        }



        public bool BlockMouseDown(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool Click(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return gesturesConsumed;
        }

        public void FinishDrag(bool canceled)
        {
            
        }

        public bool Hover(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool PressPrimary(Vector2 mouse)
        {
            return gesturesConsumed;
        }
        /// <summary>
        /// Press-up, pan and secondary-drag members are explicit empty implementations of
        /// IGestureHandler2.
        /// </summary>
        void IGestureHandler2.PressUpPrimary() { }

        public bool RightClick(Vector2 mouse)
        {
            return gesturesConsumed;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return gesturesConsumed;
        }

        public bool Wheel(Vector2 center, float value)
        {
            return gesturesConsumed;
        }


        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            return gesturesConsumed;
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }

        void IGestureHandler2.FinishPan() { }


        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return gesturesConsumed;
        }

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }

        void IGestureHandler2.FinishDragSecondary(bool canceled) { }

        public void Tick()
        {
            // Called on every Tick while this mode is active.
            DisableScreenshot.Call();
        }

        public void HandlePhotoMode(bool v) { }



        public bool OverrideArrowModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideDeafultModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCancelAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideFinishAllClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePinModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info)
        {
            return overrideModesClick;
        }

        public bool OverrideTakeSceneScreenshotClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideTextModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideLineModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCalloutModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideRectModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePenModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePolygonModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverridePolylineModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideCropModeClicked()
        {
            return overrideModesClick;
        }

        public bool OverrideEllipseModeClicked()
        {
            return overrideModesClick;
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
            
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos) { }

        /// <summary>
        /// Both return null, not an empty collection, so callers must check for null.
        /// </summary>
        public IEnumerable<IEditableMarkup> GetSelectedMarkups()
        {
            return null;
        }

        public List<IEditableMarkup> PasteMarkups()
        {
            return null;
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }
}
