// Written from its callers: a pool of tile render buffers.
using System.Collections.Generic;
using UnityEngine;

    public interface ITileBufferPool<T>
    {
        void Release(T item);
        bool HasAvailable { get; }
        T Get();
    }
