/*
 * Value holders with a change event; the writable one re-declares Value with a setter.
 */
using System;

public interface IEventedProperty<T> : IGetEventedProperty<T>, IHasValue<T>
{
    public new T Value { get; set; }
}

public interface IGetEventedProperty<T> : IHasValue<T>
{
    public event Action<T> OnChanged;
}
