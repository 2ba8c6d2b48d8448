/*
 * Tags methods with an optional display name, row key and spacing amount, all fixed when the
 * attribute is constructed.
 */
using System;
using  UnityEngine;

[AttributeUsage(AttributeTargets.Method)]
public class ButtonAttribute : PropertyAttribute
{
    public readonly string Name;
    public readonly string Row;
    public readonly float Space;
    public readonly bool HasRow;

    public ButtonAttribute(string name = null, string row = null, float space = 0)
    {
        Row = row;
        // An empty string counts as no row, the same as null.
        HasRow = string.IsNullOrEmpty(Row) == false;
        Name = name;
        Space = space;
    }
}
