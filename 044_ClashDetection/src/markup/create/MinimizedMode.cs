/*
 * A markup mode that reports undo/redo, attachments, other-sheet markups, pin changes and halftone
 * as unavailable. It answers true to every override and gesture query without acting on any of
 * them. Selection and paste return null, and every handler with a void result is empty.
 */
using System.Collections.Generic;
using UnityEngine;
using static markup.create.CopyPasteMarkups;
using aux;
using issue;

namespace markup.create
{
    public class MinimizedMode : IMarkupMode
    {
        public IGetEventedProperty<bool> IsUndoRedoAvaliable => TypeHelperShared.FALSE_PROP;
        public bool IsAttachmentOrPhotoTakeAvaliable => false;
        public bool IsPosition3DIssueMode => false;
        public bool IsPin2DMode => false;
        public bool IsAllowsOtherSheetMarkups => false;
        public bool IsAllowsPinChange => false;
        public bool IsAllowsHalftone => false;

        /// <summary>
        /// Set to true here, so every override, including photo/attach and screenshot, reports
        /// true. MarkupCreationMode returns false for those two.
        /// </summary>
        bool overrideModesClick = true;
        /// <summary>
        /// Returned by every gesture query, so each one reports true while nothing happens.
        /// </summary>
        bool gesturesConsumed = true;



        public void Activate()
        {
        }
        public void Close()
        {

        }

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

        public bool BlockMouseDown(Vector2 mouse) => gesturesConsumed;
        public bool Click(Vector2 mouse) => gesturesConsumed;
        public bool RightClick(Vector2 mouse) => gesturesConsumed;
        public bool DoubleClick(Vector2 mouse) => gesturesConsumed;
        public bool PressPrimary(Vector2 mouse) => gesturesConsumed;
        public void PressUpPrimary() { }
        public void Drag(Vector2 mouseFrom, Vector2 delta) { }
        public bool DragStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        public void FinishDrag(bool canceled) { }
        public bool Hover(Vector2 mouse) => gesturesConsumed;
        public bool Press(Vector2 mouse) => gesturesConsumed;
        public bool ZoomGesture(Vector2 center, float value) => gesturesConsumed;
        public bool Wheel(Vector2 center, float value) => gesturesConsumed;

        /// <summary>
        /// Pan and secondary-drag starts also report true, while MarkupCreationMode declines them.
        /// </summary>
        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishPan() { }
        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta) { }
        void IGestureHandler2.FinishDragSecondary(bool canceled) { }


        public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
        {
        }

        public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
        {
        }

        public void Tick()
        {
        }

        public void HandlePhotoMode(bool v)
        {
        }

        /// <summary>
        /// Returns null rather than an empty sequence, so a caller that enumerates the result must
        /// check for null first.
        /// </summary>
        public IEnumerable<IEditableMarkup> GetSelectedMarkups()
        {
            return null;
        }

        /// <summary>
        /// Returns null rather than an empty list, so a caller must check for null before using the
        /// result.
        /// </summary>
        public List<IEditableMarkup> PasteMarkups()
        {
            return null;
        }

        public bool IgnoresProgressScreenStateChange()
        {
            return false;
        }
    }

}
