/// <summary>
/// A class wrapper for a struct value, so a missing value can be held as a null reference. The
/// implicit conversions map it to and from T?, with null on either side becoming null.
/// </summary>
public class RefNullable<T> where T: struct
{
    public T Value { get; set; }

    public RefNullable(T value)
    {
        Value = value;
    }

    public static implicit operator RefNullable<T>(T? value)
    {
        if (value == null)
        {
            return null;
        }

        return new RefNullable<T>(value.Value);
    }

    public static implicit operator T?(RefNullable<T> value)
    {
        if (value == null)
        {
            return null;
        }
        return value.Value;
    }
}
