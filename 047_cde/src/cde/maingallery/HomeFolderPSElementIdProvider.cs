/*
 * Maps path-source elements to home-folder ids, with one TryGetId overload per element kind. Each
 * overload returns an id only when the element is a shortcut, and null otherwise.
 * MainGalleryPSElementIdProvider applies the opposite test, so every non-error element yields an
 * id from exactly one of the two providers.
 */
using cde.homefolder;

namespace cde.maingallery
{
    public class HomeFolderPSElementIdProvider : IPathSourceElementIdProvider<IHomeFolderItemId>
    {
        /// <summary>
        /// Error elements never map to a home folder.
        /// </summary>
        public IHomeFolderItemId TryGetId(PathSource.ErrorElement errorElement) => null;

        public IHomeFolderItemId TryGetId(PathSource.BoxElement boxElement)
        {
            if (!boxElement.IsShortcut())
            {
                return null;
            }
            // Only the Box home id carries the element's Id; the other services' home ids are
            // built without arguments.
            return new BoxHomeId(boxElement.Id);
        }

        public IHomeFolderItemId TryGetId(PathSource.ForgeElement forgeElement)
        {
            if (!forgeElement.IsShortcut())
            {
                return null;
            }
            return new ForgeHomeId();
        }

        public IHomeFolderItemId TryGetId(PathSource.ProcoreElement procoreElement)
        {
            if (!procoreElement.IsShortcut())
            {
                return null;
            }
            return new ProcoreHomeId();
        }

        public IHomeFolderItemId TryGetId(PathSource.SharepointElement spElement)
        {
            if (!spElement.IsShortcut())
            {
                return null;
            }
            return new SharepointHomeId();
        }

        public IHomeFolderItemId TryGetId(PathSource.AsiteElement asiteElement)
        {
            if (!asiteElement.IsShortcut())
            {
                return null;
            }
            return new AsiteHomeId();
        }
    }
}
