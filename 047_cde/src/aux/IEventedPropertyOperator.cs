// Written from their callers: evented properties made by an operator (map, combine, ...), disposed to unsubscribe upstream.
using System;

namespace aux
{
    public interface IGetEventedPropertyOperator<T> : IGetEventedProperty<T>, IDisposable
    {
    }

    public interface IEventedPropertyOperator<T> : IEventedProperty<T>, IGetEventedPropertyOperator<T>
    {
    }
}
