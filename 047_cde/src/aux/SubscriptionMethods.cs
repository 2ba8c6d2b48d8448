// Written from their callers: how an evented-property operator subscribes to (and later unsubscribes from)
// a source event; each takes the handler to add or remove (e.g. h => source.OnChanged += h).
using System;

namespace aux
{
    public delegate void SubscriptionMethod(Action handler);

    public delegate void SubscriptionMethod<T>(Action<T> handler);

    // The handler gets the old and the new value.
    public delegate void SubscriptionOnChangedMethod<T>(Action<T, T> handler);
}
