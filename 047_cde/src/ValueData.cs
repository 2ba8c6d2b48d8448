/*
 * Wraps a typed database value for condition lists and provides equality and sort order for it;
 * the convenience constructors build the Value with a fixed type.
 */
using aux;
using System.Collections.Generic;
using ralveto.db;
using static ralveto.Project.Props5;

public class ValueData
{
    public readonly static ValueData BooleanTrue = new ValueData(true);
    public readonly static ValueData BooleanFalse = new ValueData(false);
    /// <summary>
    /// False sits at index 0 and true at index 1; ValuesBoolAccessor indexes into this list.
    /// </summary>
    public readonly static List<ValueData> BooleanValues =
        new List<ValueData> { BooleanFalse, BooleanTrue };

    static IComparer<string> stringComparer = new NaturalOrderComparer();

    public long Hash { get; }

    public Value Value { get; }

    public ValueData(Value value) : base()
    {
        this.Value = value;
        this.Hash = value.Hash;
    }
    public ValueData(bool value) : this(new Value(AttribBase.ValueType.Bool, value ? 1 : 0))
    {

    }

    public ValueData(long value) : this(new Value(AttribBase.ValueType.Long, value))
    {
    }

    public ValueData(double value, AttribBase.ValueType doubleType) : this(new Value(doubleType, value))
    {
    }

    public ValueData(string value, AttribBase.ValueType stringType) : this(new Value(stringType, value))
    {
    }

    /// <summary>
    /// Dates are stored as their tick count under the DateTime type.
    /// </summary>
    public ValueData(System.DateTime value) : this(new Value(AttribBase.ValueType.DateTime, value.Ticks))
    {
    }

    public bool IsSame(ValueData other)
    {
        // Types must match before CompareTo is consulted; any null gives false.
        return other is not null && this.Value is not null && other.Value is not null &&
            this.Value.Type == other.Value.Type && this.Value.CompareTo(other.Value) == 0;
    }

    public static int Compare(ValueData lhs, ValueData rhs)
    {
        // Null entries sort as equal to anything, so List.Sort can proceed.
        if (lhs is null || rhs is null || lhs.Value is null || rhs.Value is null)
        {
            return 0;
        }

        // Only two string values of the same type use stringComparer; mixed or other types go to
        // Value.CompareTo.
        if ((lhs.Value.Type == AttribBase.ValueType.String || lhs.Value.Type == AttribBase.ValueType.Description)
             && lhs.Value.Type == rhs.Value.Type)
        {
            return stringComparer.Compare(lhs.Value.String, rhs.Value.String);
        }

        return lhs.Value.CompareTo(rhs.Value);
    }
}
