/*
 * Shows a Box item's size, right-aligned, in the Size column. The cell is empty when there is no
 * model or item, or when BoxHelper reports the item as a folder.
 */
using aux;

namespace cde.maingallery
{
    public class BoxSizePresenter : MainGalleryPropertyPresenter<BoxItemModel>
    {
        public BoxSizePresenter(BoxItemModel data, MainGalleryPropertyItem prefab)
            : base(PropTypeFlags.Size, data, prefab, UnityEngine.TextAnchor.MiddleRight)
        {
        }

        protected override string GetPropertyValueString()
        {
            if (data?.Item != null && !BoxHelper.CheckIsFolder(data.Item))
            {
                return TypeHelperShared.size2string(data.Item.size, 1);
            }
            return string.Empty;
        }
    }
}
