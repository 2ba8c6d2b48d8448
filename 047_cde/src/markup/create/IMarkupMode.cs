/*
 * A markup editing mode that is itself a gesture handler: it is activated, ticked and closed, and
 * sixteen Override methods each return a bool for one toolbar action. Read-only flags tell which
 * features the mode allows, and it also exposes the selected markups, pasting, photo mode and
 * history callbacks.
 */
using System.Collections.Generic;
using issue;

namespace markup.create
{
    public interface IMarkupMode : IGestureHandler2
    {
        void Activate();
        void Close();

        bool OverrideDeafultModeClicked();
        bool OverrideArrowModeClicked();
        bool OverrideLineModeClicked();
        bool OverrideCalloutModeClicked();
        bool OverrideRectModeClicked();
        bool OverrideEllipseModeClicked();
        bool OverrideTextModeClicked();
        bool OverridePenModeClicked();
        bool OverridePolygonModeClicked();
        bool OverridePolylineModeClicked();
        bool OverridePinModeClicked();
        bool OverrideCropModeClicked();
        /// <summary>
        /// The only Override method with an argument: it gets the TextureInfo of the new image.
        /// </summary>
        bool OverrideChangingImageByPhotoOrAttach(TextureInfo info);
        bool OverrideTakeSceneScreenshotClicked();
        bool OverrideFinishAllClicked();
        bool OverrideCancelAllClicked();

        /// <summary>
        /// Undo/redo availability is read through IGetEventedProperty, unlike the plain bool flags
        /// below.
        /// </summary>
        IGetEventedProperty<bool>     IsUndoRedoAvaliable { get; }
        bool                          IsAttachmentOrPhotoTakeAvaliable { get; }
        bool                          IsPosition3DIssueMode { get; }
        bool                          IsPin2DMode { get; }
        bool                          IsAllowsOtherSheetMarkups { get; }
        bool                          IsAllowsPinChange { get; }
        bool                          IsAllowsHalftone { get; }

        void HandleDeletingMarkupViaHistory(IEditableMarkup shape);

        /// <summary>
        /// Nullable, so a call carries either no position at all or a Vector3 with its changed
        /// flag.
        /// </summary>
        void HandleIssuePositionChangedViaHistory(DataWithChange<UnityEngine.Vector3>? issuePosition3D);
        void Tick();
        IEnumerable<IEditableMarkup> GetSelectedMarkups();
        /// <summary>
        /// Returns a List, while GetSelectedMarkups gives only an IEnumerable.
        /// </summary>
        List<IEditableMarkup> PasteMarkups();
        void HandlePhotoMode(bool v);
        bool IgnoresProgressScreenStateChange();
    }
}
