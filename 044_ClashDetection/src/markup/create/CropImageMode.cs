/*
 * Lets the user draw one crop rectangle over the markups layer, or adjust the existing one. The
 * constructor switches the context to the markups layer and takes any crop area the layer's markup
 * manager already holds. A primary drag creates a new area when there is none and injects a
 * creation drag into the drag component; otherwise it hands the drag on to the existing area. On
 * finish the rectangle is clamped to the image bounds and the before and after rectangles go to
 * the history saver. Activate and Close add and remove the handler for crop-area replacement
 * events, and most other gesture and toolbar hooks do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using aux;

namespace markup.create
{
	public class CropImageMode : IMarkupMode
    {
        private IContext context;

        /// <summary>
        /// Null until the layer already has a crop area or the user draws one; replaced in
        /// RefreshCropArea when the manager reports a different one.
        /// </summary>
        private MPCropArea cropArea; 
        private HoverBuffer hoverBuffer;
        private HoverCursorComponent<IContext, IEditableMarkup> hoverCursorComponent;
        private MarkupDragComponent<IContext, IEditableMarkup> dragComponent;
        private MarkupManager markups;

        /// <summary>
        /// Receives StartCreating or StartChanging when a drag starts and End with the final
        /// rectangle when it finishes, so each drag becomes one history step.
        /// </summary>
        private CropAreaHistorySaver _cropAreaHistorySaver;
        /// <summary>
        /// Left at its default false, so every Override...Clicked method below returns false.
        /// </summary>
        private bool overrideModesClick;
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.TRUE_PROP;
        public bool IsAttachmentOrPhotoTakeAvaliable => false;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => true;
        public bool IsAllowsPinChange => true;
        public bool IsAllowsHalftone => true;

        public CropImageMode(IContext context)
        {
            this.context = context;

            // Must run before the next lines read context.currentLayer, because the markup manager
            // and crop area are taken from the current layer.
            this.context.RefreshCurrentLayer(context.markupsLayer);
            _cropAreaHistorySaver = new CropAreaHistorySaver(context);

            markups = context.currentLayer.markups;
            cropArea = markups.GetCropArea();

            context.toolbar.SelectToggleBtn(context.toolbar.crop);

            // Press and Hover both go through this buffer, which calls UpdateHoveringCursor to
            // pick the cursor.
            hoverBuffer = new HoverBuffer(UpdateHoveringCursor);

            dragComponent = new MarkupDragComponent<IContext, IEditableMarkup>(context, context.clickStrategy.selectedClickStrategy);
            hoverCursorComponent = new HoverCursorComponent<IContext, IEditableMarkup>(context, context.clickStrategy, false);

            // Shows selection, handles and outer panels of an area that already exists; with no
            // area this does nothing and the first drag will create one.
            ToggleCropAreaState(cropArea, true);
        }

        public void Tick()
        {
        }

        public void Activate()
        {
            SubscribeForEvents();
        }

        void SubscribeForEvents()
        {
            markups.OnCropAreaSetted += RefreshCropArea;
        }

        void UnsubscribeFromEvents()
        {
            markups.OnCropAreaSetted -= RefreshCropArea;
        }

        /// <summary>
        /// Runs when the manager reports a crop area being set. If it differs from the cached one,
        /// the drag on the old area is first finished as canceled, then the old area is hidden and
        /// the new one shown, so the drag component never keeps driving a replaced area.
        /// </summary>
        void RefreshCropArea()
        {
            var newCarea = markups.GetCropArea();
            if (newCarea != cropArea)
            {
                dragComponent.FinishDrag(true);
                ToggleCropAreaState(cropArea, false);
                cropArea = newCarea;
                ToggleCropAreaState(cropArea, true);
            }
        }

        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            var canvasPos = context.TransformPointToLocal(mouseFrom);
            if (cropArea == null)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.draw);

                // The new area starts at the press point in canvas space with zero size; the
                // creation handle data makes following Drag calls act on that handle rather than
                // on a move or resize of an existing area.
                cropArea = new MPCropArea(new CropMarkupData(null), context.GetAuxData(),
                    markups.cropPanelPrefab, markups.cropOuterAreaContainer, canvasPos, Vector2.zero);
                cropArea.drawOuterArea = true;
                ToggleCropAreaState(cropArea, true);
                HandleData data = cropArea.GetCreationHandleData();
                dragComponent.InjectDragStarted(cropArea, data, delta);

                markups.AddCropArea(cropArea);

                // Records a creation instead of a change, since there is no previous rectangle to
                // restore.
                _cropAreaHistorySaver.StartCreating();

                // Returns without dragComponent.DragStart because the drag was already injected
                // above.
                return true;
            }

            // Converts center and size to a corner-based Rect, e.g. center (0.5, 0.3) and size
            // (0.4, 0.2) give x 0.3, y 0.2, width 0.4, height 0.2.
            Rect oldPosition = new Rect(cropArea.center - 0.5f * cropArea.size, cropArea.size);
            _cropAreaHistorySaver.StartChanging(oldPosition);

            return dragComponent.DragStart(cropArea, mouseFrom, delta);
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            dragComponent.Drag(cropArea, mouseFrom, delta);
        }

        public void FinishDrag(bool canceled)
        {
            // Nothing to clamp or record when no area exists, for example when Close runs before
            // anything was drawn.
            if (cropArea == null)
                return;

            dragComponent.FinishDrag(canceled);

            // The image in normalized units, width 1 and height equal to its aspect ratio: a 2000
            // by 1000 image gives (0, 0, 1, 0.5).
            Rect wholeImageRect = new Rect(0f, 0f, 1, markups.currentImageRect.height / markups.currentImageRect.width);
            Rect resRect = default;
            var intersection = CreateSheetPortHelper.ClampRect_A_by_B(new Rect(cropArea.center - 0.5f * cropArea.size, cropArea.size),
                wholeImageRect, out resRect);
            // CONTAINS_B snaps the area to the whole image, e.g. (0, 0, 1, 0.5) becomes center
            // (0.5, 0.25) and size (1, 0.5); PARTIAL uses the clamped rectangle; any other result
            // leaves the area as it is.
            if (intersection == CreateSheetPortHelper.eRectIntersection.CONTAINS_B)
                cropArea.SetPosition(wholeImageRect.center, wholeImageRect.size);
            else if (intersection == CreateSheetPortHelper.eRectIntersection.PARTIAL)
                cropArea.SetPosition(resRect.center, resRect.size);

            Rect newPosition = new Rect(cropArea.center - 0.5f * cropArea.size, cropArea.size);
            // Called on canceled drags too, and also when Close calls FinishDrag with no drag in
            // progress.
            _cropAreaHistorySaver.End(newPosition);

            cropArea.ToggleHandlesVisible(true);
        }

        /// <summary>
        /// Unsubscribes first so a replacement event cannot show an area again while the mode is
        /// shutting down, then cancels any drag before hiding the area.
        /// </summary>
        public void Close()
        {
            UnsubscribeFromEvents();
            FinishDrag(true);
            hoverCursorComponent.Close();
            ToggleCropAreaState(cropArea, false);
        }

        /// <summary>
        /// Static and null-tolerant so it can be called with the cached area whether or not one
        /// exists.
        /// </summary>
        private static void ToggleCropAreaState(MPCropArea carea, bool visible)
        {
            if (carea != null)
            {
                carea.ShowSelection = visible;
                carea.ToggleHandlesVisible(visible);
                carea.SetOuterPanelsAlpha(visible);
            }
        }

        /// <summary>
        /// Clicks are reported as handled without acting on them, so they do nothing while this
        /// mode is active.
        /// </summary>
        public bool Click(Vector2 mouse)
        {
            return true;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return true;
        }

        /// <summary>
        /// With no crop area and no cursor from the hover component, shows the draw cursor to
        /// signal that a drag will create an area; returns true when any cursor was set.
        /// </summary>
        protected bool UpdateHoveringCursor(Vector2 mouse)
        {
            CursorManager.CURSOR cur = hoverCursorComponent.GetCursor(cropArea, mouse);

            if (cropArea == null && cur == CursorManager.CURSOR.none)
                cur = CursorManager.CURSOR.draw;

            CursorManager.SetCursor(cur);
            return cur != CursorManager.CURSOR.none;
        }

        public virtual bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Zoom goes to Wheel, which returns false, so neither gesture is handled in this mode.
        /// </summary>
        public virtual bool ZoomGesture(Vector2 center, float value)
        {
            return Wheel(center, value);
        }

        public virtual bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return hoverBuffer.Press(mouse);
        }

        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        bool IGestureHandler2.PressPrimary(Vector2 mouse)
        {
            return Press(mouse);
        }

        void IGestureHandler2.PressUpPrimary()
        {
        }

        public bool Hover(Vector2 mouse)
        {
            return hoverBuffer.Hover(mouse);
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) { return false; }
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishPan() { }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) { return false; }
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }

        public bool OverrideDeafultModeClicked() => overrideModesClick;
        public bool OverrideArrowModeClicked() => overrideModesClick;
        public bool OverrideFinishAllClicked() => overrideModesClick;
        public bool OverrideCancelAllClicked() => overrideModesClick;
        public bool OverridePinModeClicked() => overrideModesClick;
        public bool OverrideChangingImageByPhotoOrAttach(issue.TextureInfo info) => overrideModesClick;
        public bool OverrideTakeSceneScreenshotClicked() => overrideModesClick;
        public bool OverrideTextModeClicked() => overrideModesClick;
        public bool OverrideLineModeClicked() => overrideModesClick;
        public bool OverrideCalloutModeClicked() => overrideModesClick;
        public bool OverrideRectModeClicked() => overrideModesClick;
        public bool OverridePenModeClicked() => overrideModesClick;
        public bool OverridePolygonModeClicked() => overrideModesClick;
        public bool OverridePolylineModeClicked() => overrideModesClick;
        public bool OverrideCropModeClicked() => overrideModesClick;
        public bool OverrideEllipseModeClicked() => overrideModesClick;

        public void HandlePhotoMode(bool v)
        {
        }

        /// <summary>
        /// Returns null rather than an empty sequence, so callers must check for null.
        /// </summary>
        public IEnumerable<IEditableMarkup> GetSelectedMarkups()
        {
            return null;
        }

        public List<IEditableMarkup> PasteMarkups()
        {
            return null;
        }

        public bool IgnoresProgressScreenStateChange() => false;
    }
}
