/*
 * A stamp mode in which every method does nothing and every flag is false. In contrast,
 * CreatingStampMode shows the list and allows halftone.
 */
using UnityEngine;
using input2;

public class EmptyStampMode : EmptyGestureHandler2, IStampMode2D
{
    public void SetImageRect(Rect rect) { }
    public void Close() { }
    public void Consume(input2.IReusableData inputData) { }
    public void Fill(input2.Input2Log log) { }

    public bool IsListVisible { get { return false; } }
    public bool IsFiltersVisible { get { return false; } }
    public bool IsOfflineCanBeVisible { get { return false; } }
    public bool IsHalftoneAllowed { get { return false; } }

    public void StartDragFromList(IStampDataForCreation stamp) { }
}
