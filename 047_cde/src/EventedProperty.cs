/*
 * Makes the evented property writable by adding a public Value setter, an implicit conversion to
 * T, and SetValueSilent.
 */
using System.Collections.Generic;
using aux;

#nullable enable
public class EventedProperty<T> : EventedPropertyGet<T>, IEventedProperty<T>
{
    /// <summary>
    /// The value starts at default(T), and the comparer is null.
    /// </summary>
    public EventedProperty() : base(default, null)
    {
    }

    public EventedProperty(T value) : base(value, null)
    {
    }

    public EventedProperty(T defaultVal, IEqualityComparer<T>? comparer) : base(defaultVal, comparer)
    {
    }

    /// <summary>
    /// The `new` keyword hides the base Value so that it can add a public setter.
    /// </summary>
    public new T Value
    {
        get => base.Value;
        set => base.Value = value;
    }

    public static implicit operator T(EventedProperty<T> property) => property.Value;

    public void SetValueSilent(T value) => SetSilentInternal(value);
}
