/*
 * Packs sheet markups and issue pins. Regular2DMarkupsPack pairs raw markups with one pin, and
 * RegularMarkupsPack hands its stored list back as is. RegularPinMarkupRaw converts pin data
 * between issue positions and sheet markup positions using the sheet size it keeps.
 * RegularPinInspectorModel edits pin visibility and size on a PinEditableShape, records each
 * change through the history saver, then raises OnModelWasChanged.
 */
using System.Collections.Generic;
using UnityEngine;
using static VectorDocumentProcessor;
using aux;

namespace markup {

public class Regular2DMarkupsPack : MarkupsPack2D {
    MarkupHelper.RegularIssuePinData pinData;
    int pinIndex = -1;

    public Regular2DMarkupsPack(MarkupHelper.RegularIssuePinData pinData, int pinIndex, List<IRawData> rawMarkups)
        : base(rawMarkups) {
        this.pinData = pinData;
        this.pinIndex = pinIndex;
    }

    /// <summary>
    /// Builds a new raw pin on each call, converting the pin position with the given sheet size,
    /// and reports the index stored at construction.
    /// </summary>
    public override IRawData CreatePinMarkup(Vector2 sheetSize, out int pinIndex) {
        pinIndex = this.pinIndex;
        return new RegularPinMarkupRaw(pinData, sheetSize);
    }
}

public class RegularMarkupsPack : IMarkupsPack, IVectorPack {
    List<IRawData> markups;

    public RegularMarkupsPack(List<IRawData> markups) {
        this.markups = markups;
    }

    /// <summary>
    /// sheetSize is ignored and the same list instance is returned, so changes a caller makes to it
    /// change this pack.
    /// </summary>
    List<IRawData> IMarkupsPack.Unpack(Vector2 sheetSize) {
        return markups;
    }

    List<MarkupData> IVectorPack.UnpackVector(Vector2 extents) {
        return MarkupHelper.UnpackVector(this, extents);
    }
}

public class RegularPinInspectorModel : IInspectorModel {
    #region inspector
    private readonly create.PinEditableShape shape;
    private readonly create.IHistorySaver manager;

    public RegularPinInspectorModel(create.PinEditableShape shape, create.IHistorySaver manager) {
        this.shape = shape;
        this.manager = manager;
    }

    public bool ShapeVisible {
        get {
            return shape.PinVisible;
        }
        // Returns early when nothing changes, so no history entry is made. History is recorded
        // after the assignment, so !PinVisible is the old value.
        set {
            if (shape.PinVisible == value) return;
            shape.PinVisible = value;
            MarkupHelper.SavePinVisibilityHistoryChanged(manager, shape, !shape.PinVisible, shape.PinVisible);
            OnModelWasChanged?.Invoke();
        }
    }

    /// <summary>
    /// Toggles without a no-change check and records history in the same old/new order as the
    /// ShapeVisible setter.
    /// </summary>
    public void ChangeVisibility() {
        shape.PinVisible = !shape.PinVisible;
        MarkupHelper.SavePinVisibilityHistoryChanged(manager, shape, !shape.PinVisible, shape.PinVisible);

        OnModelWasChanged?.Invoke();
    }

    /// <summary>
    /// speed is a relative rate per second: new = old * (1 + speed * deltaTime), then clamped. For
    /// old 1, speed 2 and deltaTime 0.05, that is 1.1 before the clamp. When the clamp leaves the
    /// size unchanged, no history is saved. History is saved before PinSize is assigned.
    /// </summary>
    public void ChangeSize(float speed) {
        if(Mathf.Approximately(speed, 0)) return;
        float pinOldSize = shape.PinSize;
        float pinNewSize = MarkupHelper.ClampPinSize(pinOldSize + pinOldSize*speed*Time.deltaTime);

        if (Mathf.Approximately(pinOldSize, pinNewSize)) return;

        MarkupHelper.SavePinSizeHistoryChanged(manager, shape, pinOldSize, pinNewSize);
        shape.PinSize = pinNewSize;
        OnModelWasChanged?.Invoke();
    }

    public event System.Action OnModelWasChanged;

    /// <summary>
    /// Logs and skips the save when no shape was given.
    /// </summary>
    public void SaveShapeProps() {
        if (shape == null) {
            Debug.LogError(nameof(SaveShapeProps) + " shape == null");
            return;
        }
        shape.SaveProps();
    }

    #endregion
}

public class RegularPinMarkupRaw : IRawData {
    public struct MarkupData {
        public Vector2 pos;
        public float scale;
        public Vector2 sheetSize;
        public bool visible;

        public MarkupData(Vector2 pos, float scale, Vector2 sheetSize, bool visible) {
            this.pos = pos;
            this.scale = scale;
            this.sheetSize = sheetSize;
            this.visible = visible;
        }
    }

    /// <summary>
    /// Position is held in markup space along with the sheet size needed to convert it back to an
    /// issue position.
    /// </summary>
    MarkupData data;

    public RegularPinMarkupRaw(MarkupHelper.RegularIssuePinData pinData, Vector2 sheetSize) {
        this.data = Convert(pinData, sheetSize);
    }

    public RegularPinMarkupRaw(MarkupData data) {
        this.data = data;
    }
    /// <summary>
    /// Passed to PinShape as a delegate that builds a raw pin from MarkupData.
    /// </summary>
    private static RegularPinMarkupRaw Constructor(MarkupData data) {
        return new RegularPinMarkupRaw(data);
    }

    public IDrawbleMarkup GetDrawbleMarkup() {
        return CreateShape();
    }

    public IEditableMarkup GetEditableMarkup(IUIData viewData) {
        return new markup.create.PinEditableShape(CreateShape(), viewData);
    }

    private PinShape CreateShape() {
        return new PinShape(data, Constructor);
    }


    /// <summary>
    /// Should be empty, because this is client responsibility
    /// </summary>
    public IEnumerable<vim.Marker.Markup> GetVimMarkupDataForIssueSave() {
        yield break;
    }

    /// <summary>
    /// Converts the stored markup position back with ConvertMarkup2IssuePos and the stored sheet
    /// size.
    /// </summary>
    public MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin() {
        return Convert(data);
    }

    private static MarkupData Convert(MarkupHelper.RegularIssuePinData pinData, Vector2 sheetSize) {
        MarkupData markupData = new MarkupData(MarkupHelper.ConvertIssue2MarkupPos(pinData.pos, sheetSize),
            pinData.scale, sheetSize, pinData.visible);
        return markupData;
    }

    private static MarkupHelper.RegularIssuePinData Convert(MarkupData data) {
        Vector2 p2d = MarkupHelper.ConvertMarkup2IssuePos(data.pos, data.sheetSize);
        MarkupHelper.RegularIssuePinData pinData = new MarkupHelper.RegularIssuePinData(p2d, data.scale, data.visible);
        return pinData;
    }

}
}
