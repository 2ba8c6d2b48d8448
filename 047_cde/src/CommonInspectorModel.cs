/*
 * Presents a set of editable markup shapes as one inspector model that shares a single stroke
 * colour across them. The constructor counts the shapes and derives the common colour. That colour
 * is null when the shapes disagree or there are none. Setting Color writes the value to each
 * shape, stores it and raises OnModelWasChanged. SaveShapeProps asks each shape to persist its own
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using markup;
using UnityEngine;
using markup.create;
using vim;

public class CommonInspectorModel : markup.IInspectorModel
{
    private IEnumerable<IEditableMarkup> shapes;
    private ColorTypeEnum? color;
    public int ShapesCount = 0;

    /// <summary>
    /// Assigning null is ignored, so a mixed selection keeps each shape's own colour until a
    /// concrete colour is chosen.
    /// </summary>
    public ColorTypeEnum? Color
    {
        get => color;
        set
        {
            if (value == null)
                return;

            foreach (IEditableMarkup shape in shapes)
            {
                shape.eStrokeColor = value.Value;
            }

            color = value;

            OnModelWasChanged?.Invoke();
        }
    }

    public event Action OnModelWasChanged;

    public CommonInspectorModel(IEnumerable<IEditableMarkup> shapes, markup.create.IHistorySaver manager)
    {
        this.shapes = shapes;
        ShapesCount = shapes.Count<IEditableMarkup>();
        color = GetCommonColor(shapes, s => s.eStrokeColor);
    }

    public void SaveShapeProps()
    {
        foreach (IEditableMarkup shape in shapes)
        {
            shape.SaveProps();
        }
    }

    /// <summary>
    /// Returns the first shape's colour only if every later shape matches it, otherwise null. For
    /// example, Red, Red, Blue returns null at the third shape, and an empty sequence returns null
    /// because prevColor is never set.
    /// </summary>
    private ColorTypeEnum? GetCommonColor(IEnumerable<IEditableMarkup> shapes, Func<IEditableMarkup, ColorTypeEnum> getter)
    {
        ColorTypeEnum? prevColor = null;
        bool isFirst = true;

        foreach (IEditableMarkup shape in shapes)
        {
            if (isFirst)
            {
                prevColor = getter(shape);
                isFirst = false;
                continue;
            }

            if (!prevColor.Equals(getter(shape)))
            {
                return null;
            }
        }

        return prevColor;
    }
}
