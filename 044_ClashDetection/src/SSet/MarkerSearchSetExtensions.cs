/*
 * Extension predicates on MarkerSearchSet: the folder role, sharing with everyone, and both
 * together for a shared folder.
 */
namespace SSet
{
    public static class MarkerSearchSetExtensions
    {
        public static bool IsFolder(this vim.MarkerSearchSet sset)
        {
            return sset.Role == vim.MarkerSearchSet.NodeRole.Folder;
        }
        
        public static bool IsShared(this vim.MarkerSearchSet sset)
        {
            return sset.share == vim.MarkerSearchSet.ShareEnum.Everyone;
        }
        
        public static bool IsSharedFolder(this vim.MarkerSearchSet sset)
        {
            return sset.IsFolder() && sset.IsShared();
        }
    }
}
