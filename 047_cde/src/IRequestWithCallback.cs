// Written from its callers: a queued request that is answered through its callback unless cancelled (TileTextureRequest).
using System;

public interface IRequestWithCallback<T>
{
    bool IsCancelled { get; }
    Action<T> Callback { get; }
}
