/*
 * Implements a markup mode whose whole job happens at construction: it hands the new image data to
 * the issue markup screen, then ends itself as soon as it is activated. Every mode-switch override
 * and gesture query returns a fixed true, history, tick and photo callbacks do nothing, and the
 * selection and paste queries return null. Callers therefore have to subscribe to OnFinish after
 * constructing the object and before calling Activate, or the finish signal is missed.
 */
using issue;
using markup;
using markup.create;
using System;
using System.Collections.Generic;
using UnityEngine;

#nullable enable
public class ChangingImageContext : IMarkupMode
{
    /// <summary>
    /// Undo and redo are reported as unavailable through a shared constant false property, not a
    /// property owned by this instance.
    /// </summary>
    public IGetEventedProperty<bool> IsUndoRedoAvaliable => aux.TypeHelperShared.FALSE_PROP;

    public bool IsAttachmentOrPhotoTakeAvaliable => false;
    public event Action? OnFinish;

    public bool IsPosition3DIssueMode => false;

    public bool IsPin2DMode => false;

    public bool IsAllowsOtherSheetMarkups => true;


    public bool IsAllowsPinChange => false;

    public bool IsAllowsHalftone => false;

    /// <summary>
    /// Both flags are set here and never reassigned, so every Override method and every gesture
    /// query below always returns true.
    /// </summary>
    bool overrideModesClick = true;
    bool gesturesConsumed = true;

    /// <summary>
    /// The image is applied and the markup layer refreshed inside the constructor, so the change
    /// has already taken effect before Activate is called.
    /// </summary>
    public ChangingImageContext(GUICreateIssueMarkup context, ChangeImageLayerData imageData)
    {
        context.SetImageAndRefreshMarkupLayer(imageData);
    }

    /// <summary>
    /// Activating raises OnFinish at once, with no work in between, so the mode finishes in the
    /// same call that starts it; with no subscribers nothing happens.
    /// </summary>
    public void Activate() => OnFinish?.Invoke();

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
    public bool DoubleClick(Vector2 mouse) => gesturesConsumed;
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
    public void FinishDrag(bool canceled)
    {
    }
    public bool Hover(Vector2 mouse) => gesturesConsumed;
    public bool PressPrimary(Vector2 mouse) => gesturesConsumed;
    /// <summary>
    /// The IGestureHandler2 members are implemented explicitly, so they can only be reached through
    /// that interface and not through a reference typed as this class.
    /// </summary>
    void IGestureHandler2.PressUpPrimary()
    {
    }
    public bool RightClick(Vector2 mouse) => gesturesConsumed;
    public bool ZoomGesture(Vector2 center, float value) => gesturesConsumed;
    public bool Wheel(Vector2 center, float value) => gesturesConsumed;
    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
    {
    }
    void IGestureHandler2.FinishPan()
    {
    }
    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => gesturesConsumed;
    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
    }
    void IGestureHandler2.FinishDragSecondary(bool canceled)
    {
    }

    public void HandleDeletingMarkupViaHistory(IEditableMarkup shape)
    {
    }
    public void HandleIssuePositionChangedViaHistory(DataWithChange<Vector3>? pos)
    {
    }

    public void Tick() { }

    public void HandlePhotoMode(bool v)
    {
    }

    /// <summary>
    /// Returns null rather than an empty sequence, so callers reading the selection must handle
    /// null.
    /// </summary>
    public IEnumerable<IEditableMarkup>? GetSelectedMarkups() => null;

    public List<IEditableMarkup>? PasteMarkups() => null;

    /// <summary>
    /// Returns false, so this mode does not ignore progress screen state changes.
    /// </summary>
    public bool IgnoresProgressScreenStateChange() => false;
}
