/*
 * Wraps a plain string as a named item whose name, order and id strings are all that string, and
 * sorts wrappers with string.CompareTo on it.
 */
using System;

public class StringWrapper : IGotNameAdvanced, IComparable<StringWrapper>
{
    public string nameStr => name;

    public string orderString => name;

    public string idString => name;

    private string name;

    public StringWrapper(string name)
    {
        this.name = name;
    }

    public int CompareTo(StringWrapper other) => orderString.CompareTo(other.orderString);

    public override string ToString() => nameStr;
}
