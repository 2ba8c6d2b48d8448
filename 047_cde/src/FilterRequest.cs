/*
 * One filter criterion tested by MatchFilter, with a settable OrderID and a value-change event.
 */
using System;

public interface FilterRequest<T>
{
    public bool IsActive { get; }

    public event Action? OnFilterValueChanged;
    
    public bool MatchFilter(T item);
    
    public int OrderID { get; set; }
}
