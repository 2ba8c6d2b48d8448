// Written from its callers: a request to render one tile of a sheet page.
using System;
using UnityEngine;
using aux;

    public interface ITileTextureRequest
    {
        string TileId { get; }
        Rect RenderRect { get; }
        IPageDesc PageDesc { get; }
    }
