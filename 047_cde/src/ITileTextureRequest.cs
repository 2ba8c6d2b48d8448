// Written from its callers: a request to render one tile of a sheet page, answered with its texture (TilesTextureCache).
using System;
using UnityEngine;
using aux;

    public interface ITileTextureRequest : IRequestWithCallback<ITextureObject>
    {
        string TileId { get; }
        Rect RenderRect { get; }
        IPageDesc PageDesc { get; }
    }
