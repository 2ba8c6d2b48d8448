/*
 * Holds either one value or a list of several, flagged by IsMultiple; GetAllValues yields the lone
 * Value or every stored entry.
 */
using System.Collections.Generic;

public class MultipleValuesField<T>
{
    public T Value;
    public bool IsMultiple;

    private List<T> allValues;

    public MultipleValuesField()
    {
        Value = default;
        IsMultiple = false;
        allValues = null;
    }

    public MultipleValuesField(T value)
    {
        Value = value;
        IsMultiple = false;
        allValues = null;
    }

    /// <summary>
    /// A null or empty list gives a default Value, and a single entry becomes Value. Two or more
    /// entries set IsMultiple and keep the list itself, leaving Value at its default.
    /// </summary>
    public MultipleValuesField(List<T> allValues)
    {
        if (allValues == null || allValues.Count == 0)
        {
            Value = default;
            IsMultiple = false;
            this.allValues = null;
            return;
        }

        if (allValues.Count == 1)
        {
            Value = allValues[0];
            IsMultiple = false;
            this.allValues = null;
            return;
        }

        IsMultiple = true;
        this.allValues = allValues;
    }

    public IEnumerable<T> GetAllValues()
    {
        if(allValues == null)
        {
            yield return Value;
        }
        else
        {
            foreach(var val in allValues)
            {
                yield return val;
            }
        }
    }
}
