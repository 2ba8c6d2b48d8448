// Written from its callers: a pool of tile render buffers.
using System.Collections.Generic;
using UnityEngine;

    public interface ITileBufferPool
    {
        void Release(byte[] item);
        bool HasAvailable { get; }
        byte[] Get();
    }
