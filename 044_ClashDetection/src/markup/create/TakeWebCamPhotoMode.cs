/*
 * Stands in as the active markup mode while a webcam photo is taken. Every bool gesture handler
 * returns gesturesConsumed and every mode-button override returns overrideModesClick; both are
 * true, so each input and mode click is reported as handled. The constructor does all of the
 * setup. It clears the current layer by passing null and disables the container holding the other
 * items. Close is the only place that enables that container again. All capability flags are
 * false, and selection and paste return null.
 */
using System.Collections.Generic;
using iGUI;
using issue;
using UnityEngine;

namespace markup.create {
    // Заглушка: перехватывает жесты и клики по режимам, пока делается фотография.
    public class TakeWebCamPhotoMode : IMarkupMode {
        
        /// <summary>
        /// Undo/redo is reported unavailable through a shared property that is always false.
        /// </summary>
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => aux.TypeHelperShared.FALSE_PROP;
        
        /// <summary>
        /// Every capability flag is false, so the mode reports none of attachments, 3D issue
        /// positioning, 2D pins, other-sheet markups, pin changes or halftone.
        /// </summary>
        public bool IsAttachmentOrPhotoTakeAvaliable => false;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => false;
        public bool IsAllowsPinChange => false;
        public bool IsAllowsHalftone => false;

        /// <summary>
        /// Starts true and is never reassigned, so each bool gesture method below reports the
        /// gesture as consumed.
        /// </summary>
        private bool gesturesConsumed = true;
        
        /// <summary>
        /// Disabled for the whole life of the mode; Close must run to make these items usable
        /// again.
        /// </summary>
        private iGUIContainer otherItemsConteiner;
        
        /// <summary>
        /// Activate is empty, so the mode takes effect as soon as it is constructed, not when it is
        /// activated.
        /// </summary>
        public TakeWebCamPhotoMode(IContext context, iGUIContainer otherItemsConteiner) {
            this.otherItemsConteiner = otherItemsConteiner;
            Subscribe();
            context.RefreshCurrentLayer(null); //чтобы подсветка глаза тоже исчезла
            otherItemsConteiner.setEnabled(false);
        }

        public void Activate() {}

        public void Close() {
            otherItemsConteiner.setEnabled(true);
            Unsubscribe();
        }

        void Subscribe() {
            Unsubscribe();
        }

        void Unsubscribe() {
        }

        /// <summary>
        /// The bool gesture methods all return true; the void continuations (drag, pan, press-up,
        /// secondary drag) do nothing.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse) => gesturesConsumed;
        public bool Click(Vector2 mouse) => gesturesConsumed;
        public bool DoubleClick(Vector2 mouse) => gesturesConsumed;
        public void Drag(Vector2 mouseFrom, Vector2 delta) {}
        public bool DragStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        public void FinishDrag(bool canceled) {}
        public bool Hover(Vector2 mouse) => gesturesConsumed;
        public bool PressPrimary(Vector2 mouse) => gesturesConsumed;
        void IGestureHandler2.PressUpPrimary() {}
        public bool RightClick(Vector2 mouse) => gesturesConsumed;
        public bool ZoomGesture(Vector2 center, float value) => gesturesConsumed;
        public bool Wheel(Vector2 center, float value) => gesturesConsumed;
        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) {}
        void IGestureHandler2.FinishPan() {}
        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }

        /// <summary>
        /// No per-frame work.
        /// </summary>
        public void Tick() { }

        public void HandlePhotoMode(bool v) {
        }

        /// <summary>
        /// Every mode-button override returns true, including a change of image by photo or
        /// attachment, so each such click is claimed by this mode.
        /// </summary>
        public bool OverrideArrowModeClicked() => overrideModesClick;
        public bool OverrideDeafultModeClicked() => overrideModesClick;
        public bool OverrideCancelAllClicked() => overrideModesClick;
        public bool OverrideFinishAllClicked() => overrideModesClick;
        public bool OverridePinModeClicked() => overrideModesClick;
        public bool OverrideChangingImageByPhotoOrAttach(TextureInfo info) => overrideModesClick;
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
        
        /// <summary>
        /// Field initializers run before the constructor body, so this is true from the start even
        /// though it is declared below its uses.
        /// </summary>
        private bool overrideModesClick = true;

        /// <summary>
        /// History events for deleted markups and 3D position changes are ignored.
        /// </summary>
        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape) { }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos) { }

        /// <summary>
        /// Both return null rather than an empty collection.
        /// </summary>
        public IEnumerable<IEditableMarkup> GetSelectedMarkups() => null;

        public List<IEditableMarkup> PasteMarkups() => null;

        /// <summary>
        /// False, so changes in the progress-screen state are not ignored.
        /// </summary>
        public bool IgnoresProgressScreenStateChange() => false;
    }
}
