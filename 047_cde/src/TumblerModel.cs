/*
 * Holds a tumbler's option list and selected index, and raises change events when the selection
 * moves.
 */
using System;
using System.Collections.Generic;

public class TumblerModel<T> : ITumblerValueAccessor<T>, ITumblerIndexAccessor
{
    /// <summary>
    /// An out-of-range index, including -1 after Clear, yields default(T).
    /// </summary>
    public T CurrentSelectedValue { get => CurrentSelectedIndex < 0 || CurrentSelectedIndex >= values.Count ? default : values[CurrentSelectedIndex]; }

    public int CurrentSelectedIndex { get; private set; }

    public event Action<T> SelectedValueChanged;
    public event Action SelectedIndexChanged;

    private  List<T> values = new();

    /// <summary>
    /// Keeps the caller's list itself and sets the index without raising either event.
    /// </summary>
    public void Refresh(List<T> values, int index)
    {
        Clear();
        CurrentSelectedIndex = index;
        this.values = values;
    }

    public void SetSelectedIndex(int index)
    {
        if (CurrentSelectedIndex != index)
        {
            CurrentSelectedIndex = index;
            SelectedIndexChanged?.Invoke();
            SelectedValueChanged?.Invoke(CurrentSelectedValue);
        }
    }

    public void SetSelectedValue(T value)
    {
        // IndexOf uses default equality, so with duplicates the first match wins. Unknown or
        // unchanged values are ignored, and only SelectedIndexChanged is raised.
        var index = values.IndexOf(value);
        if (index >= 0 && CurrentSelectedIndex != index)
        {
            CurrentSelectedIndex = index;
            SelectedIndexChanged?.Invoke();
        }
    }

    public void Clear()
    {
        values = new();
        CurrentSelectedIndex = -1;
    }
}
