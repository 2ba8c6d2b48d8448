/*
 * Turns path-source elements into main-gallery item ids. When an element is not a shortcut, each
 * TryGetId overload wraps its Id in the matching service's item id. Shortcuts and error elements
 * give null; HomeFolderPSElementIdProvider resolves shortcuts to home-folder ids instead.
 */
namespace cde.maingallery
{
    public class MainGalleryPSElementIdProvider : IPathSourceElementIdProvider<IMainGalleryItemId>
    {
        public IMainGalleryItemId TryGetId(PathSource.ErrorElement errorElement) => null;

        public IMainGalleryItemId TryGetId(PathSource.BoxElement boxElement)
        {
            // This test is the inverse of HomeFolderPSElementIdProvider's, so each non-error
            // element maps through exactly one of the two providers.
            if (!boxElement.IsShortcut())
            {
                return new BoxItemId(boxElement.Id);
            }
            return null;
        }

        public IMainGalleryItemId TryGetId(PathSource.ForgeElement forgeElement)
        {
            if (!forgeElement.IsShortcut())
            {
                return new ForgeItemId(forgeElement.Id);
            }
            return null;
        }

        public IMainGalleryItemId TryGetId(PathSource.ProcoreElement procoreElement)
        {
            if (!procoreElement.IsShortcut())
            {
                return new ProcoreItemId(procoreElement.Id);
            }
            return null;
        }

        public IMainGalleryItemId TryGetId(PathSource.SharepointElement spElement)
        {
            if (!spElement.IsShortcut())
            {
                return new SharepointItemId(spElement.Id);
            }
            return null;
        }

        public IMainGalleryItemId TryGetId(PathSource.AsiteElement asiteElement)
        {
            if (!asiteElement.IsShortcut())
            {
                return new AsiteItemId(asiteElement.Id);
            }
            return null;
        }
    }
}
