/*
 * Measurement markup drawer that can raise OnRectChanged after base rect handling, draw selection
 * for its markups, and temporarily hide all markups into a side list to re-add them later.
 */
using System;
using System.Collections.Generic;

public class MeasurementMarkupShapeDrawer : markup.MarkupsShapeDrawer5WithUI<markup.IEditableMarkup>
{
    public MarkupsViewDecorator MarkupViewDecorator => mupView;

    public event Action OnRectChanged;


    List<markup.IEditableMarkup> hiddenMarkups = new List<markup.IEditableMarkup>();

    public void DrawSelection()
    {
        markup.InnerMarkupsDrawer<markup.IEditableMarkup>.DrawSelection(markups);
    }

    protected override void HandleRectChanged(bool changedPosition, bool changedSize)
    {
        base.HandleRectChanged(changedPosition, changedSize);

        OnRectChanged?.Invoke();
    }

    /// <summary>
    /// With no markups the previously hidden list is kept, so a second call cannot wipe markups
    /// that are still hidden.
    /// </summary>
    public void HideAllMarkups()
    {
        if (markups.Count > 0)
        {
            hiddenMarkups.Clear();
            markups.ForEach(mp => { hiddenMarkups.Add(mp); });
            Clear();
        }
    }

    public void ShowHiddenMarkups()
    {
        hiddenMarkups.ForEach(mp => { AddMarkup(mp); });
        hiddenMarkups.Clear();
    }
}
