/*
 * Filter input with a string Value and a change event.
 */
using System;

public interface IFilterView
{
    public string Value { get; set; }
    public event Action OnFilterValueChanged;
}
