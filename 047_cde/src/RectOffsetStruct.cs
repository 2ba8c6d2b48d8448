/*
 * Integer margins for the four sides of a rect, with scaling by a float factor and field-wise
 * value equality used to detect changes.
 */
using System;
using UnityEngine;

public struct RectOffsetStruct : IEquatable<RectOffsetStruct>
{
    public int left;
    public int right;
    public int top;
    
    /// <summary>
    /// Нижний не исключительно.
    /// </summary>
    public int bottom;

    public RectOffsetStruct(int left, int right, int top, int bottom)
    {
        this.left = left;
        this.right = right;
        this.top = top;
        this.bottom = bottom;
    }

    /// <summary>
    /// Each side is rounded on its own; at a factor of 1.3, 10 becomes 13 and 7 becomes 9.
    /// </summary>
    public RectOffsetStruct GetMultiplied(float mul)
    {
        return new RectOffsetStruct(
            Mathf.RoundToInt(left * mul),
            Mathf.RoundToInt(right * mul),
            Mathf.RoundToInt(top * mul),
            Mathf.RoundToInt(bottom * mul)
        );
    }

    public override string ToString()
    {
        return $"left: {left}, right: {right}, top: {top}, bottom: {bottom}";
    }

    public bool Equals(RectOffsetStruct other)
    {
        return left == other.left && right == other.right && top == other.top && bottom == other.bottom;
    }

    public override bool Equals(object obj)
    {
        return base.Equals(obj);
    }

    /// <summary>
    /// Combines the four fields by multiply-add; overflow wraps under C#'s default unchecked
    /// arithmetic.
    /// </summary>
    public override int GetHashCode()
    {
        int hashCode = 2138554475;
        hashCode = hashCode * -1521134295 + left.GetHashCode();
        hashCode = hashCode * -1521134295 + right.GetHashCode();
        hashCode = hashCode * -1521134295 + top.GetHashCode();
        hashCode = hashCode * -1521134295 + bottom.GetHashCode();
        return hashCode;
    }

    /// <summary>
    /// The operators use the typed field-wise Equals.
    /// </summary>
    public static bool operator ==(RectOffsetStruct struct1, RectOffsetStruct struct2)
    {
        return struct1.Equals(struct2);
    }

    public static bool operator !=(RectOffsetStruct struct1, RectOffsetStruct struct2)
    {
        return !(struct1 == struct2);
    }
}
