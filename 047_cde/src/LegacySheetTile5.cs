/*
 * One cell of a mip level's tile grid; its image is spawned from a pool and filled asynchronously
 * from a shared texture cache. Show spawns and positions the image once and requests the texture;
 * later calls only change the material. Release recycles the image and disposes the texture, and a
 * texture that arrives after release is disposed at once.
 */
using aux;
using UnityEngine;
using UnityEngine.UI;

public class LegacySheetTile5
{
    public class CommonData
    {
        public Image          prefab;
        public string         sheetGuid;
        public RectTransform  tilesHolder;
        public vim.TiledImage descriptor;
        public int            imageBorder;
    }

    /// <summary>
    /// Cells are placed at a step of tileSize minus both borders, so neighbouring tiles overlap by
    /// their borders. Example: border 2 gives a step of 252, so column 3 starts at 756.
    /// </summary>
    public  const int tileSize = 256;
    int     zoom;
    int     row;
    int     column;
    public string TileId { get;}
    CommonData data;

    Image view;
    ITextureObject texture;

    public LegacySheetTile5(CommonData data, int zoom, int row, int column)
    {
        this.data = data;

        this.zoom = zoom;
        this.row = row;
        this.column = column;

        // The cache key is the descriptor's grid entry for this level, row and column.
        TileId = this.data.descriptor.mip[zoom].row[row].tileId[column];
    }

    public float X => column * (tileSize - 2 * data.imageBorder);
    public float Y => row * (tileSize - 2 * data.imageBorder);

    public Rect rect => new Rect(X, Y, tileSize, tileSize);

    public void Show(int ownerId, Material customMaterial=null)
    {
        if (view == null)
        {
            view = data.prefab.Spawn(data.tilesHolder);

            view.name = "Tile " + column + "x" + row;
            view.rectTransform.anchoredPosition = new Vector2(X, Y);

            LSingleton<LegacyTilesTextureCache>.Instance.GetTexture(data.descriptor, data.sheetGuid, TileId, ownerId, ImageLoadedCallback);
        }

        view.material = customMaterial;
    }

    public void Release()
    {
        if (view != null)
        {
            view.overrideSprite = null;
            view.material = null;
            view.Recycle();
            view = null;
            texture?.Dispose();
            texture = null;
        }
    }

    /// <summary>
    /// A different texture replaces and disposes the one held before.
    /// </summary>
    private void ImageLoadedCallback(ITextureObject texture)
    {
        if (view != null)
        {
            if (this.texture != null && this.texture != texture)
                this.texture.Dispose();
            this.texture = texture;
            view.overrideSprite = TextureHelper.CreateSprite(this.texture.texture);
        }
        else
        {
            texture.Dispose();
        }
    }
}
