/*
 * Wraps one editable markup shape for an inspector and exposes its style and text properties. Each
 * setter skips unchanged values, records the old and new value through MarkupHelper into the
 * history saver before writing the shape, and then raises OnModelWasChanged. Border weight,
 * arrowhead size and text size are exposed as integers and clamped to ranges, and each can also be
 * stepped continuously from a speed scaled by Time.deltaTime. Changes that can move the shape take
 * a snapshot with SavePositionData first and store the history returned by GetChangePositionData.
 */
using System;
using aux;
using markup;
using markup.create;
using UnityEngine;
using vim;

//===========================================================================================
public class ShapeInspectorModel
{
    public event Action OnModelWasChanged;
    public ShapeInspectorModel(IEditableMarkup shape, IHistorySaver manager)
    {
        this.shape=shape;
        this.manager = manager;
    }
    //-----------------------------------------------------------------------------------
    public void SaveShapeProps()
    {
        // Logs and does nothing when no shape is held; the property getters and setters
        // dereference shape without this check.
        if (this.shape == null)
        {
            Debug.LogError("SaveShapeProps shape == null");
            return;
        }
        this.shape.SaveProps();
    }

    public ColorTypeEnum BackgroundColor
    {
        get {return shape.eFillColor;}
        set
        {
            // An equal value returns early, so it adds no history entry and raises no change
            // event.
            if (shape.eFillColor == value) return;
            // History is saved before the field is written because the previous value is read from
            // the shape itself.
            MarkupHelper.SaveMarkupFillColorPropChanged(manager, shape, shape.eFillColor, value);
            shape.eFillColor = value;
            OnModelWasChanged?.Invoke();
        }
    }

    public OpacityTypeEnum BackgroundOpacity
    {
        get {return shape.eOpacity;}
        set
        {
            if (shape.eOpacity == value) return;
            MarkupHelper.SaveMarkupOpacityPropChanged(manager, shape, shape.eOpacity, value);
            shape.eOpacity = value;
            OnModelWasChanged?.Invoke();
        }
    }

    public bool HasCalloutBorder
    {
        get {return shape.hasCalloutBorder;}
        set
        {
            if (shape.hasCalloutBorder == value) return;
            MarkupHelper.SaveCalloutBorderVisibilityPropChanged(manager, shape, shape.hasCalloutBorder, value);
            shape.hasCalloutBorder = value;
            OnModelWasChanged?.Invoke();
        }
    }

    public ColorTypeEnum BorderColor
    {
        get {return shape.eStrokeColor;}
        set
        {
            if (shape.eStrokeColor == value) return;
            MarkupHelper.SaveMarkupStrokeColorPropChanged(manager, shape, shape.eStrokeColor, value);
            shape.eStrokeColor = value;
            OnModelWasChanged?.Invoke();
        }
    }

    public LineTypeEnum BorderLineType
    {
        get {return shape.eStrokeType;}
        set
        {
            if (shape.eStrokeType == value) return;
            MarkupHelper.SaveMarkupStrokeTypePropChanged(manager, shape, shape.eStrokeType, value);
            shape.eStrokeType = value;
            OnModelWasChanged?.Invoke();
        }
    }

    private void ChangeThickness(float val)
    {
        // Clamps into the shape's own thickness range; a result approximately equal to the current
        // thickness is dropped, so pushing past a limit records nothing.
        float new_thickness = Mathf.Clamp(val, shape.minThickness, shape.maxThickness);
        if (Mathf.Approximately(shape.strokeThickness, new_thickness)) return;
        // The snapshot is taken before the write so GetChangePositionData can describe the change;
        // history is saved only when that call returns data.
        shape.SavePositionData();
        var prev_val = shape.strokeThickness;
        shape.strokeThickness = new_thickness;
        var history = shape.GetChangePositionData();
        if (history != null) MarkupHelper.SaveMarkupStrokeSizeHistoryChanged(manager, shape, history,
            prev_val, new_thickness);
    }

    public int BorderWeight
    {
        // Thickness is shown scaled by thiknessToInt; with a factor of 10, a thickness of 2.34
        // reads as 23, and setting 23 stores 2.3.
        get {return Mathf.RoundToInt(shape.strokeThickness * shape.thiknessToInt);}
        set
        {
            float val = ((float)value) / shape.thiknessToInt;
            ChangeThickness(val);
            // The event fires even when ChangeThickness made no change.
            OnModelWasChanged?.Invoke();
        }
    }
    public void ChangeBorderWeight(float speed)
    {
        // A zero speed means no input: nothing changes and no event fires.
        if (Mathf.Approximately(speed, 0f)) return;
        float change = MarkupHelper.ChangeThickness(shape.strokeThickness, speed, Time.deltaTime);
        ChangeThickness(change);
        OnModelWasChanged?.Invoke();
    }

    public ArrowheadTypeEnum StartArrowheadType
    {
        get {return shape.eArrowStart;}
        set
        {
            if (shape.eArrowStart == value) return;
            MarkupHelper.SaveMarkupArrowStartPropChanged(manager, shape, shape.eArrowStart, value);
            shape.eArrowStart = value;
            OnModelWasChanged?.Invoke();
        }
    }

    public ArrowheadTypeEnum EndArrowheadType
    {
        get {return shape.eArrowEnd;}
        set
        {
            if (shape.eArrowEnd == value) return;
            MarkupHelper.SaveMarkupArrowEndPropChanged(manager, shape, shape.eArrowEnd, value);
            shape.eArrowEnd = value;
            OnModelWasChanged?.Invoke();
        }
    }
    private void ChangeArrowSize(float val)
    {
        // Arrow size is a ratio, so 0.1 to 5.0 appears as 10 to 500 in ArrowheadSize.
        const float minArrowSize = 0.1f; //10%
        const float maxArrowSize = 5.0f; //500%
        float new_arrow_size = Mathf.Clamp(val, minArrowSize, maxArrowSize);
        if (Mathf.Approximately(shape.arrowSize, new_arrow_size)) return;
        // Unlike thickness and text size, arrow size is saved as a plain property change with no
        // position snapshot.
        MarkupHelper.SaveMarkupArrowSizePropChanged(manager, shape ,shape.arrowSize, new_arrow_size);
        shape.arrowSize = new_arrow_size;
    }
    public int ArrowheadSize
    {
        // Shown as a percent: an arrowSize of 1.25 reads as 125, and setting 7 gives 0.07, which
        // is clamped up to 0.1.
        get {return Mathf.RoundToInt(shape.arrowSize * 100.0f);}
        set
        {
            float val = ((float)value) / 100.0f;
            ChangeArrowSize(val);
            OnModelWasChanged?.Invoke();
        }
    }
    public void ChangeArrowheadSize(float speed)
    {
        if (Mathf.Approximately(speed, 0f)) return;
        float change = MarkupHelper.ChangeArrowSize(shape.arrowSize, speed, Time.deltaTime);
        ChangeArrowSize(change);
        OnModelWasChanged?.Invoke();
    }

    public ColorTypeEnum TextColor
    {
        get {return shape.eTextColor;}
        set
        {
            if (shape.eTextColor == value) return;
            MarkupHelper.SaveMarkupTextColorPropChanged(manager, shape, shape.eTextColor, value);
            shape.eTextColor = value;
            OnModelWasChanged?.Invoke();
        }
    }
    public TextAlignmentEnum TextAlignment
    {
        get {return shape.textAlignment;}
        set
        {
            if (shape.textAlignment == value) return;
            MarkupHelper.SaveMarkupTextAlignmentPropChanged(manager, shape, shape.textAlignment, value);
            shape.textAlignment = value;
            OnModelWasChanged?.Invoke();
        }
    }

    private void InnerChangeTextSize(float val)
    {
        // Follows the same clamp, snapshot and history steps as ChangeThickness, using the shape's
        // text size range.
        float new_text_size = Mathf.Clamp(val, shape.minTextSize, shape.maxTextSize);
        if (Mathf.Approximately(shape.textSize, new_text_size)) return;
        shape.SavePositionData();
        var prev_val = shape.textSize;
        shape.textSize = new_text_size;
        var history = shape.GetChangePositionData();
        if(history != null) MarkupHelper.SaveMarkupTextSizeHistoryChanged(manager, shape, history, prev_val, new_text_size);
    }

    public int TextSize
    {
        get {return Mathf.RoundToInt(shape.textSize * shape.textSizeToInt);}
        set
        {
            float val = ((float)value) / shape.textSizeToInt;
            InnerChangeTextSize(val);
            OnModelWasChanged?.Invoke();
        }
    }
    public void ChangeTextSize(float speed)
    {
        if (Mathf.Approximately(speed, 0f)) return;
        // The stepped size comes from the shape's own ChangeTextSize, not from MarkupHelper.
        float change = shape.ChangeTextSize(shape.textSize, speed, Time.deltaTime);
        InnerChangeTextSize(change);
        OnModelWasChanged?.Invoke();
    }
    public string Text
    {
        get {return shape.text;}
        set
        {
            // Text history is saved only when GetChangePositionData returns data, and this setter
            // raises no OnModelWasChanged.
            if (shape.text == value) return;
            var prev_val = shape.text;

            shape.text = value; // may change textSize;

            MarkupChangePositionData history = shape.GetChangePositionData();
            if(history!=null) MarkupHelper.SaveMarkupTextHistory(manager, shape, history, prev_val, value);
        }
    }

    private IEditableMarkup shape;
    private IHistorySaver manager;
}
