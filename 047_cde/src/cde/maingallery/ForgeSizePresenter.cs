/*
 * Shows a Forge item's nullable size in the Size column, left-aligned unlike the Box size cell. A
 * null model or size gives an empty string, and there is no folder check here.
 */
using aux;

namespace cde.maingallery
{
    public class ForgeSizePresenter: MainGalleryPropertyPresenter<IForgeItemModel>
    {
        public ForgeSizePresenter(IForgeItemModel data, MainGalleryPropertyItem prefab)
            : base(PropTypeFlags.Size, data, prefab, UnityEngine.TextAnchor.MiddleLeft)
        {
        }

        protected override string GetPropertyValueString()
        {
            if (!(data?.Size is null))
            {
                return TypeHelperShared.size2string(data.Size.Value, 1);
            }
            return string.Empty;
        }
    }
}
