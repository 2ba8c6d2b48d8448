/*
 * Turns the child folders in Forge folder data into loadable entries for the shared subfolder
 * loader base. Each entry is titled through ForgeHelper.GetName and opens with a
 * ForgeFolderDataLoader built from its FolderInfo.
 */
using System.Collections.Generic;
using static amazon.lib.Forge;

namespace cde.util
{
    public class ForgeSubfoldersLoader : SubfoldersLoader<string, ForgeFolderData, ForgeFolderDataLoader>
    {
        public ForgeSubfoldersLoader(ForgeFolderData sourceFolder) : base(sourceFolder) { }

        protected override List<Loadable> GetLoadableSubfolders(ForgeFolderData folder)
        {
            var output = new List<Loadable>();
            // A null folder, a null Folders list or an empty one leaves the output empty.
            List<ForgeLoadable> newSubfolders = folder?.Folders?.ConvertAll<ForgeLoadable>(x => new ForgeLoadable(x));
            if (newSubfolders != null && newSubfolders.Count > 0)
            {
                output.AddRange(newSubfolders);
            }
            return output;
        }

        protected class ForgeLoadable : Loadable
        {
            FolderInfo folder;
            /// <summary>
            /// The title is computed on each read from the stored FolderInfo.
            /// </summary>
            public override string Title { get { return ForgeHelper.GetName(folder); } }

            public ForgeLoadable(FolderInfo folder)
            {
                this.folder = folder;
            }

            public override ForgeFolderDataLoader ToLoader()
            {
                return new ForgeFolderDataLoader(folder);
            }
        }
    }
}
