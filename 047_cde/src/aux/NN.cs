using System;

/// <summary> A value that is known not to be null: nn is never null. </summary>
public readonly struct NN<T>
{
    public readonly T nn;

    public NN(T value)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        nn = value;
    }

    /// <summary> null when value is null, else the wrapped value. </summary>
    public static NN<T>? TryCreate(T value)
    {
        if (value == null)
            return null;
        return new NN<T>(value);
    }

    public override string ToString() => nn?.ToString();
}

public static class GeneralHelper
{
    /// <summary> null when value is null, else value wrapped as known-not-null. </summary>
    public static NN<T>? CreateNN<T>(this T value) => NN<T>.TryCreate(value);
}
