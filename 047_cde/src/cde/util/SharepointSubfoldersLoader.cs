/*
 * Turns a SharePoint folder's ListFolders into loadable entries for the shared subfolder loader
 * base. Each entry is titled via SharepointHelper.GetFolderName and opened by a
 * SharepointFolderLoader for the child's id.
 */
using amazon.lib;
using loader;
using System.Collections.Generic;
using static amazon.lib.CDE.SharePoint;

namespace cde.util
{
    public class SharepointSubfoldersLoader : SubfoldersLoader<string, SPFolder, SharepointFolderLoader>
    {
        public SharepointSubfoldersLoader(SPFolder sourceFolder) : base(sourceFolder) { }

        protected override List<Loadable> GetLoadableSubfolders(SPFolder folder)
        {
            var output = new List<Loadable>();
            // A null folder or a null ListFolders leaves the output empty. Otherwise one entry is
            // added per child, in list order.
            if (folder?.ListFolders != null)
            {
                foreach (var f in folder.ListFolders)
                {
                    output.Add(new SharepointLoadable(f));
                }
            }
            return output;
        }

        protected class SharepointLoadable : Loadable
        {
            SPFolder folder;
            public override string Title { get { return SharepointHelper.GetFolderName(folder); } }

            public SharepointLoadable(SPFolder folder)
            {
                this.folder = folder;
            }

            public override SharepointFolderLoader ToLoader()
            {
                // Only the id is passed on, so the loader looks the child folder up by id rather
                // than reusing this SPFolder.
                return new SharepointFolderLoader(folder.id);
            }
        }
    }
}
