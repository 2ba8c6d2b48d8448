/*
 * Turns a Procore folder's child folders into loadable entries for the shared subfolder loader
 * base. Each entry is titled by the child's name and opened with a ProcoreFolderLoader built from
 * the child folder.
 */
using System.Collections.Generic;
using Folder = amazon.lib.Procore.Folder;

namespace cde.util
{
    public class ProcoreSubfoldersLoader : SubfoldersLoader<long?, Folder, ProcoreFolderLoader>
    {
        public ProcoreSubfoldersLoader(Folder sourceFolder) : base(sourceFolder) { }

        protected override List<Loadable> GetLoadableSubfolders(Folder folder)
        {
            var output = new List<Loadable>();
            // A null folder, a null folders list or an empty one leaves the output empty.
            List<ProcoreLoadable> newSubfolders = folder?.folders?.ConvertAll<ProcoreLoadable>(x => new ProcoreLoadable(x));
            if (newSubfolders != null && newSubfolders.Count > 0)
            {
                output.AddRange(newSubfolders);
            }
            return output;
        }

        protected class ProcoreLoadable : Loadable
        {
            Folder folder;
            public override string Title { get { return folder.name; } }

            public ProcoreLoadable(Folder folder)
            {
                this.folder = folder;
            }

            public override ProcoreFolderLoader ToLoader()
            {
                // The loader takes its id from the child folder itself.
                return new ProcoreFolderLoader(folder);
            }
        }
    }
}
