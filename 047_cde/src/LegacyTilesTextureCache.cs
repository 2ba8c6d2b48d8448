// Written from its callers: the tile textures of old-format sheets (vim.TiledImage), shared by the sheet preview's
// tiles and the sheet snapshot. A tile is read and decoded once and shared while in use: each GetTexture is one use
// of its owner, each UnuseTile gives one back (owner 0: any owner's), and with the last the tile is let go.
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

public class LegacyTilesTextureCache
{
    private sealed class Tile
    {
        public LocalTexture texture;
        public bool loaded;
        public readonly List<int> owners = new List<int>();
        public readonly List<Action<ITextureObject>> waiting = new List<Action<ITextureObject>>();
    }

    private readonly Dictionary<(string, string), Tile> tiles = new Dictionary<(string, string), Tile>();
    private readonly Dictionary<int, int> ownerIds = new Dictionary<int, int>();

    /// <summary> The owner id a user of the cache passes with its tiles; the same user (by hash) keeps its id. </summary>
    public int RegisterOwner(int hash)
    {
        if (!ownerIds.TryGetValue(hash, out var id))
            ownerIds.Add(hash, id = ownerIds.Count + 1);
        return id;
    }

    /// <summary> Hands callback its own reference to the tile's texture (null if the tile can't be read), reading it first if needed. </summary>
    public void GetTexture(vim.TiledImage tiledImage, string sheetGuid, string tileId, int ownerId, Action<ITextureObject> callback)
    {
        var key = (sheetGuid, tileId);
        if (!tiles.TryGetValue(key, out var tile))
            tiles.Add(key, tile = new Tile());
        tile.owners.Add(ownerId);
        if (tile.loaded)
        {
            callback(tile.texture == null ? null : new LocalTexture(tile.texture));
            return;
        }
        tile.waiting.Add(callback);
        if (tile.waiting.Count > 1)
            return;
        tiledImage.RequestSheetTile(tileId, data =>
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
            if (data != null && texture.LoadImage(data))
                tile.texture = new LocalTexture(texture);
            else
                TextureHelper.DestroyTexture(texture);
            tile.loaded = true;
            var waiting = tile.waiting.ToArray();
            tile.waiting.Clear();
            foreach (var answer in waiting)
                answer(tile.texture == null ? null : new LocalTexture(tile.texture));
            if (tile.owners.Count == 0)
                release(key, tile);
        });
    }

    public void UnuseTile(string sheetGuid, int sheetRevisionId, int ownerId, string tileId)
    {
        var key = (sheetGuid, tileId);
        if (!tiles.TryGetValue(key, out var tile))
            return;
        if (!tile.owners.Remove(ownerId) && ownerId == 0 && tile.owners.Count > 0)
            tile.owners.RemoveAt(0);
        if (tile.owners.Count == 0 && tile.loaded)
            release(key, tile);
    }

    private void release((string, string) key, Tile tile)
    {
        tiles.Remove(key);
        tile.texture?.Dispose();
    }
}
